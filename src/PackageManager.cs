using System.Collections.Generic;
using System;
using Telnefen.Package.Tool;
using Telnefen.Package.Service;
using Telnefen.DIY;
#if UNITY_URP
using UnityEngine.Rendering;
#endif
using UnityEngine;
using UnityEditor;
using System.IO;
using System.Text;
namespace Telnefen.Package
{
    public class PackageManager
    {
        public static Queue<BasePkg> PkgQueue = new Queue<BasePkg>();
        public static PackageState PackageState = PackageState.None;
        public static BuildTarget BuildTarget = BuildTarget.NoTarget;
        public static Dictionary<Action<object>, object> ExtraFuncDic;
        public static string LastPkgMsg = "";

        
        private static List<string> _lanList;//语言标记，例如：CH   TW   TG  多语言打包:CH_QiDian  
        private static BasePkg s_curentBP = null;
        private static string _customProgress = "";
        private static bool _useRGBASplit = false;
        public static bool UseRGBASplit
        {
            get { return _useRGBASplit; }
            set { _useRGBASplit = value; }
        }
        private static bool _isInit = false;
        /// <summary>
        /// 要打包的语言
        /// </summary>
        public static List<string> LanguageList
        {
            get
            {
                if (_lanList == null)
                {
                    _lanList = new List<string>();
                    _lanList.Add("CH");
                }
                return _lanList;
            }
            set
            {
                _lanList = value;
            }
        }
        /// <summary>
        /// 所有在LanguageList里面的语言用下划线连起来的字符，eg： CH_QD
        /// </summary>
        /// <returns></returns>
        public static string LanListToString()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < LanguageList.Count; i++)
            {
                builder.Append(LanguageList[i]);
                if (i != LanguageList.Count - 1)
                    builder.Append("_");
            }
            return builder.ToString();
        }
        static List<string> _platformDirList;
        /// <summary>
        /// 所有资源上传平台的路径集
        /// </summary>
        public static List<string> PlatformDirList
        {
            get
            {
                if (_platformDirList == null)
                {
                    _platformDirList = new List<string>();
                    _platformDirList.Add("Android");
                    _platformDirList.Add("IOS");
                    _platformDirList.Add("Windows");
                    _platformDirList.Add("WebPlayer");
                }
                return _platformDirList;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private static void Init()
        {
            _isInit = true;
            if (LanguageList == null)
            {
                LanguageList = new List<string>();
                //默认中文简体
                LanguageList.Add("CH");
            }

        }
        /// <summary>
        /// 设置需要打包的语言
        /// </summary>
        /// <param name="lan">语言种类</param>
        public static void SetLanguage(List<string> lan)
        {
            LanguageList = lan;
        }
        /// <summary>
        /// 设置需要打包的语言
        /// </summary>
        /// <param name="lan">语言种类</param>
        public static void SetLanguage(string[] lan)
        {
            if (LanguageList == null)
            {
                LanguageList = new List<string>();
            }
            LanguageList.Clear();
            LanguageList.AddRange(lan);
        }
        /// <summary>
        /// 设置需要打包的语言和渠道，根据下划线分割
        /// </summary>
        /// <param name="lanArray">语言种类</param>
        public static void SetLanguage(string lanArray)
        {
            if (LanguageList == null)
            {
                LanguageList = new List<string>();
            }
            LanguageList.Clear();

            if (lanArray.IndexOf("_") > 0)
            {
                string[] lanList = lanArray.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lanList.Length; i++)
                    LanguageList.Add(lanList[i]);
            }
            else
                LanguageList.Add(lanArray);
        }

        public static string GetChannel()
        {
            if (LanguageList.Count > 1 && !string.IsNullOrEmpty(LanguageList[1]))
                return LanguageList[1];
            else
                return "";
        }
        /// <summary>
        /// 根据渠道查找文件，如果渠道文件存在就返回 PATH_TW_QD ，否则返回 PATH_TW
        /// </summary>
        public static string CheckChannelPath(string sourcePath)
        {
            string retPath = sourcePath;

            string channel = GetChannel();
            if (!string.IsNullOrEmpty(channel))
            {
                string find = "/" + LanguageList[0] + "/";
                if (sourcePath.IndexOf(find) > 0)
                {
                    retPath = sourcePath.Replace(find, "/" + LanguageList[0] + "_" + channel + "/");
                    if (!File.Exists(retPath))
                    {
                        retPath = sourcePath;
                    }
                }
            }

            return retPath;
        }
        /// <summary>
        /// 其他打包操作：如打包ET语音需添加一个语音列表，则以此类比
        /// </summary>
        /// <param name="func"></param>
        /// <param name="arg"></param>
        public static void AddExtraFunc(Action<object> func, object arg)
        {
            if (ExtraFuncDic == null)
            {
                ExtraFuncDic = new Dictionary<Action<object>, object>();
            }
            if (!ExtraFuncDic.ContainsKey(func))
            {
                ExtraFuncDic.Add(func, arg);
            }
        }

        /// <summary>
        /// 打包资源加入队列
        /// </summary>
        /// <param name="bp"></param>
        public static void AddResource(BasePkg bp)
        {
            if (!_isInit)
            {
                Init();
            }
            Debug.LogError("AddResource:" + bp.GetType().ToString());
            PkgQueue.Enqueue(bp);
        }

        public static void AddResource<T>() where T : BasePkg
        {
            if (PackageLocker.IsPackaged<T>())
                return;

            if (!_isInit)
            {
                Init();
            }
            Debug.LogError("AddResource:" + typeof(T).ToString());
            BasePkg basePkg = Activator.CreateInstance(typeof(T)) as BasePkg;
            PkgQueue.Enqueue(basePkg);
        }


        /// <summary>
        /// 启动打包
        /// </summary>
        public static void Start()
        {
            EditorApplication.update -= Update;
            //开启日志文件
            PkgLogFile.Start();
            PkgLogFile.Write("Start Record");

            EditorApplication.update += Update;
            PackageState = PackageState.PackageRes;
        }

        public static void Reset()
        {
            PkgQueue.Clear();
            s_curentBP = null;
            if (ExtraFuncDic != null) { ExtraFuncDic.Clear(); }

            if (LanguageList != null)
                LanguageList.Clear();
        }

        private static void runExtraFunc()
        {
            if (ExtraFuncDic != null)
            {
                //遍历额外打包工作
                foreach (var item in ExtraFuncDic)
                {
                    item.Key(item.Value);
                }
                ExtraFuncDic.Clear();
            }
        }

        public static void SetProgressDis(string discription)
        {
            PackageLocker.SetProgressDis(discription);
            EditorUtility.DisplayProgressBar("Package", discription, 0.1f);
        }

        public static string GetCurProgress()
        {
            if (s_curentBP == null && !PackageLocker.IsExistLockFile())
            {
                return "当前空闲，可以开始打包 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            StringBuilder builder = new StringBuilder();
            if (s_curentBP != null)
            {
                builder.Append(s_curentBP.ToString());
                builder.Append(s_curentBP.GetProgress());
            }
            else
            {
                if (PackageState == PackageState.ResFinish ||
                    PackageState == PackageState.WaitingApk)
                {
                    builder.Append("资源打包结束，等待打包客户端 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                    builder.Append(_customProgress + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            return builder.ToString();
        }

        public static void Update()
        {
            Debug.Log("PkgQueue.Count = " + PkgQueue.Count);
            if (PkgQueue.Count == 0)
            {
                Debug.Log("there is no res to pkg, set packageState to finish!");
                if (PackageState == PackageState.PackageRes)
                {
                    runExtraFunc();
                    if(!PackageOption.JustScanMD5)
                        PackageState = PackageState.ResFinish;
                    else
                    {
                        PackageOption.JustScanMD5 = false;
                        PackageState = PackageState.None;
                    }
                        
                    EditorApplication.update -= Update;
                    EditorUtility.ClearProgressBar();
                }
            }
            else
            {
                if (s_curentBP == null)
                {
                    s_curentBP = PkgQueue.Peek();
                    Debug.Log(s_curentBP.ToString());
                    EditorUtility.DisplayProgressBar("正在打包", s_curentBP.ToString(), 1f);
                }
                try
                {
                    if (!s_curentBP.Building)
                    {
                        s_curentBP.BeforePackage();
                    }
                    if (s_curentBP.IsFinished())
                    {
                        PkgQueue.Dequeue();
                        s_curentBP.AfterPackage();
                        PackageLocker.WritePkgProgress(s_curentBP.ToString());
                        if (!s_curentBP.IsFail)
                            s_curentBP = null;
                    }
                    else
                    {
                        s_curentBP.PackageBundleBefore();
                        s_curentBP.PackageBundle();
                        s_curentBP.PackageBundleAfter();
                        Service.Service.Send("当前进度" + GetCurProgress());
                        EditorUtility.DisplayProgressBar("打包进度", GetCurProgress(), 1f);
                    }

                }
                catch (System.Exception e)
                {
                    s_curentBP.SetFail(e.Message + "\n" + e.StackTrace);
                }
                if (s_curentBP != null && s_curentBP.IsFail)
                {
                    PackageLocker.CloseLockFile(true);
                    Debug.LogError(s_curentBP.Error);
                    LastPkgMsg = s_curentBP.Error.ToString();
                    s_curentBP = null;
                    PkgQueue.Clear();
                    PackageState = PackageState.Error;
                    EditorApplication.update -= Update;
                    EditorUtility.ClearProgressBar();
                }
            }
        }

        /// <summary>
        /// 根据当前BuildTarget获取来源平台SourceDir目录的名
        /// </summary>
        public static string GetSourceDirByBuildTarget()
        {
            switch (BuildTarget)
            {
                case BuildTarget.Android:
                    return "Android";
                case BuildTarget.iOS:
                    return "IOS";
                case BuildTarget.WebGL:
                    return "WebPlayer";
                case BuildTarget.StandaloneWindows:
                    return "Windows";
            }
            return "Android";
        }
        /// <summary>
        /// 根据当前BuildTarget获取DLL所在的文件夹名
        /// </summary>
        public static string GetDllBuildDirByBuildTarget()
        {
            switch (BuildTarget)
            {
                case BuildTarget.Android:
                    return "Android";
                case BuildTarget.iOS:
                    return "IOS";
                case BuildTarget.WebGL:
                    return "WebPlayer";
                case BuildTarget.StandaloneWindows:
                    return "STANDALONE_WIN";
            }
            return "Android";
        }
        /// <summary>
        /// 根据当前BuildTarget获取生成平台的文件夹名，如资源打到Android 目录下 （SubResource/Android/ResAll）
        /// </summary>
        /// <returns></returns>
        public static string GetSubResPlatformDir()
        {
            switch (BuildTarget)
            {
                case BuildTarget.Android:
                    return "Android";
                case BuildTarget.iOS:
                    return "IOS";
                case BuildTarget.WebGL:
                    return "WebPlayer";
                case BuildTarget.StandaloneWindows:
                    return "Windows";
            }
            return "Android";
        }
        /// <summary>
        /// 获取资源主目录（EXPORT_RESOURCE_PATH）对应的平台真正输出目录
        /// </summary>
        public static string GetSubResourceResAllPath()
        {
            string ret = string.Format("../SubResource/{0}/ResAll", GetSubResPlatformDir());
            if (!Directory.Exists(ret))
                Directory.CreateDirectory(ret);
            return ret;
        }

        /// <summary>
        /// 从PlayerPrefs读取目标平台
        /// </summary>
        public static void InitBuildTarget()
        {
            Debug.LogError("InitBuildTarget::Platform:::" + Application.platform);
            int savedTarget = PlayerPrefs.GetInt("BuildTarget", 0);
            if (savedTarget > 0)
            {
                BuildTarget = (BuildTarget)savedTarget;
            }
            else
            {
                Debug.LogError("InitBuildTarget::BuildTarget.NoTarget!!!");
                BuildTarget = BuildTarget.NoTarget;
            }
        }
    }

}
