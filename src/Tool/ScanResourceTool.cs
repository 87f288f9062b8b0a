/*
 * Builds the set of distinct characters used in one language's translations and writes them to
 * Words.txt under the game's config resources, in the order first seen.
 */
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
            HashSet<char> set = new HashSet<char>();
            // Reads the column of the requested language; a missing translation gives "".
            int lanIdx = LanguageDefine.GetLanguageId(lan);
            var dic = LanExcelProcessor.GetAllLanguage(lanIdx, false);

            var e = dic.Values.GetEnumerator();
            StringBuilder words = new StringBuilder();
            while(e.MoveNext())
            {
                string lanTxt = e.Current;
                for(int i=0;i<lanTxt.Length;i++)
                {
                    // The HashSet lets each character appear once: values "abb" and "bc" write
                    // "abc". The file is overwritten on each run.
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
