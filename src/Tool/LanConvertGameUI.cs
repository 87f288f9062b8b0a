/*
 * Translates the text in UI prefabs into one language, using a Chinese-keyed dictionary from
 * LanExcelProcessor. Keys with no translation are recorded by LanUnFindChecker, which saves them
 * after Do or DoOne finishes. Do covers every prefab under GameUI_{lan} whose path contains
 * "/Form/", while DoOne handles a single path. ChangeUI chooses a route for each prefab: files
 * whose text contains "PrefabInstance:" are loaded as assets and passed to the
 * Register.ChangeLabelText hook, and all others are rewritten line by line as text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Telnefen.Editor.SharedLibary;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    public class LanConvertGameUI {
        
        public void Do(string lanAndChannel)
        {
            // The argument combines language and channel, and only the language part picks the
            // folder and the dictionary.
            var lan = LanguageDefine.GetLanFromLanAndChannelStr(lanAndChannel);
            var lanId = LanguageDefine.GetLanguageId(lan);
            var lanUIFolder = "Assets/GameAssets/Resources/GameUI_" + lan;
            ConvertGameUILanguage(lanUIFolder, LanExcelProcessor.GetAllLanguage(lanId, false));
            LanUnFindChecker.Instance().SaveAndWrite();
        }

        public void DoOne(string uiPath, string lan)
        {
            var lanId = LanguageDefine.GetLanguageId(lan);
            ChangeUI(LanExcelProcessor.GetAllLanguage(lanId, false), uiPath);
            LanUnFindChecker.Instance().SaveAndWrite();
        }

        void ConvertGameUILanguage(string resPath, Dictionary<string, string> lanDic)
        {
            try
            {
                // Prefabs are gathered from every subfolder, with the listed folder and extension
                // patterns excluded.
                List<string> allUIs = Utils.GetFiles(resPath, "*.prefab", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", null);
                // Imports are held back until StopAssetEditing, also when a prefab fails.
                AssetDatabase.StartAssetEditing();
                try
                {
                    EditorUtility.DisplayProgressBar("翻译UI文字", "", 0);
                    var index = 0;
                    foreach (var element in allUIs)
                    {
                        // The label shows the name from the last slash on, slash included. The
                        // fraction uses the index before it increments, so the third of 10 prefabs
                        // shows 0.2.
                        EditorUtility.DisplayProgressBar("翻译UI文字", element.Substring(element.LastIndexOf("/")), (float)index++ / allUIs.Count);
                        // Prefabs outside a Form folder only advance the progress bar.
                        if (element.IndexOf("/Form/") == -1) continue; 
                        ChangeUI(lanDic, element);
                    }
                }
                finally
                {
                    AssetDatabase.StopAssetEditing();
                }
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh(ImportAssetOptions.ForceSynchronousImport);
            } catch (Exception ex)
            {
                // Any exception stops the remaining prefabs, and only its message is logged.
                UnityEngine.Debug.LogError("翻译UI出错了：" + ex.Message);
            }
        }

        /// <summary>
        /// 更改UI文件
        /// </summary>
        /// <param name="lanDict">语言字典</param>
        /// <param name="uiPath">UI窗体文件路径</param>
        void ChangeUI(Dictionary<string, string> lanDict, string uiPath)
        {
            string uiPathContent = File.ReadAllText(uiPath);
            // A match at position 0 is not counted, because the test is > 0.
            if (uiPathContent.IndexOf("PrefabInstance:") > 0)
            {
                float start = UnityEngine.Time.realtimeSinceStartup;
                GameObject uiAsset = AssetDatabase.LoadAssetAtPath<GameObject>(uiPath);
                if (uiAsset == null)
                {
                    UnityEngine.Debug.LogError("读取资源失败： " + uiPath);
                    return;
                }
                UnityEngine.Debug.LogError("更改窗体的字体： " + uiPath);
                // With no handler registered nothing is translated, but the asset is still marked
                // dirty.
                Register.ChangeLabelText?.Invoke(uiAsset, lanDict, LanUnFindChecker.Instance().UnFindLanList);
                EditorUtility.SetDirty(uiAsset);
                UnityEngine.Debug.LogError("UseLoadAsset UseTime:" + (UnityEngine.Time.realtimeSinceStartup - start));
            }
            else {
                ChangeLabelText(uiPath, lanDict);
            }
            AssetDatabase.SaveAssets();
        }

        void ChangeLabelText(string uiPath, Dictionary<string, string> lanDict)
        {
            float start = UnityEngine.Time.realtimeSinceStartup;
            string prefabName = uiPath.Substring(uiPath.LastIndexOf("/") + 1);
            StringBuilder newText = new StringBuilder();
            using (TextReader streamReader = new StreamReader(uiPath))
            {
                while (true)
                {
                    string content = streamReader.ReadLine();
                    // Reading stops at the end of the file; empty lines are kept.
                    if (content == null)
                        break;
                    // "mText:" must appear after the first character, as it does on an indented
                    // serialized line.
                    if (content.IndexOf("mText:") > 0)
                    {
                        // Escape sequences such as \n become real characters before the key is
                        // extracted, so keys match their multi-line form.
                        content = Regex.Unescape(content);
                        // The key is taken by removing " mText: " and every double quote: the line
                        // mText: "开始" yields 开始.
                        var keyCN = content.Replace(" mText: ", "").Replace("\"", "").Trim();
                        // A missing key gives an empty string, so that label's text is cleared in
                        // the rewritten file.
                        content = Translate(keyCN, lanDict, prefabName);
                        // The line is rewritten with a fixed two-space indent and quotes; backslashes,
                        // quotes and newlines in the translation are escaped for the quoted string.
                        content =  $"  mText: \"{content.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")}\"";
                    }
                    newText.AppendLine(content);
                }
                streamReader.Close();
            }
            File.WriteAllText(uiPath, newText.ToString());
            UnityEngine.Debug.LogError("UseFileRead UseTime:" + (UnityEngine.Time.realtimeSinceStartup - start));
            AssetDatabase.SaveAssets();
        }

        string Translate(string keyCN, Dictionary<string, string> lanDict, string prefabName)
        {
            string translationText = "";
            // Carriage returns and trailing tabs are stripped so that Windows line endings and
            // trailing tabs in the file do not break the lookup.
            if (keyCN.Contains("\r")) keyCN = keyCN.Replace("\r", "");
            if (keyCN.EndsWith("\t")) keyCN = keyCN.TrimEnd('\t');
            if (string.IsNullOrEmpty(keyCN)) return translationText;
            string text;
            // Dictionary keys and values store line breaks as a literal backslash-n, so the key's
            // newlines are converted before lookup and the value's are converted back.
            if (lanDict.TryGetValue(keyCN.Replace("\n", @"\n"), out text) && !string.IsNullOrEmpty(text))
            {
                translationText = text.Replace(@"\n", "\n");
            }
            else
            {
                // The second try also trims leading and trailing whitespace from the key.
                if (lanDict.TryGetValue(keyCN.Replace("\n", @"\n").Trim(), out text) && !string.IsNullOrEmpty(text))
                    translationText = text.Replace(@"\n", "\n");
                else
                    LanUnFindChecker.Instance().Record(keyCN, prefabName);
            }
            return translationText;
        }
    }
}
