/*
 * Editor helpers that prepare UI prefabs for translation. Prepare forces LanExcelProcessor to
 * reload both translation tables. CopyUIToTempDir mirrors the Form prefabs of the given resource
 * folders into sibling folders named with a language suffix, then refreshes the AssetDatabase so
 * that Unity imports the copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    public class LanguageTool
    {
        /// <summary>
        /// 重新加载语言转换表
        /// </summary>
        public static void Prepare()
        {
            // The default isReload argument makes this a reload even when the tables are already
            // loaded.
            LanExcelProcessor.Initialize();
        }

        /// <summary>
        /// Returns the temp folder of the last entry in resPathList, or "" when the list is empty.
        /// Example: "Assets/X" with lanDir "_EN" copies "Assets/X/Form/A.prefab" to
        /// "Assets/X_EN/Form/A.prefab".
        /// </summary>
        public static string CopyUIToTempDir(List<string> resPathList, string lanDir)
        {
            //提示拷贝的UI数量
            string title = "拷贝UI到临时目录";
            EditorUtility.DisplayProgressBar(title, "", 0);

            //创建Temp中的多语言目录
            int total = resPathList.Count;
            int index = 0;
            string resTempPath = "";
            // The progress bar is cleared also when a copy fails.
            try
            {
                foreach (var s in resPathList)
                {
                    index++;
                    EditorUtility.DisplayProgressBar(title, s, index / (float)total);
                    string resDir = s.Replace("\\", "/");

                    //找到最后的目录
                    resTempPath = resDir + lanDir;
                
                    //获取资源下所有资源
                    List<string> prefabs = Utils.GetFiles(resDir, "*.prefab", SearchOption.AllDirectories);
                    foreach (var prefabPath in prefabs)
                    {
                        // Replace hits every occurrence of resDir in the path, not only the leading one.
                        var newPath = prefabPath.Replace(resDir, resTempPath);
                        //界面迁移到特殊临时目录
                        if (prefabPath.IndexOf("/Form/") == -1)
                        {
                            // Only prefabs with a /Form/ folder in their path are copied; the
                            // others are skipped.
                            continue;
                        }

                        //目录不存在则创建目录
                        var dir = Path.GetDirectoryName(newPath);
                        CreateDir(dir);

                        //删除历史
                        DeleteFile(newPath);

                        //拷贝到目标目录
                        File.Copy(prefabPath, newPath, true);
                    }
                }

                // Runs once after all folders are copied, so Unity imports every copy in a single
                // refresh.
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh();
            }
            finally
            {
                EditorUtility.ClearProgressBar();
            }
            return resTempPath;
        }

        /// <summary>
        /// Removes the file and its .meta if present, so the copy placed there afterwards is
        /// imported with a new .meta instead of keeping the old one.
        /// </summary>
        private static void DeleteFile(string sourceFile)
        {
            var path = sourceFile + ".meta";
            //删除历史
            if (File.Exists(sourceFile))
                File.Delete(sourceFile);
            if (File.Exists(path))
                File.Delete(path);
        }

        private static void CreateDir(string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }
    }
}
