/*
 * Packs timeline assets by converting each one to a script object and queuing the object's path,
 * as the prefab packer does. A run can cover the whole timeline folder, one file, or a list in
 * which each file gets its own instance within a single run. Only single-file instances enable
 * chunk compression. CreateScriptObj is a variant that drains the whole source list in one call
 * with its own progress bar.
 */
using System.Collections.Generic;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using System.IO;

namespace Telnefen.Package
{
    /// <summary>
    /// TimeLine打包（转换为脚本对象然后进行打包）
    /// </summary>
    public class TimeLine : BasePkg
    {
        public static string TimeLineDir = PkgConstDefine.GetPathByType(ResourceType.TimeLine);

        public TimeLine()
        {
            Init(TimeLineDir, ResourceType.TimeLine);
        }

        public TimeLine(string oneFile)
        {
            _useChunkCompress = true;
            SetPkgFile(oneFile, ResourceType.TimeLine);
        }

        public override void BeforePackage()
        {
            base.BeforePackage();

            if (!PackageOption.JustScanMD5)
            {
                List<string> sources = GetAllResList();
            }
        }

        public override void PackageBundleAfter()
        {
            base.PackageBundleAfter();
            Debug.Log("after pkg timeline");
        }

        public override void PackageBundle()
        {
            string file = GetNeedBundlFile();
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                // Exceptions from conversion are logged with the path and swallowed, so the run
                // continues with the next file.
                file = PackageManager.CheckChannelPath(file);
                Debug.Log("timeline Path:" + file);
                var scriptObj = CreateScriptObject(file);
                
                if (!string.IsNullOrEmpty(scriptObj)) _sourceFilesAfterCheck.Add(scriptObj);
            }
            catch (System.Exception ex)
            {
                PkgLogFile.Write(file + "  " + ex.ToString());
            }
        }
        public override void AfterPackage()
        {
            base.AfterPackage();

            // stripUnusedMeshComponents is left false once the run ends.
            UnityEditor.PlayerSettings.stripUnusedMeshComponents = false;
        }

        /// <summary>
        /// The loop ends only when the list from GetAllResList is empty, so it depends on
        /// PopOneSource removing items from that same list. Progress is processed over total; after
        /// 3 of 12 pops it shows 0.25. An empty name from GetNeedBundlFile returns at once, leaving
        /// any remaining sources in the list.
        /// </summary>
        private void CreateScriptObj()
        {
            List<string> sources = GetAllResList();
            int sourceCount = sources.Count;
            while (sources.Count > 0)
            {
                string file = PopOneSource();
                int sourceRetCount = sources.Count;
                EditorUtility.DisplayProgressBar("TimeLine", "创建ScriptObject：" + Path.GetFileNameWithoutExtension(file) + " " + (sourceCount - sourceRetCount) + "/" + sourceCount, (sourceCount - sourceRetCount) / (float)sourceCount);
                file = GetNeedBundlFile(file);
                if (string.IsNullOrEmpty(file)) return;
                try
                {
                    file = PackageManager.CheckChannelPath(file);

                    var scriptObj = CreateScriptObject(file);
                    if (!string.IsNullOrEmpty(scriptObj)) _sourceFilesAfterCheck.Add(scriptObj);
                }
                catch (System.Exception ex)
                {
                    PkgLogFile.Write(file + "  " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// 打包起始位置
        /// </summary>
        public static void Package(string lan = "CH")
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { lan });
            PackageManager.AddResource<TimeLine>();
            PackageManager.Start();
        }

        /// <summary>
        /// 打包指定指定
        /// </summary>
        public static void PackageOne(string file, string lan = "CH")
        {
            PackageManager.SetLanguage(new string[] { lan });
            TimeLine pkgcls = new TimeLine(file);
            PackageLocker.CloseLockFile(true);
            PackageManager.AddResource(pkgcls);

            PackageManager.Start();
        }

        /// <summary>
        /// Resets once and then adds one single-file TimeLine per entry, so all files build in one
        /// run and each gets chunk compression.
        /// </summary>
        public static void PackageList(List<string> fileList, string lan = "CH")
        {
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { lan });
            for (int i = 0; i < fileList.Count; i++)
            {
                TimeLine pkgcls = new TimeLine(fileList[i]);
                PackageManager.AddResource(pkgcls);
            }
            PackageLocker.CloseLockFile(true);
            PackageManager.Start();
        }
    }
}
