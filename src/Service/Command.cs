/*
 * Maps numeric client command IDs to handlers, each of which takes the message text and returns a
 * reply string. The table holds four entries. It is filled lazily on the first DoCommand, under a
 * lock on the table itself.
 */
using System;
using System.Util;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEngine;

namespace Telnefen.Package.Service
{
    public class Command
    {
        /// <summary>
        /// Keys are IClientToServer values cast to int. The dictionary also serves as the lock
        /// object for Init.
        /// </summary>
        private static Dictionary<int, MyActionFunc<string>> _funcDic = new Dictionary<int, MyActionFunc<string>>();

        private static bool _isInit;

        private static void Init()
        {
            lock (_funcDic)
            {
                // The flag is checked and set inside the lock, so concurrent first calls from
                // several receive threads fill the table only once. A repeated Add of the same key
                // would throw.
                if (_isInit) return;
                _isInit = true;
                _funcDic.Add((int)IClientToServer.StartPackage, StartPackage);
                _funcDic.Add((int)IClientToServer.GetProgress, GetPkgProgress);
                _funcDic.Add((int)IClientToServer.GetResult, GetPkgResult);
                _funcDic.Add((int)IClientToServer.Terminal, Terminal);
            }
        }

        public static string DoCommand(int commandID, string msg)
        {
            Init();
            // The indexer throws KeyNotFoundException for any ID without a registered handler.
            MyActionFunc<string> func = _funcDic[commandID];
            return func(msg);
        }

        private static string StartPackage(string msg)
        {
            // Only queues the request through PackageCommand and replies at once.
            PackageCommand.AddCommand(IClientToServer.StartPackage, msg);
            return "开始打包";
        }
        private static string GetPkgProgress(string msg)
        {
            return "当前进度" + PackageManager.GetCurProgress();
        }

        private static string GetPkgResult(string msg)
        {
            // Lists apk files in a fixed relative folder and sorts them oldest to newest by
            // creation time. It then walks from the end and takes at most five. For example, seven
            // files yield indexes 6, 5, 4, 3 and 2, newest first. Each entry becomes a download
            // URL built from Service.LocalIP and the file name.
            List<string> files = Utils.GetFiles(@"../../Tomcat/webapps/download/autopkg", "*.apk", SearchOption.TopDirectoryOnly);
            files.Sort((string x, string y) =>
            {
                FileInfo f1 = new FileInfo(x);
                FileInfo f2 = new FileInfo(y);
                return f1.CreationTime.CompareTo(f2.CreationTime);
            });
            StringBuilder sb = new StringBuilder();
            for (int i = 5, j = files.Count - 1; j >= 0 && i > 0; j--, i--)
            {
                string apkName = Path.GetFileName(files[j]);
                string apkPath = string.Format("http://{0}:8080/download/autopkg/{1}", Service.LocalIP, apkName);
                sb.AppendLine(apkPath);
            }

            return PackageState.Message.ToString() + ":最近5次结果: \n" + sb.ToString();
        }

        /// <summary>
        /// Resets PackageManager and sets its state to None, then clears the flow manager and calls
        /// MoveNext on it.
        /// </summary>
        private static string Terminal(string msg)
        {
            Debug.LogError("执行中断操作");
            PackageManager.Reset();
            PackageManager.PackageState = PackageState.None;
            SingleTon<PackageFlowManager>.Instance.Clear();
            SingleTon<PackageFlowManager>.Instance.MoveNext();
            PackageLocker.CloseLockFile(true);   //终止操作时关闭打包锁
            return "执行中断操作";
        }


    }
}
