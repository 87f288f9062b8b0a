/*
 * Static file helpers for editor packaging. GetFiles is the shared listing step: it returns
 * matches with forward slashes and drops excluded extensions or folders, and DeleteFileOrDir, both
 * CopyFile overloads and CopyDir build on its output. Deletion removes files first, then empties
 * folders deepest first, leaving .svn entries and named files in place. The copy methods build
 * each destination by text replacement of the source prefix, then create parent folders and
 * overwrite. MD5 returns a file's hash as lowercase hex, or an empty string on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Telnefen.Package
{
    
    public static class Utils
    {
        public static List<string> GetFiles(string dir, string ext, SearchOption option = SearchOption.AllDirectories
            ,string exceptExt=null,string exceptDir=null)
        {
            List<string> result = new List<string>();
            // A missing folder yields an empty list rather than an exception.
            if (!Directory.Exists(dir))
            {
                return result;
            }

            var files = Directory.GetFiles(dir, ext, option);
            for(int i = 0;i< files.Length;i++)
            {
                // Slashes are normalized here, so callers that do Replace(source, target) on these
                // paths need source written with forward slashes for it to match.
                files[i] = files[i].Replace("\\", "/");
            }
            if (!string.IsNullOrEmpty(exceptExt) || !string.IsNullOrEmpty(exceptDir))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    string fext = Path.GetExtension(files[i]);
                    bool isexcept = false;
                    if (!string.IsNullOrEmpty(exceptExt) )
                    {
                        // exceptExt is one string searched by substring, so it can hold several
                        // extensions, e.g. ".meta.bak" excludes both. A file with no extension
                        // gives an empty fext, which Contains always matches, so such files are
                        // dropped whenever exceptExt is set.
                        if(exceptExt.Contains(fext))
                        {
                            isexcept = true;
                        }
                    }   
                    if(!string.IsNullOrEmpty(exceptDir))
                    {
                        // exceptDir is matched as a substring anywhere in the normalized path, not
                        // as a whole folder name.
                        if (files[i].IndexOf(exceptDir) >= 0)
                        {
                            isexcept = true;
                        }
                    }
                    if(!isexcept)
                        result.Add(files[i]);
                }
            }
            else
                result.AddRange(files);
            return result;
		}
        /// <summary>
        /// 删除文件或目录
        /// </summary>
        public static void DeleteFileOrDir(string path,bool includeDir=false
           , List<string> exceptFiles = null)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    return;
                }
                else if (!Directory.Exists(path) || path.IndexOf(".svn") > 0)
                {
                    // This is reached for a missing path, or for one containing ".svn" past index
                    // 0; nothing is deleted.
                    return;
                }

                //遍历所有文件，挨个删除
                var files = GetFiles(path, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Count; i++)
                {
                    //略过
                    if (exceptFiles != null)
                    {
                        string fname = Path.GetFileName(files[i]);
                        // Names are compared exactly against the bare file name, so a kept name
                        // protects every file with that name in any subfolder.
                        if (exceptFiles.IndexOf(fname) >= 0)
                        {
                            continue;
                        }
                    }
                    // Files under .svn folders are never deleted, which also keeps those folders
                    // from counting as empty below.
                    if(File.Exists(files[i]) && !files[i].Contains(".svn"))
                       File.Delete(files[i]);
                }
                //删除所有目录，从里往外，计算深度
                var dirs = Directory.GetDirectories(path, "*", SearchOption.AllDirectories);
                var list = new List<string>();
                list.AddRange(dirs);
                list.Sort((string t1, string t2) => 
                {
                    int t1level = t1.Replace("\\", "/").Split('/').Length;
                    int t2level = t2.Replace("\\", "/").Split('/').Length;
                    // Folders are sorted by segment count, descending, so "a/b/c" (3 parts) comes
                    // before "a/b" (2), and children are removed before their parents.
                    return t2level - t1level;
                });
                for (int i = 0; i < list.Count; i++)
                {
                    var dirfiles = Directory.GetFiles(list[i], "*", SearchOption.AllDirectories);
                    // A folder is removed only when no file remains anywhere beneath it, so
                    // folders holding kept or .svn files stay. Empty subfolders were already
                    // removed by the deepest-first order.
                    if (dirfiles.Length <= 0 )
                    {
                        DeleteDir(list[i]);
                    }
                }
                if(includeDir)
                {
                   // The root goes through the non-recursive DeleteDir, so it is removed only if
                   // nothing survived inside it; otherwise the failure is logged.
                   DeleteDir(path);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining deletions and is only logged.
                Debug.LogError(ex);
            }
        }

        /// <summary>
        /// This is a non-recursive delete: a folder that still has contents raises an exception,
        /// which is logged rather than thrown, so callers carry on.
        /// </summary>
        public static void DeleteDir(string dir)
        {
            try
            {
                Directory.Delete(dir);
            }
            catch (Exception ex)
            {
                Debug.LogError("下面的是警告");
                Debug.LogException(ex);
            }
        }

        public static string MD5(string filePath)
        {
            // A missing file and a read or hash failure both return an empty string, so callers
            // cannot tell them apart from the result.
            if (!File.Exists(filePath))
            {
                return "";
            }
            FileStream stream = null;
            try
            {
                // Opened for reading only, so a read-only file hashes too; a locked file ends in
                // the catch.
                stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                MD5 objmd5 = new MD5CryptoServiceProvider();
                byte[] retVal = objmd5.ComputeHash(stream);
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // Each byte becomes two lowercase hex digits, e.g. 10 gives "0a", so the
                    // 16-byte MD5 digest yields 32 characters.
                    builder.Append(retVal[i].ToString("x2"));
                }
                return builder.ToString();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return "";            
        }
        /// <summary>
        /// 处理相对路径，转换到在Project中的路径
        /// </summary>
        public static string GetLauncherResourcePath(string relativePath)
        {
            // The path comes wholly from PkgConstDefine; nothing is normalized here.
            return PkgConstDefine.GetLuancherPath(relativePath);
        }

        /// <summary>
        /// 获取在dataPath中的路径
        /// </summary>
        public static string GetLauncherRawResourcePath(string relativePath)
        {
            return PkgConstDefine.GetLuancherRawResPath(relativePath);
        }

        public static void CopyFile(string source,string targetDir,string exceptExtension)
        {
            var allfiles = GetFiles(source, "*", SearchOption.AllDirectories, exceptExtension);
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            for (int i = 0; i < allfiles.Count;i++ )
            {
                string file = allfiles[i];
                string newfile = file.Replace(source, targetDir);
               
                // For a target containing "/SubResource", the whole listed path is appended
                // instead, e.g. target "Out/SubResource" and file "Res/a.txt" give
                // "Out/SubResource/Res/a.txt".
                if (targetDir.Contains("/SubResource"))
                {
                    newfile = targetDir + "/" + allfiles[i];
                }
				// The check uses > 0, so the segment is removed only when something precedes it; a
				// path that starts with it keeps it.
				if (newfile.IndexOf ("Assets/StreamingAssets") > 0)
				{
					newfile = newfile.Replace ("Assets/StreamingAssets", "");
				}
				// Only this overload collapses "ResAll/Assets/GameAssets" to "ResAll/GameAssets";
				// the overload that takes ext does not.
				newfile = newfile.Replace ("ResAll/Assets/GameAssets", "ResAll/GameAssets");
				
				string dir = Path.GetDirectoryName(newfile);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
				File.Copy(file, newfile, true);
            }
        }
	
		
        /// <summary>
        /// This uses the same path rewriting as the other CopyFile, but files are chosen by the ext
        /// search pattern and the GameAssets rewrite is not applied.
        /// </summary>
        public static void CopyFile(string source, string targetDir,string ext,string exceptExtension)
        {
            var allfiles = GetFiles(source, ext, SearchOption.AllDirectories, exceptExtension);
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            for (int i = 0; i < allfiles.Count; i++)
            {
                string file = allfiles[i];
                string newfile = file.Replace(source, targetDir);
                if (targetDir.Contains("/SubResource"))
                {
                    newfile = targetDir + "/" + allfiles[i];
                }
                if (newfile.IndexOf("Assets/StreamingAssets") >0)
                {
                    newfile = newfile.Replace("Assets/StreamingAssets", "");
                }
                string dir = Path.GetDirectoryName(newfile);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(file, newfile, true);
            }
        }
        
        public static void CopyFileToDir(string filePath, string dir)
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            string filename = Path.GetFileName(filePath);
            // The file keeps its name and overwrites any file of that name in dir.
            string newfile = dir + "/" + filename;
            File.Copy(filePath, newfile, true);
        }

        public static void CreateParentDirIfNotExist(string path)
        {
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Unlike FileCopyer.CopyDir, this does not clear the target and excludes no folders, so
        /// files already in targetDir stay and matching ones are overwritten.
        /// </summary>
        public static void CopyDir(string sourceDir,string targetDir,string ext ="*")
        {
            var allfiles = GetFiles(sourceDir, ext, SearchOption.AllDirectories);
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }
            for (int i = 0; i < allfiles.Count; i++)
            {
                string file = allfiles[i];
                string newfile = file.Replace(sourceDir, targetDir);
               
                string dir = Path.GetDirectoryName(newfile);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                File.Copy(file, newfile, true);
            }
        }
    }
}
