/*
 * Starts or resumes a packaging run from the editor, from a manual call or from the command line.
 * Each entry saves or loads the package parameters, initializes LanExcelProcessor and creates the
 * lock file. With UseExistRes it marks the resource stage finished. Otherwise it queues the four
 * package flows in order on the PackageFlowManager singleton and starts the first. In the
 * command-line path, the editor update loop drives the flow manager through Update.
 */
using System;
using UnityEngine;
using UnityEditor;
using Package;
using Telnefen.Package.Service;

namespace Telnefen.Package.Tool
{
    public class PackageOption
    {
        /// <summary>
        /// Set true only by ScaneMd5 and reset by Package.
        /// </summary>
        public static bool JustScanMD5 = false;

        /// <summary>
        ///  如果有未处理完成的打包信息，需要接着打包
        /// </summary>
        public static void CheckAutoPackage()
        {
            // Resumes only when a parameter file from an unfinished run exists; otherwise nothing
            // happens.
            if (PackageParam.IsExistParamTempFile())
            {
                PackageLocker.WritePkgProgress("CheckAutoPackage:" + DateTime.Now.ToString());
                string temp1 =  typeof(Scene).ToString();
                string temp2 = typeof(SceneDefault).ToString();

                Debug.LogError("继续上次未完成的打包流程");
                try
                {
                    if (PackageParam.LoadPackageParam())
                    {
                        //进行打包流程
                        Package();
                    }
                    else
                    {
                        // On both failure paths the run is reported through Service and the lock
                        // file is closed with true.
                        Debug.LogError("加载上次打包参数失败，重新初始化打包流程");
                        Service.Service.Send(PackageState.Message + ":打包失败： 打包参数不存在");
                        PackageLocker.CloseLockFile(true);
                    }
                }
                catch(Exception ex)
                {
                    Debug.LogException(ex);
                    Service.Service.Send(PackageState.Message + ":打包失败： " + ex.Message);
                    PackageLocker.CloseLockFile(true);
                }
            }
        }

        public static void Package()
        {
            // Cleared so flows started here do not see the flag left by an earlier ScaneMd5.
            JustScanMD5 = false;

            PackageManager.Reset();
            
            PackageManager.SetLanguage(PackageParam.LanguageArray);
            LanExcelProcessor.Initialize(true);

            PackageLocker.CreateLockFile();
            Debug.LogError("Create lock file fail~~~~~~~~~~~~~~~~");
            // With UseExistRes no flows are queued; setting ResFinish directly marks the resource
            // stage as done.
            if (PackageParam.UseExistRes) {
                Debug.LogError("使用现有资源，不做代码编译和资源打包");
                Service.Service.Send(PackageState.Message + ":使用现有资源，不做代码编译和资源打包");
                PackageManager.PackageState = PackageState.ResFinish;
            } else {
                // Clear drops flows queued by an earlier run. The four flows are added in the
                // order they run, before StartFirstFlow.
                SingleTon<PackageFlowManager>.Instance.Clear();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package1Prepare>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package2CheckRes>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package3NoBundle>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package4Bundle>();
                SingleTon<PackageFlowManager>.Instance.StartFirstFlow();
            }
        }


        public static void ScaneMd5()
        {
            // The flag stays true after Check returns, until Package resets it.
            JustScanMD5 = true;
            Package2CheckRes.Check();
        }
        //手动调用时，只进行资源打包
        //保存打包参数，然后进行文件scan，资源打包(扫表，uibuild)
        public static void OnlyPackageResource(string lan)
        {
            //保存打包参数,内置打包，默认热更打包，单包选择的语言使用参数中的语言
            PackageParam.SavePackageParam(string.Format("内网包|1.0.0|不灭誓言|2010141357|True|False|False|False|{0}|1.0", lan));
            LanExcelProcessor.Initialize(true);
            PackageLocker.CreateLockFile();

            if (PackageParam.UseExistRes)
            {
                Debug.LogError("使用现有资源，不做代码编译和资源打包");
                Service.Service.Send(PackageState.Message + ":使用现有资源，不做代码编译和资源打包");
                PackageManager.PackageState = PackageState.ResFinish;
            }
            else
            {
                SingleTon<PackageFlowManager>.Instance.Clear();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package1Prepare>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package2CheckRes>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package3NoBundle>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package4Bundle>();
                SingleTon<PackageFlowManager>.Instance.StartFirstFlow();
            }
        }
        /// <summary>
        /// 命令行打包资源
        /// </summary>
        public static void PackageResourceCallByCommandLine()
        {
            string[] cmds = Environment.GetCommandLineArgs();
            string param = "";
            // Takes the argument after the first "-Param"; a "-Param" with nothing after it is
            // ignored. For example, "-batchmode -Param abc" gives "abc".
            for (int i = 0; i < cmds.Length; i++)
            {
                if (cmds[i] == "-Param" && cmds.Length > i + 1)
                {
                    param = cmds[i + 1];
                    break;
                }
            }
            // Application.Quit does not stop this method, so it returns right after.
            if (string.IsNullOrEmpty(param))
            {
                Application.Quit(-1);
                return;
            }

            PackageParam.SavePackageParam(param);
            LanExcelProcessor.Initialize(true);
            PackageLocker.CreateLockFile();
            // Removing before adding keeps Update registered once, even if this method runs more
            // than once.
            EditorApplication.update -= Update;
            EditorApplication.update += Update;
            if (PackageParam.UseExistRes)
            {
                Debug.Log("使用现有资源，不做代码编译和资源打包");
                Service.Service.Send(PackageState.Message + ":使用现有资源，不做代码编译和资源打包");
                PackageManager.PackageState = PackageState.ResFinish;
            }
            else {
                SingleTon<PackageFlowManager>.Instance.Clear();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package1Prepare>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package2CheckRes>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package3NoBundle>();
                SingleTon<PackageFlowManager>.Instance.AddPackageFlow<Package4Bundle>();
                SingleTon<PackageFlowManager>.Instance.StartFirstFlow();
            }
        }
        public static void Update()
        {
            // Called on every editor update tick once registered, so the flow manager can advance
            // the queued flows.
            SingleTon<PackageFlowManager>.Instance.Update();
        }
    }
}
