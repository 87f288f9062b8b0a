/*
 * Editor window that collects a set of client languages and one config-table folder, then starts a
 * dll package build through CodeAndDllPackage.Test. OpenWindow fills two toggle lists: seven fixed
 * language codes, and the "Config" folders found on disk. Each OnGUI pass rebuilds the
 * selected-language string, keeps at most one config folder checked, and parses that folder's name
 * into a config language string and a version. Either button copies the version into
 * PackageParam.CfgVer before starting the build.
 */
using UnityEngine;
using UnityEditor;
using System;
using System.Collections.Generic;
using System.IO;
using Telnefen.Package.Tool;

namespace Telnefen.Package
{
    public class PackageDllForm : EditorWindow
    {
        /// <summary>
        /// Config folders found under the Gamedata directory, keyed by folder name, with the value
        /// holding whether the folder is checked.
        /// </summary>
        private List<MyKeyValue<string, bool>> _lanToStr = new List<MyKeyValue<string, bool>>();
        /// <summary>
        /// Reopening clears both lists, so every toggle starts unchecked and the folder list
        /// matches what is on disk at that moment.
        /// </summary>
        public static void OpenWindow()
        {
            PackageDllForm wnd = EditorWindow.GetWindow<PackageDllForm>(true, "打包dll", true);
            wnd.maxSize = new Vector2(400, 600);
            wnd._lanList.Clear();
            wnd._lanToStr.Clear();

            wnd._lanList.Add(new MyKeyValue<string, bool>("CH", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("TW", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("EN", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("KR", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("TH", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("VIE", false));
            wnd._lanList.Add(new MyKeyValue<string, bool>("JP", false));
            // Resolved against the process working directory; if the folder is absent the config
            // list stays empty.
            string configPath = "../../Gamedata";
            if (Directory.Exists(configPath ))
            {
                DirectoryInfo folder = new DirectoryInfo(configPath);
                DirectoryInfo[] dir = folder.GetDirectories();
                //遍历文件夹 
                foreach (DirectoryInfo d in dir)
                {
                    // Only folders whose name contains "Config" (case-sensitive) become toggles;
                    // all others are skipped.
                    if (d.Name.IndexOf("Config")==-1)
                    {
                        continue;
                    }
            
                    wnd._lanToStr.Add(new MyKeyValue<string, bool>(d.Name, false));
                }
            }

            wnd.Show();
        }
        void OnGUI()
        {
            GUILayout.Space(20);
            // The shared skin is changed here and restored at the end of OnGUI, so the alignment does
            // not leak into other GUI drawing.
            TextAnchor align = GUI.skin.label.alignment;
            GUI.skin.label.alignment = TextAnchor.MiddleLeft;
            GUILayout.BeginHorizontal();
            // Rebuilt from scratch on every pass by joining the checked codes in list order with
            // "_", so checking EN and CH gives "CH_EN".
            _langage = "";
            for (int i = 0; i < _lanList.Count; i++)
            {
                string key = _lanList[i].Key;
                bool value = _lanList[i].Value;
                value = GUILayout.Toggle(value, key);
                _lanList[i].Value = value;
                if (_lanList[i].Value)
                {
                    if (string.IsNullOrEmpty(_langage) || _langage == "")
                        _langage = key;
                    else
                        _langage = _langage + "_" + key;
                }
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(20);

            GUILayout.Label("选中配置表：", GUILayout.MaxWidth(200));

            for (int i = 0; i < _lanToStr.Count; i++)
            {
                string key = _lanToStr[i].Key;
                bool value = _lanToStr[i].Value;
                value = GUILayout.Toggle(value, key);
                _lanToStr[i].Value = value;
                if (_lanToStr[i].Value)
                {
                    _chooseConfigLan = "";
                    // Unchecks every other folder and resets the parsed values, so only one folder
                    // counts and nothing from an earlier selection leaks into the parse below.
                    toggleCheck(i);
                    // Name parts that are language codes are joined into _chooseConfigLan, and a
                    // non-language last part at index 2 or later becomes the version.
                    // "Config_CH_EN_2.3" gives "CH_EN" and "2.3", while "Config_1.2" keeps "1.0"
                    // because its last part is at index 1.
                    string[] ss = _lanToStr[i].Key.Split('_');
                    for (int j = 0; j < ss.Length; j++)
                    {
                        if (ss[j] == "CH" || ss[j] == "TH" || ss[j] == "VIE" || ss[j] == "JP" || ss[j] == "KR" || ss[j] == "EN" || ss[j] == "TW")
                        {
                            if (_chooseConfigLan != "")
                                _chooseConfigLan = _chooseConfigLan + "_" + ss[j];
                            else
                                _chooseConfigLan = ss[j];
                        }
                        else if (j >= 2 && j == ss.Length - 1)
                        {
                            _version = ss[j];
                        }
                    }
                }
            }

            GUI.skin.label.alignment = align;
            GUILayout.Space(20);
            // If no config folder is checked, _chooseConfigLan and _version keep their last
            // values, which start as "CH" and "1.0".
            if (GUILayout.Button("打包dll（带导表)"))
            {
                PackageParam.CfgVer = _version;
                CodeAndDllPackage.Test(_langage, true, _chooseConfigLan);
            }
            if (GUILayout.Button("打包dll（不导表)"))
            {
                PackageParam.CfgVer = _version;
                // Without table export the config language is always "CH", whatever folder is
                // checked, but the version still comes from that folder.
                CodeAndDllPackage.Test(_langage, false, "CH");
            }


            GUILayout.Space(20);
        }
        private void toggleCheck(int index)
        {
            for (int i = 0; i < _lanToStr.Count; i++)
            {
                _lanToStr[i].Value = false;
            }
            _lanToStr[index].Value = true;
            _chooseConfigLan = "";
            _version = "1.0";
        }
        List<MyKeyValue<string, bool>> _lanList = new List<MyKeyValue<string, bool>>();
        private string _version = "1.0";
        private string _chooseConfigLan = "CH";
        private string _langage = "";
        /// <summary>
        /// This is a class rather than a struct so that assigning list[i].Value changes the stored
        /// element; the List indexer returns a copy of a struct, and that assignment would not
        /// compile.
        /// </summary>
        private class MyKeyValue<T1, T2>
        {
            public T1 Key
            {
                get;
                set;
            }
            public T2 Value
            {
                get;
                set;
            }
            public MyKeyValue(T1 key, T2 value)
            {
                this.Key = key;
                this.Value = value;
            }
        }
    }
}
