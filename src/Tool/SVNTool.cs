/*
 * Runs svn update, cleanup and revert on a path by launching cmd.exe from inside the Unity editor.
 * Update and cleanup go through DoOption, which writes the process's output into two log files
 * under LogPath and answers svn's conflict prompts on standard input. Revert goes through
 * DoCmdCommand, which only starts the command and waits for it. Both helpers return at once when
 * the package build target is iOS. Both catch any exception and log it to the Unity console, so
 * callers get no success or failure signal.
 */
using Object = System.Object; //解决二义性问题，System.Object和UnityEngine.Object的二义性
using System;
using System.IO;

using System.Diagnostics;
using System.Threading;
namespace Telnefen.Package.Tool {
    /// <summary>
    /// TortoiseSVN常用命令工具类
    /// </summary>
    public class SVNTool {

        /// <summary>
        /// log输出路径
        /// </summary>
        static string LogPath {
            // The relative path resolves against the process's current directory, so the folder
            // sits in that directory's parent; it is created on any read where it is missing.
            get {
                string path = "../Log_SVN";
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                return path;
            }
        }

        #region svn update命令
        /// <summary>
        /// svn update操作
        /// </summary>
        public static void Update(string file) {
            DoOption("up", file);
        }
        #endregion

        #region svn cleaup
        /// <summary>
        /// svn cleanup操作
        /// </summary>
        public static void CleanUp(string path) {
            DoOption("cleanup", path);
        }
        #endregion

        #region svn revert
        /// <summary>
        /// svn revert操作
        /// </summary>
        public static void Revert(string path) {
            // Unlike Update and CleanUp, the path is passed as given and nothing is logged;
            // --depth=infinity makes the revert recurse into every subfolder.
            DoCmdCommand("svn revert --depth=infinity", path, null);
        }
        #endregion

        #region svn命令
        /// <summary>
        /// 执行svn命令方法
        /// </summary>
        private static void DoOption(string command, string projectPath) {
            if (PackageManager.BuildTarget == UnityEditor.BuildTarget.iOS) {
                // 先直接返回
                return;
            }
            try {
                // The path is made absolute because cmd runs from rootPath, not from the caller's
                // current directory; for example, "Assets" read from D:\Game becomes
                // D:\Game\Assets.
                string projectRootPath = Path.GetFullPath(projectPath);
                string rootPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                UnityEngine.Debug.LogError("工作目录： " + rootPath);
                Process p = new Process();
                //工作目录C:\\ 指定cmd的工作目录。一旦指定，cmd启动后，默认目录为该目录，但是cd依旧能够切换目录
                p.StartInfo.WorkingDirectory = rootPath;
                p.StartInfo.FileName = "cmd.exe";
                //启动程序的命令,"/k"输出结果后不关闭cmd窗口, "/c"执行完后关闭cmd窗口
                p.StartInfo.Arguments = "/c svn " + command + " \"" + projectRootPath + "\"";
                // Shell execution must be off for the three redirections below to work.
                p.StartInfo.UseShellExecute = false;//不使用Shell启动
                p.StartInfo.RedirectStandardInput = true;   // 输入  
                p.StartInfo.RedirectStandardOutput = true;  // 正常输出  
                p.StartInfo.RedirectStandardError = true;   // 错误输出  
                p.StartInfo.CreateNoWindow = true;          // 不显示DOS窗口  等于false显示 
                p.Start();//启动程序  

                StreamReader outOutput = p.StandardOutput;
                StreamWriter inInput = p.StandardInput;
                StreamReader errOut = p.StandardError;

                // Standard output and standard error are drained on separate threads, so neither
                // pipe can fill up and stall svn while the other is being read.
                Thread t1 = new Thread(
                    () => {
                        // Default.txt is opened for overwrite, so each call replaces the previous
                        // run's log; its first line records the command and the full path.
                        StreamWriter outFile = new StreamWriter(Path.Combine(LogPath, "Default.txt"));
                        outFile.WriteLine("option: " + command + " path:" + projectRootPath);
                        string l = "";
                        while ((l = outOutput.ReadLine()) != null) {
                            outFile.WriteLine(l);
                            outFile.Flush();
                        }
                        outFile.Close();
                    }
                );
                t1.Start();

                Thread t2 = new Thread(
                    () => {
                        string l = "";
                        bool oneConflict = false;
                        bool oneMF = false, oneS = false;
                        // Error.txt is likewise overwritten on each call.
                        StreamWriter outFile = new StreamWriter(Path.Combine(LogPath, "Error.txt"));
                        while ((l = errOut.ReadLine()) != null) {
                            outFile.WriteLine(l);
                            outFile.Flush();
                            // Once any line starts with Conflict, the flag stays set for the rest
                            // of the run, so every later line is checked for prompt options.
                            if (l.StartsWith("Conflict")) {
                                oneConflict = true;
                            }
                            if (oneConflict) {
                                // A line offering (tc) is answered tc, otherwise one offering (tf)
                                // is answered tf. A line offering (s) repeats whichever of the two
                                // was last sent, sends nothing if neither was, and clears both
                                // flags. (tc) and (tf) only match after the first character, while
                                // (s) may start the line.
                                if (l.IndexOf("(tc)") > 0) {
                                    oneS = true;
                                    inInput.WriteLine("tc");
                                } else if (l.IndexOf("(tf)") > 0) {
                                    oneMF = true;
                                    inInput.WriteLine("tf");
                                } else if (l.IndexOf("(s)") >= 0) {
                                    if (oneS) {
                                        inInput.WriteLine("tc");
                                    } else if (oneMF) {
                                        inInput.WriteLine("tf");
                                    }
                                    oneS = false;
                                    oneMF = false;
                                }
                            }
                        }
                        outFile.Close();
                    }
                );
                t2.Start();
                // Waits for the process and then for the two reader threads, so both log files
                // are complete and closed when this method returns.
                p.WaitForExit();//等待程序执行完退出进程  
                t1.Join();
                t2.Join();
            }
            catch (Exception ex) {
                UnityEngine.Debug.LogException(ex);
            }
        }

        /// <summary>
        /// 执行cmd命令行
        /// </summary>
        private static void DoCmdCommand(string command, string path, string workDir) {
            if (PackageManager.BuildTarget == UnityEditor.BuildTarget.iOS) {
                // 先直接返回
                return;
            }
            try {
                Process process = new Process();
                //工作目录C:\\ 指定cmd的工作目录。一旦指定，cmd启动后，默认目录为该目录，但是cd依旧能够切换目录
                process.StartInfo.WorkingDirectory = workDir;
                process.StartInfo.FileName = "cmd.exe";
                // The path is not made absolute and no stream is redirected, so a relative path
                // resolves from workDir, which Revert leaves null so the current directory
                // applies.
                process.StartInfo.Arguments = "/c " + command + " \"" + path + "\"";
                process.Start();
                // This blocks until cmd exits, so the revert is finished when Revert returns.
                process.WaitForExit();
            }
            catch (Exception ex) {
                UnityEngine.Debug.LogException(ex);
            }
        }
        #endregion

    }
}
