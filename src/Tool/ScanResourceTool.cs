using UnityEngine;
using UnityEditor;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 场景和资源摸底
    /// </summary>
    public class ScanResourceTool
    {
        /// <summary>
        /// 生成一个txt
        /// </summary>
        public static void PeekWords(string lan)
        {
            // The set keeps each character once, in order of first appearance, so Words.txt lists
            // every distinct character a single time.
            HashSet<char> set = new HashSet<char>();
            var dic = LanExcelProcessor.GetAllLanguage(false);
            // Always reads column 0 of each language row; the lan argument is not used.
            int lanIdx = 0;

            var e = dic.Values.GetEnumerator();
            StringBuilder words = new StringBuilder();
            while(e.MoveNext())
            {
                string lanTxt = e.Current[lanIdx];
                for(int i=0;i<lanTxt.Length;i++)
                {
                    if(!set.Contains(lanTxt[i]))
                    {
                        set.Add(lanTxt[i]);
                        words.Append(lanTxt[i]);
                    }
                }
            }

            File.WriteAllText("Assets/GameAssets/Resources/Config/Words.txt", words.ToString());
        }
    }
}
