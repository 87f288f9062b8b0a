/*
 * Drives the packaging pipeline through a queue of step objects and a state machine that is polled
 * on each update. Each step runs OnEnter, OnWork and OnLeave, and leaving fires a one-shot finish
 * callback that the manager wires to MoveNext. A step that leaves inside OnWork therefore starts
 * the next step in the same call, while Package1Prepare can put off its leave to a later Update.
 * Once PackageManager reports resources finished, Update writes fls data, notifies the launcher,
 * waits for the lock file to disappear and then sends the built files to the client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Telnefen.Package.Service;
using UnityEditor;

namespace Telnefen.Package.Tool
{
  
    /// <summary>
    /// Holds the pending steps and the step that is running now; _curFlow is the step that receives
    /// Update calls.
    /// </summary>
    public class PackageFlowManager : SingleTon<PackageFlowManager>
    {

        private Queue<PackageFlowBase> _flowList = new Queue<PackageFlowBase>();
        private PackageFlowBase _curFlow = null;

        public void Clear()
        {

            _flowList.Clear();

        }
        /// <summary>
        /// Each step's finish callback is set to MoveNext, so finishing a step starts the next one
        /// in the queue.
        /// </summary>
        public void AddPackageFlow<T>(PackageFlowBase flow) where T : PackageFlowBase
        {

            flow.AddFinishListener(MoveNext);
            _flowList.Enqueue(flow);
        }

        public void AddPackageFlow<T>() where T : PackageFlowBase,new()
        {

            T flow = new T();
            flow.AddFinishListener(MoveNext);
            _flowList.Enqueue(flow);
        } 

        /// <summary>
        /// Dequeues the next step and enters it; when the queue is empty the current step becomes
        /// null and Update stops forwarding to any step. Entering can finish a step synchronously,
        /// so this call can recurse through several steps before it returns.
        /// </summary>
        public void MoveNext()
        {
            if ( _flowList != null && _flowList.Count > 0)
            {
                _curFlow = _flowList.Dequeue();
                _curFlow.OnEnter();
            }
            else
                _curFlow = null;
        }

        public void StartFirstFlow()
        {
            MoveNext();
        }

        /// <summary>
        /// Forwards the frame to the running step, then moves the package-state machine on by at
        /// most one state per call.
        /// </summary>
        public void Update()
        {

            if (_curFlow != null)
                _curFlow.Update();


            switch (PackageManager.PackageState)
            {
                //游戏资源打包完成,tsw自动更新fls信息,并通知launcher打包客户端
                // 1.生成fls文件
                case PackageState.ResFinish:
                {
                    // When the parameter file is missing the run stops here: the state goes back
                    // to None and the lock file is force-closed.
                    if (!CheckPkgFileExist())
                        return;
                    

                    EditorUtility.DisplayProgressBar("打包工具", "生成fls文件", 0);
                    if (Register.FlsAction != null)
                        Register.FlsAction($"V{PackageParam.Name}_{PackageParam.VerCode}", PackageManager.LanListToString());
                    EditorUtility.DisplayProgressBar("打包工具", "等待Launcher打包APK", 0.5f);

                    // For iOS the forced close deletes the lock file and the parameter file.
                    // WaitingApk then completes on the next update, and NoticeLauncherBuildApp
                    // below finds no file to copy.
                    if (PackageManager.BuildTarget == BuildTarget.iOS)
                        PackageLocker.CloseLockFile(true);

                    PackageManager.PackageState = PackageState.WaitingApk;
                    // Only the writer is closed. On other targets the lock file stays on disk, and
                    // WaitingApk waits for that file to be removed.
                    PackageLocker.ReleaseLocker();

                    PackageParam.NoticeLauncherBuildApp();
                }
                    break;
                    //2.通知launcher打包
                case PackageState.WaitingApk:
                {
                    //launcher打包完成, tsw打包完成删除lockfile文件
                    if (!PackageLocker.IsExistLockFile())
                    {
                        // The lock file is already gone here, so this call only clears the
                        // in-memory step list.
                        PackageLocker.CloseLockFile(true);
                        EditorUtility.ClearProgressBar();
                        PackageManager.PackageState = PackageState.None;

                        if (PackageManager.BuildTarget == BuildTarget.iOS)
                        {
                            Service.Service.Send(PackageState.Message +":资源打包结束，请到mac机上去打ipa");
                            // Leaving the switch here skips the file sending and the
                            // parameter-file cleanup below.
                            break;
                        }
                     
                        else
                        {
                            string apkUrl = "";
                            string resUrl = "";
                            CombineUrl(out apkUrl, out resUrl);
                            Service.Service.Send(PackageState.Message + ":打包结束, 请下载： " + apkUrl);

                            //发送包体，可能比较大，单独设置一个状态
                            Service.Service.Send(PackageState.Message + ":正在接受文件，请稍后");

                            // The fls name is rebuilt from the current parameters; for example,
                            // Name 1.2, VerCode 100 and language string L give
                            // ../SubResource/APK/V1.2_100_L_1, with the map file beside it.
                            string fls = "../SubResource/APK/" + string.Format("V{0}_{1}_{2}_1",PackageParam.Name,PackageParam.VerCode,PackageManager.LanListToString());
                            string map = fls + ".map";
                            /*可能因为svn更新的原因apk被删除了*/
                            string apkFile = "../SubResource/APK/" + apkUrl.Substring(apkUrl.LastIndexOf("/") + 1);
                            // If the Release apk is missing, the Debug name is used instead. That
                            // path is not checked again, so the send below gets whichever path
                            // results.
                            if (!File.Exists(apkFile))
                                apkFile = apkFile.Replace("Release","Debug");

                            // The obb name drops the build-type suffix, so
                            // ../SubResource/APK/1.2_cn_100_Release.apk becomes
                            // ../SubResource/APK/1.2_cn_100.obb.
                            string obbFile = apkFile.Replace(".apk", ".obb").Replace("_Release","").Replace("_Debug","");
                            EditorUtility.DisplayProgressBar("打包工具", "发送文件：" + apkFile, 0.3f);
                            SendApkFolderFile(apkFile);
                            EditorUtility.DisplayProgressBar("打包工具", "发送文件：" + obbFile, 0.3f);
                            SendApkFolderFile(obbFile);
                            EditorUtility.DisplayProgressBar("打包工具", "发送文件：" + fls, 0.6f);
                            SendApkFolderFile(fls);
                            EditorUtility.DisplayProgressBar("打包工具", "发送文件：" + map, 1f);
                            SendApkFolderFile(map);
                        }
                        
                       EditorUtility.ClearProgressBar();
                       
                        // The lock file no longer exists, so this forced close only clears memory,
                        // and the parameter file is deleted explicitly on the next line.
                        PackageLocker.CloseLockFile(true);
                        PackageParam.DeleteParamTempFile();
                       
                    }
                    
                }
                    break;

                // An error is reported once with PackageManager's last message, and then the state
                // is reset to None.
                case PackageState.Error:
                {
                    
                    PackageManager.PackageState = PackageState.None;
                    Service.Service.Send(PackageState.Message +":打包结束 "+ PackageManager.LastPkgMsg);

                }
                    break; 

            }
        }
        /// <summary>
        /// Sends a file only when its full path lies inside ../SubResource/APK/. The root gets
        /// exactly one trailing separator, so a sibling folder such as APKOld fails the prefix
        /// test.
        /// </summary>
        private static void SendApkFolderFile(string path)
        {
            var root = Path.GetFullPath("../SubResource/APK/").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal))
                Service.Service.SendFile(path);
            else
                UnityEngine.Debug.LogError("Invalid file path: " + path);
        }

        /// <summary>
        /// When BuildClientTemp.txt is missing, resets the run and returns false; otherwise returns
        /// true.
        /// </summary>
        private static bool CheckPkgFileExist()
        {
            if (!PackageParam.IsExistParamTempFile())
            {
                var str = "打包参数文件不存在，请重试。 ../SubResource/BuildClientTemp.txt";
                UnityEngine.Debug.LogError(str);
                Service.Service.Send(PackageState.Message + "打包失败： " + str);
                PackageLocker.CloseLockFile(true);
                PackageManager.PackageState = PackageState.None;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds download URLs from fields 1, 8 and 3 of the parameter file, served from this
        /// machine on port 8080. For example, fields 1.2, cn and 100 give
        /// .../autopkg/1.2_cn_100_Release.apk as apkUrl and .../autopkg/1.2_cn_100 as resUrl. The
        /// file needs at least nine fields, or the indexing throws.
        /// </summary>
        private static void CombineUrl(out string apkUrl, out string resUrl)
        {
            string apk = "";
            var command = PackageParam.GetParamTempFileContent();
            var commandItem = command.Split('|');
            var apkName = commandItem[1] + "_" + commandItem[8] + "_" + commandItem[3] + "_Release.apk";
            apk = commandItem[1] + "_" + commandItem[8] + "_" + commandItem[3];

            var webAdd = $@"http://{Service.Service.LocalIP}:8080/download/autopkg/";
            resUrl = webAdd + apk;
            apkUrl = webAdd + apkName;
        }
    }
    /// <summary>
    /// Default step that passes straight through OnEnter, OnWork and OnLeave to CallFinish.
    /// Subclasses override a stage to do work or to delay the leave.
    /// </summary>
    public class PackageFlowBase
    {
        public virtual void OnEnter()
        {
            OnWork();
        }
        public virtual void OnWork()
        {
            OnLeave();
        }
        public virtual void OnLeave()
        {
            CallFinish();
        }

        /// <summary>
        /// A single callback slot; adding a listener replaces any earlier one.
        /// </summary>
        private Action _onFlowFinish;
        public void AddFinishListener(Action finish)
        {
            _onFlowFinish = finish;
        }

        public virtual void Update()
        {
        }
        protected void CallFinish()
        {
            if (_onFlowFinish != null)
                _onFlowFinish();
            // The callback is cleared after it fires, so a step that leaves twice does not advance
            // the manager twice.
            _onFlowFinish = null;
        }
    }

    //打包第一个步骤： 更新代码
    public class Package1Prepare : PackageFlowBase
    {
        /// <summary>
        /// Set when the svn update path ran and compilation is still due; Update uses it up.
        /// </summary>
        private bool _isConfigExportFinish;

        public override void OnWork()
        {

            Prepare();
        }

        public override void Update()
        {
            base.Update();

            // Checked on each update and reset after one use, so compilation runs once, on the
            // first Update after Prepare and outside the MoveNext call stack.
            if (_isConfigExportFinish)
                OnExportConfigFilesFinish();
            _isConfigExportFinish = false;
        }

        public void Prepare()
        {
            _isConfigExportFinish = false;
            PackageManager.Reset();
            PackageManager.SetLanguage(PackageParam.LanguageArray);
            //设置打包选项（如果只编译代码， 则资源打包只打包一次。）
            CheckWhetherOnlyComplieCode();
            //只走资源同步流程， 不执行代码导表
            CheckWhetherSkip();
            //只打ab，跳过svn和编译
            CheckWhetherOnlyMakeResouce();
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);


            // The whole block is skipped when the lock file kept from an earlier run already
            // records Package1Prepare.
            if (!PackageLocker.IsPackaged<Package1Prepare>())
            {
                if (!PackageParam.OnlyMakeResouce)
                {
                    UnityEngine.Debug.Log("更新svn");
                    PackageManager.SetProgressDis("Revert GameUI");
                    SVNTool.Revert("Assets/GameAssets/Resources/GameUI/Base");

                    PackageManager.SetProgressDis("更新svn");
                    // The svn update has its own marker, so a run resumed from a kept lock file
                    // that holds this marker, but not Package1Prepare, skips the update.
                    if (!PackageLocker.IsPackaged<SVNTool>())
                    {
                        SVNTool.Update("../../");
                        AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                        PackageLocker.WritePkgProgress<SVNTool>();
                    }
                    _isConfigExportFinish = true;
                }
                else
                {
                    _isConfigExportFinish = false;
                }

       



            }

            // When no compilation is pending, the step leaves at once; otherwise the leave waits
            // for OnExportConfigFilesFinish.
            if (!_isConfigExportFinish)
            {
                OnLeave();

            }
        }

        public void OnExportConfigFilesFinish()
        {
            PackageManager.SetProgressDis("编译代码");
            //编译代码
            var pkgDll = new CodeAndDllPackage();

            // On failure OnLeave is never called, so the remaining queued steps do not run.
            if (!pkgDll.Package(true, ""))
            {
                PackageManager.SetProgressDis("代码编译失败，打包结束");
                Service.Service.Send(PackageState.Message + ":代码编译失败，打包结束");
                PackageLocker.CloseLockFile(true);
            }
            else
            {
                // This marker is written only after a successful compile, so a resumed run skips
                // the whole prepare step.
                PackageLocker.WritePkgProgress<Package1Prepare>();
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                OnLeave();
            }
        }

        /// <summary>
        /// Runs the registered export once per language with CfgVer, except on iOS or when no
        /// exporter is registered. onfinish is called in every case.
        /// </summary>
        public void ExportConfigFiles(Action onfinish)
        {
            PackageManager.SetProgressDis("等待导表完成");
            if (PackageManager.BuildTarget != BuildTarget.iOS && Register.ExportConfigFiles != null)
            {
                for (int i = 0; i < PackageParam.LanguageArray.Length; i++)
                {
                    Register.ExportConfigFiles(null, PackageParam.LanguageArray[i], PackageParam.CfgVer);
                }
                
                onfinish();
            }
            else
                onfinish();
            
        }

        #region 编译选项说明

        // 编译8个选项(界面上可选)：打包本地化资源，打包本地化代码和资源，只编译脚本，跳过资源检查，只打ab，跳过svn和编译，GameUI只打ab，跳过svn和编译，跳过C#脚本打包
        // 编译逻辑： 选择是否要跳过资源检查；执行编译  -> 编译代码还是编译到资源（跳过判断）；


        #endregion

        public static void CheckWhetherOnlyMakeResouce()
        {
        }

       
        /// <summary>
        /// Marks the ten resource types as done in the lock file so that IsPackaged reports them as
        /// packaged; has no effect unless OnlyComplieCode is set.
        /// </summary>
        public static void CheckWhetherOnlyComplieCode()
        {
            if (!PackageParam.OnlyComplieCode) return;
            
            PackageLocker.WritePkgProgress<PlayerAnimClip>();
            PackageLocker.WritePkgProgress<Prefab>();
            PackageLocker.WritePkgProgress<Sound>();
            PackageLocker.WritePkgProgress<TimeLine>();
            PackageLocker.WritePkgProgress<Texture>();
            PackageLocker.WritePkgProgress<VFX>();
            PackageLocker.WritePkgProgress<VFXTexture>();
            PackageLocker.WritePkgProgress<ShaderPackage>();
            PackageLocker.WritePkgProgress<SceneDefault>();
            PackageLocker.WritePkgProgress<Scene>();
        }

        public static void CheckWhetherSkip()
        {
        }
    }
    

    /// <summary>
    /// Registers the resource types, starts PackageManager and sets the state to PackageRes, then
    /// leaves at once. The packing itself is tracked through PackageState in the manager's Update.
    /// </summary>
    public class Package4Bundle : PackageFlowBase
    {
        public override void OnWork()
        {
            Start();
            base.OnWork();
        }
        public static void Start()
        {
            PackageManager.SetProgressDis("开始资源打包");
            PackageManager.AddResource<NewGameUI>();

            PackageManager.AddResource<PlayerAnimClip>();
            PackageManager.AddResource<Prefab>();
            PackageManager.AddResource<Sound>();
            PackageManager.AddResource<TimeLine>();
            PackageManager.AddResource<Texture>();
            PackageManager.AddResource<VFX>();
            PackageManager.AddResource<VFXTexture>();
            PackageManager.AddResource<ShaderPackage>();
            PackageManager.AddResource<SceneDefault>();
            PackageManager.AddResource<Scene>();

            PackageManager.Start();
            PackageManager.PackageState = PackageState.PackageRes;
        }
    }

    /// <summary>
    /// Calls DefaultAndConfigFiles.StartBuild and then leaves at once.
    /// </summary>
    public class Package3NoBundle : PackageFlowBase
    {
        public override void OnWork()
        {
            Start();
            base.OnWork();
        }
        public static void Start()
        {
            DefaultAndConfigFiles.StartBuild();

        }
    }

    /// <summary>
    /// Unless SkipCheckRes is set, records resource files through CheckRecorder before leaving.
    /// </summary>
    public class Package2CheckRes : PackageFlowBase
    {
        public override void OnWork()
        {
            if (!PackageParam.SkipCheckRes)
                Check();
            base.OnWork();
        }
        public static void Check()
        {
            // Walks every file under the resource root except those matched by the exception lists
            // and /Temp. With JustScanMD5 every file is recorded; otherwise only files that
            // CheckRecorder says need a check are logged as changed and recorded.
            foreach (var file in Utils.GetFiles(PkgConstDefine.C_RESOURCE_ROOT, "*", SearchOption.AllDirectories, PkgConstDefine.CommonExceptionEx, "/Temp"))
            {
                if (PackageOption.JustScanMD5)
                    CheckRecorder.SaveRecorder(file);
                else if (CheckRecorder.IsNeedCheck(file))
                {
                    PackageManager.SetProgressDis("资源有变动: " + file);
                    CheckRecorder.SaveRecorder(file);
                }
            }
            // JustScanMD5 applies to a single pass only.
            PackageOption.JustScanMD5 = false;
            EditorUtility.ClearProgressBar();
        }
    }
}
