/*
 * Keeps a lock file that marks a packaging run as in progress and records each finished step as
 * one type name per line, so a rerun can skip those steps. Writes go through one shared writer and
 * an in-memory copy of the lines, which IsPackaged reads; most methods take _lockObj before
 * touching them. CreateLockFile loads or starts the file, WritePkgProgress appends to it, and
 * ReleaseLocker only drops the writer. CloseLockFile with force archives the lock and log files
 * under the version code, then deletes them along with the parameter file. Timestamped progress
 * lines also go to two log files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    public class PackageLocker
    {
        public const string LockFilePath = "../SubResource/PackageLockFile.txt";
        public const string LocalLogPath = "../SubResource/PackageLog.txt";
        /// <summary>
        /// The parameter file written by SavePackageParam; its '|' fields drive the download URLs
        /// and the history folder.
        /// </summary>
        public const string ParamPath = "../SubResource/BuildClientTemp.txt";
        public const string NoticeLauncher = "../SubResource/BuildClient.txt";

        public static object _lockObj = new object();

        private static StreamWriter _lockFileWriter;
        /// <summary>
        /// _existContent keeps the text and _existConetentArray keeps the separate lines; only the
        /// list is queried, by IsPackaged.
        /// </summary>
        private static StringBuilder _existContent = new StringBuilder();
        private static List<string> _existConetentArray = new List<string>();
        


        /// <summary>
        /// Creates the lock file on first access, so writing progress starts a lock file for the
        /// run when none is open.
        /// </summary>
        public static StreamWriter LockFileWriter
        {
            get
            {
                if (_lockFileWriter == null)
                {
                    CreateLockFile();

                }
                return _lockFileWriter;
            }
        }

        /// <summary>
        /// Starts again from scratch: any open writer is closed and memory is cleared. An existing
        /// file has its lines reloaded and is opened for appending; otherwise a new empty file is
        /// created.
        /// </summary>
        public static void CreateLockFile()
        {
            lock (_lockObj)
            {
                if (_lockFileWriter != null)
                {
                    _lockFileWriter.Close();
                    _lockFileWriter = null;
                }

                _existContent.Remove(0, _existContent.Length);
                _existConetentArray.Clear();

                if (!File.Exists(PackageLocker.LockFilePath))
                {

                    _lockFileWriter = new StreamWriter(PackageLocker.LockFilePath);//模拟创建一个写入流，可能要用这个流来完成写入的任务。
                }
                else
                {
                   
                    _existConetentArray.AddRange(File.ReadAllLines(PackageLocker.LockFilePath));//添加sLockFilePath的所有行， AllLines是一个字符串数字啊，里面每个对象都是文件中的一行


                    _existContent.AppendLine(File.ReadAllText(PackageLocker.LockFilePath));//将已经存在的文件内容在字符串最后添加一行吧？
                    _lockFileWriter = new StreamWriter(PackageLocker.LockFilePath, true);
                }

           
                //log相关：
                try
                {
                    // Only makes sure the log file exists; a failure here is logged and does not
                    // undo the lock file.
                    if (!File.Exists(PackageLocker.LocalLogPath))
                    {
                        File.Create(PackageLocker.LocalLogPath).Dispose();
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
       
            }
           
        }
        /// <summary>
        /// The time is appended straight after the text with no separator. Each line goes to
        /// PkgLog.txt under the SubResource resource path and to PackageLog.txt.
        /// </summary>
        public static void SetProgressDis(string discription)
        {
            //写日志文件
            lock (_lockObj)
            {
                try
                {
                    //！！！！log，时间戳！！！！
                    //log相关：


                    string logLine = discription + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    File.AppendAllText(PackageManager.GetSubResourceResAllPath() + "/PkgLog.txt", logLine + "\n");
                    File.AppendAllText(PackageLocker.LocalLogPath, logLine + "\n");

                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
        
        /// <summary>
        /// True while the lock file exists, whether or not a writer is open.
        /// </summary>
        public static bool Packaging()
        {
            lock (_lockObj)
            {
                return File.Exists(PackageLocker.LockFilePath);
            }
        }

        /// <summary>
        /// Matches the full type name against whole recorded lines, for example
        /// Telnefen.Package.Tool.Package1Prepare. It reads only memory, so it sees the file's
        /// earlier content only after CreateLockFile has loaded it.
        /// </summary>
        public static bool IsPackaged<T>()
        {


            lock (_lockObj)
            {
                string str = typeof(T).ToString();
                Debug.LogError("IsPackage:" + _existConetentArray.Count+";;;"+ str + ";;index:" + _existConetentArray.IndexOf(str));
                return _existConetentArray.IndexOf(str) >= 0;
            }
        }
        
        //把锁给他解了
        public static void CloseLockFile(bool forceClose = false)
        {
            lock (_lockObj)
            {
       
                    
                // Nothing is closed or archived when the file is missing, but memory is still
                // cleared below.
                if (File.Exists(PackageLocker.LockFilePath))
                {
             
                    try
                    {
                        if (_lockFileWriter != null)
                        {
                            _lockFileWriter.Close();
                            _lockFileWriter = null;
                        }



                        // Without force the file stays on disk, and a later CreateLockFile resumes
                        // with the steps it records.
                        if (forceClose)
                        {
                            if (PackageParam.IsExistParamTempFile())
                            {
                                //获取打包参数Version,revision
                                var command = PackageParam.GetParamTempFileContent();
                                var commandItem = command.Split('|');
                                // History goes under field 3 of the parameter file, the version
                                // code; for example, 100 gives ../SubResource/PackageFileHis/100/.
                                // A field that resolves outside that folder skips the copy and
                                // logs an error.
                                var hisPath = "../SubResource/PackageFileHis/" + commandItem[3] + "/PackageLockFile.txt";
                                var hisLogPath = "../SubResource/PackageFileHis/" + commandItem[3] + "/PackageLog.txt";

                                var hisDir = Path.GetDirectoryName(hisPath);
                                if (IsInsideFolder(hisPath, "../SubResource/PackageFileHis/") && IsInsideFolder(hisLogPath, "../SubResource/PackageFileHis/"))
                                {
                                    if (!Directory.Exists(hisDir))
                                    {
                                        Directory.CreateDirectory(hisDir);
                                    }

                                    File.Copy(PackageLocker.LockFilePath, hisPath, true);
                                    File.Copy(PackageLocker.LocalLogPath, hisLogPath, true);
                                }
                                else
                                {
                                    Debug.LogError("Invalid package history path: " + hisPath);
                                }
                            }


                            //收走，删掉Temp文件


                            File.Delete(PackageLocker.LockFilePath);

                            // The lock file was deleted just above even if archiving was skipped;
                            // the parameter file is deleted too, which ends the run.
                            PackageParam.DeleteParamTempFile();
                        }
                    }
                    catch(System.Exception e)
                    {
                        // Any IO failure is only logged, and memory is cleared regardless.
                        Debug.LogException(e);
                    }
                }
                //清除记录所有文件SubResource文件的列表

                _existContent.Remove(0, _existContent.Length);
                _existConetentArray.Clear();
            }
        }

        /// <summary>
        /// Closes the writer but keeps the file and the recorded list, so the run still counts as
        /// in progress and IsPackaged still answers.
        /// </summary>
        public static void ReleaseLocker()
        {
            lock (_lockObj)
            {
                try
                {
                    if (_lockFileWriter != null)
                    {
                        _lockFileWriter.Close();
                        _lockFileWriter = null;
                    }

                }
                catch(System.Exception e)         
                {
                    Debug.LogException(e);
                }
            }
        }
        //如果说跳过代码目前的bool值判断为true的话，那么所有写锁的状态都会变成tru
        public static void setOnlyComplieCode()
        {
         
            
            // Writes the same ten markers as Package1Prepare.CheckWhetherOnlyComplieCode, but
            // without checking any flag.
            WritePkgProgress<PlayerAnimClip>();
            WritePkgProgress<Prefab>();
            WritePkgProgress<Sound>();
            WritePkgProgress<TimeLine>();
            WritePkgProgress<Texture>();
            WritePkgProgress<VFX>();
            WritePkgProgress<ShaderPackage>();
            WritePkgProgress<SceneDefault>();
            WritePkgProgress<Scene>();
            WritePkgProgress<VFXTexture>();
        }
        
        public static void setSkipCheck()
        {
        }
       
        /// <summary>
        /// Reading LockFileWriter opens the file first if needed. The write is flushed at once so
        /// the marker survives an editor crash, and memory is updated only after the write
        /// succeeds.
        /// </summary>
        public static void WritePkgProgress(string pkgType)
        {

            lock (_lockObj)
            {
                try
                {
                    if (LockFileWriter != null)
                    {
                        _lockFileWriter.WriteLine(pkgType);
                        _lockFileWriter.Flush();

                        _existContent.AppendLine(pkgType);
                        _existConetentArray.Add(pkgType);
                    }
                }
                catch(System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
        /// <summary>
        /// Generic form that records typeof(T).ToString(), the same string that IsPackaged&lt;T&gt;
        /// looks for.
        /// </summary>
        public static void WritePkgProgress<T>()
        {
            lock (_lockObj)
            {
                try
                {
                    string str = typeof(T).ToString();
                    if (LockFileWriter != null)
                    {
                        _lockFileWriter.WriteLine(str);
                        _lockFileWriter.Flush();
                        
                        _existContent.AppendLine(str);
                        _existConetentArray.Add(str);
                        Debug.LogError("ADD TO:Package:" + _existConetentArray.Count+";;;"+ str);
                    }
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
        /// <summary>
        /// Check without the lock, used while waiting for the lock file to be removed.
        /// </summary>
        public static bool IsExistLockFile()
        {
            return File.Exists(PackageLocker.LockFilePath);
        }

        private static bool IsInsideFolder(string path, string folder)
        {
            // Adding exactly one separator stops a sibling such as PackageFileHisOld from
            // matching, and GetFullPath resolves .. segments before the comparison.
            var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, System.StringComparison.Ordinal);
        }
    }

}
