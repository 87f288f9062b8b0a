/*
 * Gathers Chinese source text from UI prefabs, code and spreadsheet configs, and appends to the
 * language table the strings it lacks. LanCollectProcessor's static constructor initializes
 * LanExcelProcessor once and creates one collector of each kind. Each public entry runs its
 * collectors and ORs their results with the non-short-circuit |=, so every collector runs.
 * SaveAsExcel is called only when at least one collector reports a write. LanCollectUI lets
 * Register.PeekLabelText fill a dictionary from each prefab and passes the keys the table lacks to
 * AddCHValueList. LanCollectGameData reads .xlsx sheets under ../../Gamedata, picks string-typed
 * columns and passes each file's Chinese cells to AddCHValueList.
 */
using System;
using System.IO;
using Telnefen.DIY;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Telnefen.Package.Tool
{
    public class LanCollectUI
    {

        public bool CheckDir(string dir, bool islauncher)
        {
            Debug.Log("开始提取UI中的中文字符信息... ..." + dir);
            // Both dictionaries come from the same call. excelDict is what the table already
            // holds, and sourceDict is handed to the label hook to collect prefab text into.
            var excelDict = LanExcelProcessor.GetAllLanguage(0, islauncher);        // 原来字典
            var sourceDict = LanExcelProcessor.GetAllLanguage(0, islauncher);       // 需要写入的字典
            var arrs = Utils.GetFiles(dir, "*.prefab", SearchOption.AllDirectories);
            // Clears any progress bar left from an earlier run before this scan shows its own.
            EditorUtility.ClearProgressBar();

            var length = arrs.Count;
            for (int i = 0; i < length; ++i)
            {
                var file = arrs[i];
                // Progress is the share of prefabs done so far; for example, prefab 5 of 20 shows
                // 0.25.
                EditorUtility.DisplayProgressBar("提取UI中的中文字符", file, (float)i / length);
                GameObject go = AssetDatabase.LoadAssetAtPath(file, typeof(GameObject)) as GameObject;
                if (go == null)
                {
                    Debug.LogError("读取资源失败： " + file);
                    // The prefab is skipped; the rest are still scanned.
                    continue;
                }
                // If no hook is registered, prefabs are still loaded but nothing is collected, and
                // AddCHToExcel finds only keys the table already has.
                if (Register.PeekLabelText != null)
                    Register.PeekLabelText(go, sourceDict);
            }
            EditorUtility.DisplayProgressBar("提取UI中的中文字符", "开始写入到文件中。", 1);
            bool addSuc = AddCHToExcel(sourceDict, excelDict, islauncher);

            EditorUtility.ClearProgressBar();
            Debug.Log("提取UI中的中文字符信息完毕... ..." + dir);
            return addSuc;
        }

        private bool AddCHToExcel(Dictionary<string, string> sourceDict, Dictionary<string, string> excelDict, bool islauncher)
        {
            bool writed = false;
            var lanenum = sourceDict.Keys.GetEnumerator();
            List<string> addlist = new List<string>(sourceDict.Count);
            while (lanenum.MoveNext())
            {
                // A key is skipped when it is empty or already in the table, as given or trimmed.
                // So " abc" is not added when "abc" exists, but the untrimmed key is the one that
                // gets added otherwise.
                if (string.IsNullOrEmpty(lanenum.Current) || excelDict.ContainsKey(lanenum.Current) || excelDict.ContainsKey(lanenum.Current.Trim()))
                    continue;

                addlist.Add(lanenum.Current);
            }
            // The result of AddCHValueList is returned as it is, even when addlist is empty.
            writed = LanExcelProcessor.AddCHValueList(addlist, islauncher);
            return writed;
        }
    }
    public class LanCollectGameData
    {
        private const string CN_GAMEDATA_DIR = "../../Gamedata";
        private const string CN_GAMEDATA_CONFIG_FILE = "../../Gamedata/Config{0}{1}";

        /// <summary>
        /// Zero-based row indexes into each sheet's cell grid: row 3 holds column types, row 4
        /// descriptions, and data starts at row 5.
        /// </summary>
        private const int CN_TYPE_ROW_INDEX = 3;
        private const int CN_DESCRIPT_START_ROW_INDEX = 4;
        private const int CN_CONTENT_START_ROW_INDEX = 5;

        /// <summary>
        /// The sheet's type cell is lowercased before it is matched here, so "VARCHAR" also counts
        /// as a string column.
        /// </summary>
        private static string[] CN_STRING_TYPES = new string[] { "varchar", "text", "char","[char]","{char}" };


        /// <summary>
        /// 收集配置文件，和资源表
        /// 这里需要收集，现有表中没有的新增字段
        /// </summary>
        /// <returns></returns>
        public bool DoCollectALL()
        {
            EditorUtility.ClearProgressBar();

            // Only top-level directories whose names start with "Config" are scanned.
            var configDirs = Directory.GetDirectories(CN_GAMEDATA_DIR, "Config*",SearchOption.TopDirectoryOnly);
            
             bool ret = false;
            foreach (var configDir in configDirs)
            {
                var dir = configDir.Replace('\\', '/');
                Debug.LogError("配置文件目录:" + dir);

                // |= makes every directory get collected even after one has already reported a
                // write.
                ret|=DoCollectDir(dir);
            }
            EditorUtility.ClearProgressBar();
            return ret;
        }

        /// <summary>
        /// 通过打表准备的表收集中文
        /// 扫描指定目录，取得目录中所有的中文字符，添加到现有的Excel中
        /// 并检查翻译中是否有缺失，通过包功能直接导入
        /// </summary>
        public bool DoCollect(string lan, string ver)
        {
            EditorUtility.ClearProgressBar();

            var lanDict = LanExcelProcessor.GetAllLanguage(0, false);
            // Resolves the Config directory for this language and version; a null result makes
            // DoCollectDir log an error and return false.
            var dir = GetGameDataDir(lan, ver);

            return DoCollectDir(dir);
        }

        private bool DoCollectDir(string dir)
        {
            EditorUtility.ClearProgressBar();

            var lanDict = LanExcelProcessor.GetAllLanguage(0, false);

            if (!string.IsNullOrEmpty(dir))
            {
                bool added = false;
                Debug.LogError("采集游戏配置数据目录:" + dir);
                string[] arrs = Directory.GetFiles(dir, "*.xlsx", SearchOption.AllDirectories);
                int length = arrs.Length;
                // One list is reused for every file; GetExcelStrings clears it before each file is
                // read.
                List<string> tempList = new List<string>(1024);
                for (int i = 0; i < length; ++i)
                {
                    string file = arrs[i].Replace('\\', '/');
                    EditorUtility.DisplayProgressBar("提取游戏数据中文信息:" + dir, file, (float)i / length);
                    var lower = file.ToLower();

                    // && binds tighter than ||. A file is collected when its path contains
                    // "urlmarquee", or when it contains neither "/server/" nor "offstring". For
                    // example, ".../server/urlmarquee.xlsx" is collected and
                    // ".../server/item.xlsx" is not.
                    if(lower.IndexOf("urlmarquee")>=0|| lower.IndexOf("/server/") < 0 && lower.IndexOf("offstring")<0)
                    {
                        added |= DoCollectFile(file, tempList);
                    }
                }
                EditorUtility.ClearProgressBar();
                return added;
            }
            else
            {
                Debug.LogError("没有找到游戏配置数据目录!");
                return false;
            }
        }

        private bool DoCollectFile(string file, List<string> tempList)
        {
            var start = DateTime.Now;
            // Only a successful read reaches AddCHValueList; a failed read returns false without
            // writing anything.
            if (GetExcelStrings(file, tempList)) {
                Debug.LogError("正在处理:" + file + " 从文件中读取的字符串数量:" + tempList.Count.ToString() + ";;;耗时(ms):" + (DateTime.Now - start).TotalMilliseconds);
                start = DateTime.Now;
                var added = LanExcelProcessor.AddCHValueList(tempList, false);
                Debug.LogError("正在处理:" + file + "写入到LanguageConvert文件中的字符串数量:" + tempList.Count.ToString() + ";;;耗时(ms):" + (DateTime.Now - start).TotalMilliseconds);
                return added;
            }
                
            else
                return false;
        }

        // 获取生成表格的目录
        private string GetGameDataDir(string lan, string ver)
        {
            //服务器的版本号很长，需要将其缩短到3个点
            if(!string.IsNullOrEmpty(ver))
            {
                var vers = ver.Split('.');
                if(vers.Length>1)
                {
                    ver = vers[0] + "." + vers[1];
                }
            }
            // Tries Config_{lan}_{ver}, then Config_{lan}, then plain Config, leaving out each
            // empty part. For example, lan "en" with ver "1.2" first tries
            // "../../Gamedata/Config_en_1.2".
            string path = string.Format(CN_GAMEDATA_CONFIG_FILE,
                string.IsNullOrEmpty(lan) ? "" : "_" + lan,
                string.IsNullOrEmpty(ver) ? "" : "_" + ver );

            if (Directory.Exists(path))
            {
                return path;
            }
            else
            {
                path = string.Format(CN_GAMEDATA_CONFIG_FILE,
                string.IsNullOrEmpty(lan) ? "" : "_" + lan, "");

                if (Directory.Exists(path))
                {
                    return path;
                }
                else
                {
                    path = string.Format(CN_GAMEDATA_CONFIG_FILE, "", "");
                    if (Directory.Exists(path))
                    {
                        return path;
                    }
                    else
                    {
                        // When no candidate exists, the plain Config directory is created but null
                        // is still returned, so this call collects nothing.
                        Directory.CreateDirectory(path);
                        return null;
                    }
                }
            }
        }

        private bool GetExcelStrings(string filePath, List<string> result)
        {
            try
            {
                result.Clear();
                var sheet = new ExcelWorkSheet(filePath, "sheet1");
                // The row count comes from the grid's first dimension; rows before
                // CN_CONTENT_START_ROW_INDEX are headers and are not read.
                int maxRow = sheet.Cells.GetLength(0);
                List<int> textColumns = GetTextColumns(sheet);
                for (int j = 0; j < textColumns.Count; ++j)
                {
                    int column = textColumns[j];
                    for (int row = CN_CONTENT_START_ROW_INDEX; row < maxRow; ++row)
                    {
                        string str = sheet.Cells[row, column];
                        if (!string.IsNullOrEmpty(str))
                        {
                            // A cell is kept only if it has at least one character in
                            // charactorContainsChinese's range. IndexOf keeps the list free of
                            // duplicates across all text columns of the file.
                            if (charactorContainsChinese(str)&& result.IndexOf(str)<0)
                            {
                                result.Add(str);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including opening the workbook, is logged and shown in a dialog,
                // and the method returns false.
                UnityEngine.Debug.LogException(ex);
                EditorUtility.DisplayDialog("错误", "提出字符串失败,请重新开始." + "file:" + filePath, "推出");
            }
            return false;
        }


        private List<int> GetTextColumns(ExcelWorkSheet sheet)
        {
            List<int> result = new List<int>();
            // Columns are scanned up to the larger column count of the type and description rows,
            // so a column filled in only one of those rows is still visited.
            int maxColum = Math.Max(sheet.Cells.GetColumnNum(CN_TYPE_ROW_INDEX), sheet.Cells.GetColumnNum(CN_DESCRIPT_START_ROW_INDEX));
            for (int colum = 0; colum < maxColum; ++colum)
            {
                string key = sheet.Cells[CN_TYPE_ROW_INDEX, colum];
                string descript = sheet.Cells[CN_DESCRIPT_START_ROW_INDEX, colum];
                if (string.IsNullOrEmpty(key))
                    continue;
                else if (Array.IndexOf(CN_STRING_TYPES, key.ToLower()) < 0)
                    continue;
                // A string-typed column is still skipped when its description is empty or contains
                // "ignore".
                if (string.IsNullOrEmpty(descript) || descript.IndexOf("ignore") >= 0)
                    continue;
                else
                {
                    result.Add(colum);
                }                
            }
            return result;
        }

        private static bool charactorContainsChinese(string str)
        {
            var chars = str.ToCharArray();
            foreach (var c in chars)
            {
                // 0x4E00 to 0x9FBB lies inside the CJK Unified Ideographs block. Chinese
                // punctuation, kana and other scripts do not count.
                if(c >= 0x4E00 && c <= 0x9FBB)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class LanCollectProcessor
    {
        private static LanCollectCode _codeCollector;
        private static LanCollectUI _uiCollector;
        private static LanCollectGameData _gameDataCollector;

        static LanCollectProcessor()
        {
            // A static constructor runs once, before the first use of any static member, so every
            // entry point shares these collectors and one initialized LanExcelProcessor.
            LanExcelProcessor.Initialize(true);
            _codeCollector = new LanCollectCode();
            _uiCollector = new LanCollectUI();
            _gameDataCollector = new LanCollectGameData();
        }

        public static void Do()
        {
            bool writed = false;
            // The second argument marks launcher content, which passes the launcher flag on to the
            // language table calls.
            writed |= _uiCollector.CheckDir("Assets/GameAssets/Resources/GameUI/Form",false);
            writed |= _uiCollector.CheckDir("Assets/Launcher/Resources/LauncherUI/Form/",true);
            writed |= _codeCollector.CheckDir("Assets/Launcher/UpdateFormDll/Data", "*.cs",true);
            writed |= _codeCollector.CheckDir("Assets/Launcher/Resources/LauncherUI/Form/Scripts/StringData", "*.cs", true);
            writed |= _gameDataCollector.DoCollectALL();
            if (writed)
            {
                // The table is saved once, after all collectors have added their strings.
                LanExcelProcessor.SaveAsExcel();
            }
        }

        public static void DoGameUI()
        {
            bool writed = false;
            writed |= _uiCollector.CheckDir("Assets/GameAssets/Resources/GameUI/Form", false);
            if(writed)
            {
                LanExcelProcessor.SaveAsExcel();
            }
        }

        public static void DoGameCode()
        {
            bool writed = false;
            // The code collector takes a directory, a file pattern and the launcher flag; here it
            // scans the game logic code path from LanguageDefine.
            writed |= _codeCollector.CheckDir(LanguageDefine.CLIENT_CODE_LOGIC, "*.cs", false);
            if (writed)
            {
                LanExcelProcessor.SaveAsExcel();
            }
        }

        public static void DoLauncherUI()
        {
            bool writed = false;
            writed |= _uiCollector.CheckDir("Assets/Launcher/Resources/LauncherUI/Form/", true);
            if (writed)
            {
                LanExcelProcessor.SaveAsExcel();
            }
        }
        public static void DoLauncherCode()
        {
            bool writed = false;
            writed |= _codeCollector.CheckDir("Assets/Launcher/UpdateFormDll/Data", "*.cs", true);
            writed |= _codeCollector.CheckDir("Assets/Launcher/Resources/LauncherUI/Form/Scripts/StringData", "*.cs", true);
            if (writed)
            {
                LanExcelProcessor.SaveAsExcel();
            }
        }

        public static void DoGameData()
        {
            bool writed = false;
            writed |= _gameDataCollector.DoCollectALL();
            if (writed)
            {
                LanExcelProcessor.SaveAsExcel();
            }
        }
    }
}
