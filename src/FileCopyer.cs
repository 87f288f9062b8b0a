/*
 * Mirrors a source folder tree into a target folder in the Unity editor. The target is deleted
 * first, and every file under the source that matches the search pattern is found recursively.
 * Files whose destination folder contains an excluded folder name are skipped, and the rest are
 * copied with overwrite while a progress bar shows progress. Any exception stops the remaining
 * copies and is logged, and the progress bar is cleared in every case.
 */
using System;
using System.IO;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 文件拷贝器
    /// </summary>
    public static class FileCopyer
    {
        public static void CopyDir(string source,string target,string filterExt,string[] excludeDirs=null,string title= "Coping...")
        {
            Debug.Log("处理目录:" + source + "==>" + target);
            try
            {
                // The target is deleted recursively, so no file from an earlier run survives.
                if (Directory.Exists(target))
                {
                    Directory.Delete(target,true);
                }

                string[] allfile;
                if(excludeDirs!=null)
                {
                    excludeDirs = (string[])excludeDirs.Clone();
                    for(int i=0;i<excludeDirs.Length;i++)
                    {
                        // Each name is wrapped in slashes in a copy of the caller's array, so only
                        // whole folder names match: "Lua" matches ".../Lua/" but not
                        // ".../LuaExt/".
                        excludeDirs[i] = "/" + excludeDirs[i] + "/";
                    }
                }
                allfile = Directory.GetFiles(source, filterExt, SearchOption.AllDirectories);
                var totalFiles = allfile.Length;
                for (int i = 0;i< allfile.Length;i++)
                {
                    string sfile = allfile[i];
                    // Every occurrence of source in the path is replaced, not only the leading
                    // one; Directory.GetFiles returns paths starting with source exactly as
                    // passed, so the prefix matches.
                    string dfile = sfile.Replace(source, target);
                    FileInfo fi = new FileInfo(dfile);
                    string parentDir = fi.Directory.FullName;
                    // Backslashes from FullName become slashes and a trailing slash is added, so
                    // the slash-wrapped exclude names can also match the last folder, e.g.
                    // "C:/out/Lua/" contains "/Lua/". Matching is done on the destination path.
                    parentDir = parentDir.Replace("\\", "/") + "/";
                    if (excludeDirs!=null&&excludeDirs.Length>0)
                    {
                        bool isexcludeDir = false;
                        for(int d = 0;d< excludeDirs.Length;d++)
                        {
                            if (parentDir.IndexOf(excludeDirs[d]) >= 0)
                            {
                                Debug.Log("检查目录排除:" + excludeDirs[d] + ";;;" + parentDir);
                                isexcludeDir = true;
                                break;
                            }
                        }
                        if (isexcludeDir)
                            continue;
                    }
		   if(!Directory.Exists (parentDir))
                      Directory.CreateDirectory(parentDir);
 
                    // The fraction is the file index over the total, e.g. index 50 of 200 gives
                    // 0.25; skipped files do not update the bar.
                    EditorUtility.DisplayProgressBar(title, "正在处理" + allfile[i], (float)i / totalFiles);

                    File.Copy(allfile[i], dfile, true);
                }
            }
            catch (Exception ex)
            {
                Debug.Log("处理目录失败!" + source + "==>" + target);
                Debug.LogException(ex);
            }
            finally
            {
                EditorUtility.ClearProgressBar();
            }
        }
    }
}
