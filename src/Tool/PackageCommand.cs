/*
 * Queues commands that arrive from clients and runs one of them on each editor update. A
 * start-package command saves its argument as the package parameters, deletes the old log and
 * starts packaging. If packaging throws, the error goes back to the client and the lock file is
 * force-closed.
 */
using System.Collections.Generic;

using System.IO;
using Telnefen.Package.Service;

using UnityEditor;
using UnityEngine;
using UnityEngine.SceneManagement;


namespace Telnefen.Package.Tool
{
    public class PackageCommand
    {

        private static string LogPath = "../SubResource/Log.txt";

        private static Queue<IClientToServer> _commandList = new Queue<IClientToServer>();
        private static Dictionary<IClientToServer, string> _argDic = new Dictionary<IClientToServer, string>();


        public static void AddCommand(IClientToServer command, string msg)
        {
			// A command that is still waiting in the queue gets a busy reply instead, so the same
			// request is never queued twice.
			if(_commandList.Contains(command))
			{
				Service.Service.Send("正在打包，请稍后");
				return;
			}

			{
				_commandList.Enqueue(command);

				// Arguments are keyed by command, and the keys stay after the command is dequeued,
				// so the newest argument overwrites the previous one.
				if (_argDic.ContainsKey(command))
				{
					_argDic[command] = msg;
				}
				else
					_argDic.Add(command, msg);
			}
        }

        public static void Update()
        {
            if (_commandList.Count == 0)
                return;

            var item = _commandList.Dequeue();
            switch (item)
            {
                case IClientToServer.StartPackage:
                    
                    PackageParam.SavePackageParam(_argDic[item]);
                    try
                    {
                        if(File.Exists(LogPath))
                            File.Delete(LogPath);
                        PackageOption.Package();
                    }
                    catch (System.Exception e)
                    {
                        Debug.LogException(e);
                        Service.Service.Send(PackageState.Message + ":打包失败： "+e.Message);
                        PackageLocker.CloseLockFile(true);
                    }
                    break;
                // Progress and result requests are dequeued and nothing else is done with them
                // here.
                case IClientToServer.ReqProgress:
                    break;
                case IClientToServer.ReqResult:
                    break;
            }
        }

    }
}
