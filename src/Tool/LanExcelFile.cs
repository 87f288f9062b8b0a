/*
 * Loads the worksheet "sheet1" of one Excel file into a dictionary keyed by the text in column 0.
 * Each key maps to all cells of its row, column 0 included, so a language index is a column index.
 * Initialize stores the path, and Parse must run before Save or AddValue because those methods use
 * the worksheet Parse creates. A parse error is logged and shown in a dialog, and the rows read
 * before it stay in the dictionary.
 */
using System;
using System.Collections.Generic;
using Telnefen.DIY;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
  
    public class LanExcelFile
    {
        private const int CN_LANGUAGE_CONTENT_INDEX = 1;

        string _excelPath = null;
        private DIY.ExcelWorkSheet _excelTool;
        Dictionary<string, string[]> _dataDict = new Dictionary<string, string[]>();


        public Dictionary<string, string[]> DataDict => _dataDict;

        public DIY.ExcelWorkSheet ExcelTool => _excelTool;

        public void Initialize(string excelPath)
        {
            _excelPath = excelPath;
        }

        public void Parse()
        {
            // Every Parse opens a fresh worksheet and clears the dictionary, so parsing again
            // replaces the earlier data.
            _excelTool = new DIY.ExcelWorkSheet(_excelPath, "sheet1");
            _dataDict.Clear();
            try
            {
                ConvertData();
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message + "\r\n" + ex.StackTrace;
                UnityEngine.Debug.LogError(errorMessage);
                EditorUtility.DisplayDialog("Alert", errorMessage, "ok");
            }
        }

        public void Save()
        {
            _excelTool.Save();
        }

        public string GetLanguage(string chKey, int lanId)
        {
            if (_dataDict.ContainsKey(chKey))
            {
                var data = _dataDict[chKey];
                // Rows can be shorter than others, so an index past the row's last cell gives
                // null, as does an unknown key.
                if (lanId >= data.Length) return null;
                return data[lanId];
            }
            else
                return null;
        }

        /// <summary>
        /// The live dictionary is returned, so changes made by the caller affect this object.
        /// </summary>
        public Dictionary<string, string[]> GetAllLanguage()
        {
            return _dataDict;
        }

        /// <summary>
        /// 获取指定语言的key value键值对
        /// </summary>
        /// <param name="lan"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetAllLangauge(int lan)
        {
            Dictionary<string, string> lanDic = new Dictionary<string, string>();
            foreach (var chKey in _dataDict.Keys)
            {
                var arr = _dataDict[chKey];
                // Short rows and null cells both map to an empty string. For example, a row with 3
                // cells asked for index 4 gives "".
                if (arr.Length > lan)
                {
                    if (!lanDic.ContainsKey(chKey))
                    {
                        if(_dataDict[chKey][lan] != null)
                        {
                            lanDic.Add(chKey, _dataDict[chKey][lan]);
                        }
                        else
                        {
                            lanDic.Add(chKey, "");
                        }
                    }
                }
                else
                {
                    if (!lanDic.ContainsKey(chKey))
                    {
                        lanDic.Add(chKey, "");
                    }
                }
            }
            return lanDic;
        }

        /// <summary>
        /// 添加一条数据
        /// </summary>
        /// <param name="chStr">中文key</param>
        /// <param name="valueStr">要添加的值</param>
        /// <param name="lan">语言种类索引</param>
        /// <param name="lanCount">语言总种类数</param>
        public bool AddValue(string chStr, string valueStr, int lan, int lanCount)
        {
            // Key and value are both trimmed. A key that already exists returns false and neither
            // the dictionary nor the sheet changes.
            chStr = chStr.Trim();
            valueStr = valueStr.Trim();
            if (!_dataDict.ContainsKey(chStr))
            {
                string[] valueArr = null;
                // Only the slot for this language is filled, and the other slots stay null.
                valueArr = new string[lanCount];
                valueArr[lan] = valueStr;
                _dataDict.Add(chStr, valueArr);
                // Only the language index and the value are passed to the worksheet's Append, not
                // the key.
                _excelTool.Append(lan, valueStr);
                return true;
            }
            else
                return false;
        }

        void ConvertData()
        {
            var RowLength = _excelTool.Cells.GetLength(0);
            var rowIndex = 1; //跳过第一行的语言列说明
            while (rowIndex < RowLength)
            {
                var cnKey = _excelTool.Cells[rowIndex, 0];
                // Rows with an empty key are skipped silently. For a duplicate key the first row
                // wins and a warning is logged.
                if (string.IsNullOrEmpty(cnKey))
                {
                }
                else if (_dataDict.ContainsKey(cnKey))
                {
                    Debug.LogWarning("重复的Key: " + cnKey);
                }
                else
                {
                    // The cell count is read for each row, so value arrays can differ in length,
                    // which the lookup methods check.
                    var lanLength = _excelTool.Cells.GetColumnNum(rowIndex);
                    List<string> valueList = new List<string>();
                    for (var lanIndex = 0; lanIndex < lanLength; lanIndex++)
                        valueList.Add(_excelTool.Cells[rowIndex, lanIndex]);
                    _dataDict.Add(cnKey, valueList.ToArray());
                }
                rowIndex++;

            }
        }
    }
}
