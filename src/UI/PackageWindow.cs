/*
 * Editor window that hosts the packaging service. It picks a local IPv4 address, starts the
 * service on the saved or default port and, while enabled, drives PackageCommand and PackageOption
 * from the editor update loop. Its controls let the user restart or shut down the service, send a
 * text message or a file, and view SvnMsg. Disabling the window unhooks the loop, shuts the
 * service down, closes the lock file without force and saves the version name and port for the
 * next session.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Security.Cryptography;
using Telnefen.Package.Service;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using Object = UnityEngine.Object;

using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Telnefen.Package.UI
{
    public class PackageWindow : EditorWindow
    {
        private string _configAddressFile = "../SubResource/ServiceAddress.txt";
        private string _port = "8885";
        private string _ip = "127.0.0.1";
        private string _msg = "";
        private string _filePath = "";
        private Vector2 _scrollPos = new Vector2(0, 0);
        /// <summary>
        /// Saved together with the port in ServiceAddress.txt as name|port.
        /// </summary>
        public static string ServiceName = @"版本";
        public static System.Text.StringBuilder SvnMsg = new System.Text.StringBuilder();

        public static string LogPath = "../SubResource/Log.txt";

        [MenuItem("Tools/打包工具")]
        public static void Open()
        {
            var pack = GetWindow<PackageWindow>("Package");
            pack.maxSize = new Vector2(400, 600);
            pack.Show();
        }

        /// <summary>
        /// Prefers private-range addresses that start with 192.168 or 10.0. On macOS it scans
        /// Ethernet interfaces and keeps the last match; elsewhere it takes the first match from
        /// the DNS host entry.
        /// </summary>
        void Awake()
        {
            try
            {
                _ip = "";
                if (Application.platform == RuntimePlatform.OSXEditor)
                {
                    // mac 平台
                    NetworkInterface[] fNetworkInterface;
                    // 获得网卡信息
                    fNetworkInterface = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface temp in fNetworkInterface)
                    {
                        // 是以太网卡
                        if (temp.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            IPInterfaceProperties ip = temp.GetIPProperties();
                            UnicastIPAddressInformationCollection ipCollection = ip.UnicastAddresses;
                            foreach (UnicastIPAddressInformation ipadd in ipCollection)
                            {
                                if (ipadd.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    if (ipadd.Address.ToString().StartsWith("192.168") || ipadd.Address.ToString().StartsWith("10.0"))
                                    {
                                        _ip = ipadd.Address.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    IPHostEntry IpEntry = Dns.GetHostEntry(Dns.GetHostName());
                    for (int i = 0; i < IpEntry.AddressList.Length; i++)
                    {
                        Debug.Log("IP list: " + IpEntry.AddressList[i]);
                        string ip = IpEntry.AddressList[i].ToString();
                        if (ip.StartsWith("192.168") || ip.StartsWith("10.0"))
                        {
                            _ip = ip;
                            break;
                        }
                    }
                }

                // An empty address is only reported; OnEnable may still replace it with the
                // default host address.
                if (string.IsNullOrEmpty(_ip))
                    Debug.LogError("Get ip address fail, please check!");

            }
            catch (Exception e)
            {

                Debug.LogException(e);
            }

        }

        /// <summary>
        /// Draws the controls on each GUI pass; the version name, IP and port fields write straight
        /// back to their fields.
        /// </summary>
        void OnGUI()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("版本:", GUILayout.MaxWidth(50));
            ServiceName = EditorGUILayout.TextField(ServiceName, GUILayout.MaxWidth(100));
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.Label("IP: ");
            _ip = EditorGUILayout.TextField(_ip);
            _port = EditorGUILayout.TextField(_port);
            GUILayout.EndHorizontal();

            if (GUILayout.Button("开启服务器"))
            {
                // The result of Start replaces the port text. Removing MyUpdate before adding it
                // keeps exactly one subscription however often the button is pressed.
                _port = Service.Service.Start(_ip, _port).ToString()??"";
                EditorApplication.update -= MyUpdate;
                EditorApplication.update += MyUpdate;
            }

            if (GUILayout.Button("关闭服务器"))
            {
                // Stops the service but leaves MyUpdate subscribed, so queued commands are still
                // processed.
                Service.Service.ShutDown();
            }


            GUILayout.BeginHorizontal();
            _msg = EditorGUILayout.TextField(_msg);
            if (GUILayout.Button("发送"))
            {
                Service.Service.Send(_msg);
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            _filePath = EditorGUILayout.TextField(_filePath);
            if (GUILayout.Button("发送文件"))
            {
                Service.Service.SendFile(_filePath);
            }

            if (GUILayout.Button("添加选中的文件"))
            {
                // Uses the project-relative path of the first selected asset only.
                if (Selection.objects.Length > 0)
                    _filePath = AssetDatabase.GetAssetPath(Selection.objects[0]);
            }

            GUILayout.EndHorizontal();

            _scrollPos = GUILayout.BeginScrollView(_scrollPos);
            // Edits in this area are discarded because its return value is not stored.
            EditorGUILayout.TextArea(SvnMsg.ToString());
            GUILayout.EndScrollView();
        }

        void OnEnable()
        {
            PackageManager.InitBuildTarget();

            // With no valid config file, the default host IP below replaces the one chosen in
            // Awake, when it finds one.
            if (!ReadSavedConfig())
            {
                Debug.LogError("设置默认参数");
                GetDefaultHostIP();
                
            }
            // The service starts on every enable, after the address and port are settled;
            // CheckAutoPackage then runs once per enable.
            _port = Service.Service.Start(_ip, _port).ToString()??"";
            PackageOption.CheckAutoPackage();

            // Removing first keeps a single subscription if OnEnable runs again.
            EditorApplication.update -= MyUpdate;
            EditorApplication.update += MyUpdate;
        }
        void OnDisable()
        {
            EditorApplication.update -= MyUpdate;
            Service.Service.ShutDown();
            // Without force the lock file and its recorded steps stay, so a run can resume next
            // session; OnApplicationQuit force-closes instead.
            PackageLocker.CloseLockFile();
            // Only the name and port are saved; the IP is chosen again each time the window is
            // created.
            File.WriteAllText(_configAddressFile, ServiceName + "|" + _port);
        }
        void OnApplicationQuit()
        {
            PackageLocker.CloseLockFile(true);
        }
        private static Queue<IClientToServer> _commandList = new Queue<IClientToServer>();
        private static Dictionary<IClientToServer, string> _argDic = new Dictionary<IClientToServer, string>();

        /// <summary>
        /// On every editor update, handles at most one queued client command and then lets
        /// PackageOption advance.
        /// </summary>
        private void MyUpdate()
        {
            PackageCommand.Update();
            PackageOption.Update();
        }

        /// <summary>
        /// Accepts only exactly two '|' fields; for example, Ver|8885 sets ServiceName and the
        /// port. Any other shape reports failure, so the defaults are used.
        /// </summary>
        private bool ReadSavedConfig()
        {

            if (File.Exists(_configAddressFile))
            {
                string bindingAddress = File.ReadAllText(_configAddressFile);
                string[] strs = bindingAddress.Split('|');
                if (strs.Length != 2)
                    return false;

                ServiceName = strs[0];
                _port = strs[1];

                Debug.Log("读取打包服务配置文件： "+ bindingAddress);

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Takes the first IPv4 host address not ending in ".1", else keeps the one Awake chose. The
        /// return value is true when neither gives one, so a true result means failure.
        /// </summary>
        private bool GetDefaultHostIP()
        {
            try
            {
                IPHostEntry ipHost = Dns.GetHostEntry(Dns.GetHostName());


                // Null rather than empty, so a skipped address never lingers when every candidate
                // ends in ".1"; the one Awake chose is put back after the loop.
                string awakeIp = _ip;
                _ip = null;

                for (int i = 0; i < ipHost.AddressList.Length; i++)
                {
                    IPAddress ip = ipHost.AddressList[i];
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        _ip = ip.ToString();

                        //过滤掉默认的
                        if (_ip.EndsWith(".1"))
                        {
                            _ip = null;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                if (_ip == null)
                    _ip = awakeIp;

            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return string.IsNullOrEmpty(_ip);
        }


    }
}
