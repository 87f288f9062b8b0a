/*
 * Keeps a change record for one asset: MD5 hashes of the file and its .meta file, a timestamp, and
 * one child record per path returned by AssetDatabase.GetDependencies. CreateNew fills all of this
 * at creation time. IsChanged later hashes the file and each dependency again and compares the
 * results with the stored values. It restamps UpdateTime on changed dependencies but never
 * replaces the stored hashes, so a change keeps being reported until a new record is made.
 */
using System;
using System.IO;
using UnityEditor;
using System.Collections.Generic;

namespace Telnefen.Package.Tool
{

    public class FileRecorder
    {
        private string _updateTime;

        public string SourcePath { get; set; }
        public string SourceMD5 { get; set; }
        public string MetaMD5 { get; set; }
        /// <summary>
        /// Reading an unset time gives "" rather than null.
        /// </summary>
        public string UpdateTime { get { if (_updateTime == null) _updateTime = ""; return _updateTime; } set { _updateTime = value; } }

        /// <summary>
        /// Keyed by the dependency path exactly as GetDependencies returns it.
        /// </summary>
        internal Dictionary<string, FileRecorder> Dependencies = new Dictionary<string, FileRecorder>();

        /// <summary>
        /// Internal, so code outside the assembly builds records through CreateNew.
        /// </summary>
        internal FileRecorder()
        {
        }

        public static FileRecorder CreateNew(string file)
        {
            FileRecorder fr = new FileRecorder();
            fr.SourcePath = file;
            fr.SourceMD5 = MD5.MD5File(file);
            fr.UpdateTime = GetNowTime();

            string metaFile = file + ".meta";
            if (File.Exists(metaFile))
            {
                fr.MetaMD5 = MD5.MD5File(metaFile);
            }
            else
            {
                // The hash IsChanged takes of a missing .meta file.
                fr.MetaMD5 = "";
            }

            // Dependency records are flat: each holds its own hashes and time but no dependency
            // list of its own.
            fr.CollectDependencies();
            return fr;
        }

        /// <summary>
        /// 判断文件自身或者依赖是否改变
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool IsChanged(string file)
        {
            // A changed file or .meta, including one deleted since recording, returns true before
            // any dependency is looked at.
            if (!CheckMD5Same(file))
                return true;

            string[] dependenceFiles = AssetDatabase.GetDependencies(file);
            // A different number of dependencies counts as a change without comparing paths.
            if (dependenceFiles.Length != Dependencies.Count)
            {
                PackageManager.SetProgressDis("Dependency count dif: " + file + " -> " + dependenceFiles.Length + " / " + Dependencies.Count);
                return true;
            }

            bool changed = false;
            // The loop runs to the end instead of stopping at the first change, so every changed
            // dependency gets a new UpdateTime.
            for (int i = 0; i < dependenceFiles.Length; i++)
            {
                if (Dependencies.ContainsKey(dependenceFiles[i]))
                {
                    //判断依赖文件更新时间 
                    if (!Dependencies[dependenceFiles[i]].CheckMD5Same(dependenceFiles[i]))
                    {
                        Dependencies[dependenceFiles[i]].UpdateTime = GetNowTime();
                        changed = true;
                        PackageManager.SetProgressDis("Check diff:  " + dependenceFiles[i]);
                        continue;
                    }
                }
                else
                { 
                    //依赖文件丢失，需要重新打包
                    changed = true; continue;
                }
            }

            return changed;
        }

        /// <summary>
        /// Replaces a record with the same SourcePath instead of throwing on the duplicate key.
        /// </summary>
        internal void AddDependency(FileRecorder fr)
        {
            if (Dependencies == null)
                Dependencies = new Dictionary<string, FileRecorder>();

            if (Dependencies.ContainsKey(fr.SourcePath))
                Dependencies[fr.SourcePath] = fr;
            else Dependencies.Add(fr.SourcePath, fr);
        }

        private void CollectDependencies()
        {
            string file = this.SourcePath;
            Dependencies = new Dictionary<string, FileRecorder>();
            string[] dependenceFiles = AssetDatabase.GetDependencies(file);
            for (int i = 0; i < dependenceFiles.Length; i++)
            {
                FileRecorder dpFile = new FileRecorder();
                dpFile.SourcePath = dependenceFiles[i];
                dpFile.UpdateTime = GetNowTime();
                dpFile.SourceMD5 = MD5.MD5File(dependenceFiles[i]);
                // MD5File returns "" for a missing file, so a dependency without a .meta stores
                // "", as CreateNew does.
                dpFile.MetaMD5 = MD5.MD5File(dependenceFiles[i] + ".meta");

                Dependencies.Add(dpFile.SourcePath, dpFile);
            }
        }

        public static string GetNowTime()
        {
            // Local time, written as year-month-day, an underscore, then 24-hour
            // hours:minutes:seconds.
            return DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss");
        }

        private bool CheckMD5Same(string file)
        {
            string md5 = MD5.MD5File(file);
            string mdMeta = MD5.MD5File(file + ".meta");

            // Both hashes must match. A file and a .meta that are both missing now, and were
            // missing when recorded, compare equal as "".
            bool isSame = (md5 == SourceMD5 && mdMeta == MetaMD5);
            if (!isSame)
            {
                PackageManager.SetProgressDis("CheckMD5Same error:  " + file);
            }

            return isSame;
        }
    }

}
