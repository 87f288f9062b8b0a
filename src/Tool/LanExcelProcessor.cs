/*
 * Holds one shared copy of two translation tables, the full game table and the smaller launcher
 * table, each a LanExcelFile loaded from the paths in LanguageDefine. Every public method first
 * calls Initialize(false), which loads both tables on first use and afterwards does nothing, so
 * callers never load them themselves. Initialize() with its default argument forces a reload.
 * After loading, launcher rows that share a key with the game table are given the game table's
 * row.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 请使用静态函数,外部不可以使用构造函数!
    /// 此处保证整个数据只有一份!!
    /// </summary>
    public class LanExcelProcessor
    {
        private static LanExcelFile _allExcel = new LanExcelFile();
        private static LanExcelFile _launcherExcel = new LanExcelFile();
        private static bool _isInitliazed = false;

        /// <summary>
        /// Returns true only when a load was done and succeeded. It returns false both when the
        /// load is skipped because the tables are already loaded and when loading fails.
        /// </summary>
        public static bool Initialize(bool isReload = true)
        {
            if (_isInitliazed && !isReload)
            {
                return false;
            }

            try
            {
                _allExcel.Initialize(LanguageDefine.C_LANGUAGE_EXCEL);
                _allExcel.Parse();

                _launcherExcel.Initialize(LanguageDefine.C_UPDATELANGUAGE_EXCEL);
                _launcherExcel.Parse();
                InitLauncherTranslate();
                // The flag is set only after both tables and the launcher merge succeed. After a
                // failure it stays as it was, so a failed first load is tried again by the next
                // call.
                _isInitliazed = true;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Debug.LogError("加载语言转换文件失败,请检查语言转换文件是否已经被打开或者语言转换文件不存在!!");
                return false;
            }
        }

        public static void SaveAsExcel()
        {
            // Saves both tables, even when only one was changed.
            Initialize(false);
            _allExcel.Save();
            _launcherExcel.Save();
        }

        public static string GetLanguage(string chKey, int lanId, bool isLauncher)
        {
            Initialize(false);
            if (!isLauncher)
            {
                return _allExcel.GetLanguage(chKey, lanId);
            }
            else
            {
                return _launcherExcel.GetLanguage(chKey, lanId);
            }
        }

        public static Dictionary<string, string[]> GetAllLanguage(bool isLauncher)
        {
            Initialize(false);
            if (!isLauncher)
            {
                return _allExcel.GetAllLanguage();
            }
            else
            {
                return _launcherExcel.GetAllLanguage();
            }
        }

        public static Dictionary<string, string> GetAllLanguage(int lan, bool isLauncher = false)
        {
            Initialize(false);
            if (!isLauncher)
            {
                return _allExcel.GetAllLangauge(lan);
            }
            else
            {
                return _launcherExcel.GetAllLangauge(lan);
            }
        }

        public static bool AddValue(string chStr, string valueStr, int lan, int lanCount, bool isLauncher)
        {
            Initialize(false);
            // Every value goes to the game table; launcher values also go to the launcher table.
            var result = _allExcel.AddValue(chStr, valueStr, lan, lanCount);
            if (isLauncher)
            {
                // |= evaluates both sides, so the launcher add runs whatever the first result was.
                result |= _launcherExcel.AddValue(chStr, valueStr, lan, lanCount);
            }
            return result;
        }

        public static bool AddCHValueList(List<string> chList, bool isLauncher)
        {
            Initialize(false);
            bool result = false;
            EditorUtility.ClearProgressBar();
            var total = chList.Count;
            for (var i = 0;i<total;i++)
            {
                EditorUtility.DisplayProgressBar("往翻译库中追加新词", "正在处理的词语:" + chList[i], (float)i / total);
                // Each text is its own key and its own value for language index 0, across
                // LAN_COUNT columns.
                result |= AddValue(chList[i], chList[i], 0, LanguageDefine.LAN_COUNT, isLauncher);
            }
            EditorUtility.ClearProgressBar();
            return result;
        }
        /// <summary>
        /// 初始化启动器翻译库
        /// 请在游戏翻译库加载完成后再进行初始化
        /// </summary>
        private static void InitLauncherTranslate()
        {
            var allLanDic = _allExcel.GetAllLanguage();
            var launcherLanDic = _launcherExcel.GetAllLanguage();
            // The keys are copied first so that rows can be reassigned without enumerating the
            // dictionary being changed.
            var keyList = new List<string>(launcherLanDic.Keys);
            foreach (var chkey in keyList)
            {
                if (allLanDic.ContainsKey(chkey))
                {
                    launcherLanDic[chkey] = allLanDic[chkey];
                }
            }
        }
    }
}
