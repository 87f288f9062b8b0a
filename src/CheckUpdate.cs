/*
 * Brings the working copy up to date and regenerates data tables, unless PackageLocker already
 * records this step as done. It cleans up, reverts the GameUI folder and updates through SVNTool,
 * then runs the language's export batch. Last, it records completion and forces an asset refresh.
 */
using System;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using System.Diagnostics;
using System.IO;
using Debug = UnityEngine.Debug;

namespace Telnefen.Package
{
    public class CheckUpdate
    {
        public static void Update()
        {
            if (PackageLocker.IsPackaged<CheckUpdate>())
                return;

            string path = "../";
            SVNTool.CleanUp(path);
            SVNTool.Revert("Assets/GameAssets/Resources/GameUI");
            SVNTool.Update(path);

            //导出excle数据
            ExportExcleData_All();
            //将CheckUpdate已经完成的记下来
            PackageLocker.WritePkgProgress<CheckUpdate>();
            
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
        }

        public static void Test()
        {
            PackageLocker.CloseLockFile(true);
            Update();
            PackageLocker.CloseLockFile(true);
        }
        /// <summary>
        /// 执行导出数据
        /// </summary>
        public static void ExportExcleData_All()
        {
            // iOS builds skip the export.
            if (PackageManager.BuildTarget == BuildTarget.iOS)
                return;

            try
            {
                // Only the first language picks the batch: KR maps to HG, giving
                // ExportExcleData_HG.bat; a missing batch file ends the export silently.
                string lan = ConvertLanToMine(PackageManager.LanguageList[0]);
                string batPath = string.Format("../../Tool/_Gadgets/BuildData/ExportExcleData_{0}.bat", lan);
                if (!File.Exists(batPath))
                {
                    return;
                }
                // Made absolute because the process runs in curPath, where the relative batch path
                // would no longer resolve.
                var batfilePath = Path.GetFullPath(batPath);
                string curPath = "../../Tool/ReadExcel/ReadExcel/bin/Release";//工作目录                      
                Debug.LogError("工作目录： " + curPath);
                Process pc = new Process();
                pc.StartInfo.WorkingDirectory = curPath;
                pc.StartInfo.FileName = "cmd.exe";
                pc.StartInfo.Arguments = "/c \"" + batfilePath + "\"";
                pc.StartInfo.CreateNoWindow = false;
                pc.Start();
                // Blocks the editor until the batch exits; any exception is only logged, so Update
                // still records progress.
                pc.WaitForExit();
                pc.Dispose();
                Debug.LogError("ExportExcleData_All finish"); 
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            
        }

        /// <summary>
        /// excel工具生成特定语言配置表时，语言类型为TW ,但是我们沿用Unity那边的语言类型，此处TW就可以隔离大陆和台湾繁休了
        /// </summary>
        /// <param name="lan"></param>
        /// <returns></returns>
        static string ConvertLanToMine(string lan)
        {
            // Only TH, KR and VIE are renamed; any other code, such as TW, passes through.
            if (lan == "TH")
                lan = "TG";
            if (lan == "KR")
                lan = "HG";
            if (lan == "VIE")
                lan = "YN";
            return lan;
        }
    }
}
