/*
 * Produces a translated copy of a Lua string-definition file for one language. Do loads that
 * language's column from LanExcelProcessor and re-keys it by ProcessString, so keys match text
 * normalized the same way. ConvertStringData then rewrites each quoted entry of StringDefines.lua
 * through that dictionary. ProcessString turns line breaks into #n/#r markers and unescapes quotes
 * and backslashes. ProcessExportStringDefines turns the result back into a quoted Lua literal.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Debug = UnityEngine.Debug;

namespace Telnefen.Package.Tool
{
    public class LanConvertCode
    {
        /// <summary>
        /// 转换
        /// </summary>
        public void Do(string lanAndChannel)
        {
            var lan = LanguageDefine.GetLanFromLanAndChannelStr(lanAndChannel);
            var id = LanguageDefine.GetLanguageId(lan);
            var lanDict = LanExcelProcessor.GetAllLanguage(id);

            var cutLanDict = new Dictionary<string, string>(lanDict.Count);
            var lanEnum = lanDict.GetEnumerator();
            while (lanEnum.MoveNext())
            {
                // When two keys normalize to the same string, the later one in enumeration order
                // overwrites the earlier.
                cutLanDict[ProcessString(lanEnum.Current.Key)] = lanEnum.Current.Value;
            }

            ConvertStringData("Assets/GameAssets/Resources/Lua/Config/Data/StringDefines.lua", cutLanDict, lan);
        }

        // 处理需要写入到文件中的string
        public static string ProcessString(string val)
        {
            var org = val;
            if (string.IsNullOrEmpty(val))
            {
                return "";
            }
            else if (val == "NaN")
            {
                return "";
            }
            else
            {
                // 需要什么修饰器可以添加
                val = val.Replace("_x000D_", "");
                // "\r\n" is replaced before "\n" and "\r", so a Windows line break becomes one #n
                // instead of #r#n. Escaped two-character forms such as backslash-n map to the same
                // markers.
                val = val.Replace("\r\n", "#n");
                val = val.Replace("\\n", "#n");
                val = val.Replace("\n", "#n");
                val = val.Replace("\\r", "#r");
                val = val.Replace("\r", "#r");
                val = val.Replace("\\\"", "\"");
                val = val.Replace("\\\\", "\\");

                return val;
            }
        }


        // 处理需要写入到文件中的string
        private static string ProcessExportStringDefines(string val)
        {
            var org = val;
            if (string.IsNullOrEmpty(val))
            {
                return "\"\"";
            }
            else if (val == "NaN")
            {
                return "\"\"";
            }
            else
            {
                // 需要什么修饰器可以添加
                val = val.Replace('\u00A0', ' ');         // &nbsp;
                val = val.Replace(' ', ' ');                    // 半角
                val = val.Replace('\u3000', ' ');               // 全角
                // Backslashes are doubled before quotes are escaped, so the backslash added in
                // front of each quote is not doubled again. #n and #r are expanded last for the
                // same reason.
                val = val.Replace("\\", "\\\\");
                val = val.Replace("\"", "\\\"");
                val = val.Replace("#n","\\n");
                val = val.Replace("#r","\\r");
                return "\""+val+"\"";
            }
        }

        // 开始转换
        private void ConvertStringData(string sourcePath, Dictionary<string, string> configData,string lan)
        {
            string path = sourcePath;
            StringBuilder sb = new StringBuilder();
            using StreamReader sr = new StreamReader(path);
            string line = null;
            while ((line = sr.ReadLine()) != null)
            {
                // An entry is found by its first double quote and its last `",--`, and the text
                // between them is the source string. For example, `    "abc",--note` yields abc.
                // Lines missing either marker are copied unchanged.
                int firstIndex = line.IndexOf("\"");
                int lastIndex = line.LastIndexOf("\",--");
                if (firstIndex >= 0)
                {
                    if (lastIndex >= 0)
                    {
                        string cutStr = line.Substring(firstIndex + 1, lastIndex - firstIndex - 1);
                        cutStr = ProcessString(cutStr);
                        var oriStr = cutStr;

                        if (configData.ContainsKey(cutStr))
                        {
                            var originEmpty = string.IsNullOrEmpty(cutStr);
                            cutStr = GetData(configData, cutStr);
                            cutStr = ProcessString(cutStr);
                            //如果翻译失败，启用原文并写入翻译的文件中
                            if(!originEmpty && string.IsNullOrEmpty(cutStr))
                            {
                                PkgLogFile.Write("翻译失败 {0}", oriStr);
                                line = ProcessExportStringDefines(oriStr) + ",";
                            }
                            else
                            {
                                // The rewritten line is only the literal and a comma; the original
                                // indentation and trailing comment are not kept.
                                line = ProcessExportStringDefines(cutStr) + ",";
                            }
                        }
                        else
                        {
                            // Strings absent from the dictionary keep their source text; they are
                            // logged only when they contain Chinese.
                            line = ProcessExportStringDefines(cutStr) + ",";
                            if (charactorContainsChinese(cutStr))
                            {
                                PkgLogFile.Write("翻译失败 {0}", oriStr);
                            }
                        }
                    }
                }
                sb.AppendLine(line);
            }
            sr.Close();
            File.WriteAllText(path+"."+lan, sb.ToString(),new UTF8Encoding(false));
        }

        private static bool charactorContainsChinese(string str)
        {
            var chars = str.ToCharArray();
            foreach (var c in chars)
            {
                if (c >= 0x4E00 && c <= 0x9FBB)
                {
                    return true;
                }
            }
            return false;
        }

        // 一般查找
        private string GetData(Dictionary<string, string> dict, string key)
        {
            // Looks the key up as given, then trimmed. If neither is found, the trimmed key itself
            // is returned.
            if (!dict.ContainsKey(key))
            {
                key = key.Trim();
                if (dict.ContainsKey(key))
                {
                    return dict[key];
                }
                else
                    return key;
            }
            else
                return dict[key];
        }


        // 组合部分string
        private string FixStr(string str)
        {
            StringBuilder builder = new StringBuilder();
            if (str == null)
                return "";

            for (int i = 0; i < str.Length; ++i)
            {
                // Carriage returns and line feeds are dropped; all other characters are copied in
                // order.
                if (str[i] == '\r' || str[i] == '\n')
                    continue;
                if (str[i] == '\"' && (i == 0 || (i > 0 && str[i - 1] != '\\')))
                {
                    builder.Append('"');
                    continue;
                }
                builder.Append(str[i]);
            }
            return builder.ToString();
        }
    }
}
