/*
 * Collects, per prefab, Chinese texts for which no translation was found, and appends them to
 * ../SubResource/TranslateNone.txt. One lazily created instance loads the file's current text at
 * construction. Record queues new lines in memory, and SaveAndWrite appends them and rewrites the
 * file.
 */
using System;
using System.IO;
using UnityEngine;
using System.Collections.Generic;
using System.Text;
using Debug = UnityEngine.Debug;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 翻译未找到检查,记录未找到的文本
    /// </summary>
    public class LanUnFindChecker
    {
        private static LanUnFindChecker _instance;

        private List<string> _unFindLanList = new List<string>();
        private StringBuilder _unFindLanBuilder = null;

        public List<string> UnFindLanList
        {
            get { return _unFindLanList; }
        }

        public static LanUnFindChecker Instance()
        {
            if(_instance == null)
            {
                _instance = new LanUnFindChecker();
            }
            return _instance;
        }

        private  LanUnFindChecker()
        {
            // The file is created if missing so the read below does not fail for a missing file.
            // Its text seeds the builder, so new lines follow those of earlier runs.
            if (!File.Exists("../SubResource/TranslateNone.txt"))
            {
                File.Create("../SubResource/TranslateNone.txt").Dispose();
            }
            _unFindLanBuilder = new StringBuilder(File.ReadAllText("../SubResource/TranslateNone.txt"));
        }
        /// <summary>
        /// 记录
        /// </summary>
        public  void Record(string chKey,string prefabname)
        {
            // The duplicate check tests the formatted line the list stores, so the same text is
            // recorded once per prefab.
            var prefixStr = string.Format("Prefab:{0},未找到翻译中文:{1}", prefabname, chKey);
            // Duplicates are checked only against the in-memory list, not against lines already in
            // the file.
            if (!_unFindLanList.Contains(prefixStr))
            {
                if (HasChinese(chKey))
                {
                    _unFindLanList.Add(prefixStr);
                }
            }
        }
        /// <summary>
        /// 是否有中文
        /// </summary>
        public bool HasChinese(string str)
        {
            // The range ends at 0x9FA5, narrower than the 0x9FBB used by the collectors' checks.
            return System.Text.RegularExpressions.Regex.IsMatch(str, @"[\u4e00-\u9fa5]");
        }
        /// <summary>
        /// 保存
        /// </summary>
        public void SaveAndWrite()
        {
            // Pending lines are appended and the whole builder is rewritten. Clearing the list
            // afterwards keeps a second save in the same session from writing them twice.
            for (int i = 0; i < _unFindLanList.Count; ++i)
            {
                _unFindLanBuilder.AppendLine(_unFindLanList[i]);
            }
            File.WriteAllText("../SubResource/TranslateNone.txt", _unFindLanBuilder.ToString());
            _unFindLanList.Clear();
        }

    }
}
