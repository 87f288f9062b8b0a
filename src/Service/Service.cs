/*
 * Runs a TCP server for the packaging tool. Start binds a listening socket, moving to the next
 * port when binding fails, and starts a thread that accepts clients. Each client gets a receive
 * thread that reads a command ID plus UTF-8 text, runs it through Command.DoCommand and sends the
 * reply. Every outgoing message goes to all connected clients under a lock on _clientList.
 * SendFile streams a file after a header, and while it runs the receive threads discard incoming
 * data. ShutDown clears _start before closing sockets, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;
using System.IO;
using Telnefen.Package.Tool;
using Telnefen.Package.Service;
using Telnefen.Package.UI;

namespace Telnefen.Package.Service
{
    public class Service
    {
        /// <summary>
        /// Set after Listen from the socket's bound local endpoint, and used by Command to build
        /// download URLs.
        /// </summary>
        public static string LocalIP = "";

        /// <summary>
        /// Incremented on each failed bind, so after Start it holds the port actually tried last.
        /// </summary>
        private static int myProt = 8885;   //端口  
        private static Socket serverSocket;
        private static bool _start = false;
        private static List<Socket> _clientList = new List<Socket>();

        private static bool _isSendFile = false;

        /// <summary>
        /// Tries up to ten ports starting at port. For example, if 8885 and 8886 are busy, it binds
        /// 8887 and returns 8887. If all ten fail, the last exception is logged, Listen still runs
        /// in the following try, and the return value is port+10.
        /// </summary>
        public static int Start(string ipStr = "127.0.0.1", string port = "8885")
        {
            myProt = int.Parse(port);
            _start = true;
            IPAddress ip = IPAddress.Parse(ipStr);
            serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            Exception ex = null;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    serverSocket.Bind(new IPEndPoint(ip, myProt));
                    break;
                }
                catch (Exception e)
                {
                    ex = e;
                    Debug.LogWarning(e.Message);
                    myProt++;
                }
                if (i == 9)
                {
                    Debug.LogException(ex);
                }
            }
            try
            {
                serverSocket.Listen(10);    //设定最多10个排队连接请求
                Thread th = new Thread(ListenClientConnect);
                th.Start();
                IPEndPoint local = (IPEndPoint)serverSocket.LocalEndPoint;
                LocalIP = local.Address.ToString();
                Debug.LogError(string.Format("开启服务器端Socket, IP={0} Port={1}", LocalIP, port));
            }
            catch (Exception ex2)
            {
                Debug.LogException(ex2);
            }
            return myProt;
        }

        public static void ShutDown()
        {
            // Cleared before closing the socket, so the Accept failure this causes matches the
            // exception filter in ListenClientConnect and ends that thread quietly.
            _start = false;
            if (serverSocket != null)
            {
                serverSocket.Close();
                Debug.LogError("关闭服务器端Socket");
            }
            lock (_clientList)
            {
                foreach (var item in _clientList)
                {
                    try
                    {
                        item.Close();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        public static void Send(string msg)
        {
            Send(IServerToClient.ResProgress, msg);
        }
        /// <summary>
        /// Frame layout is a 4-byte ID, a 4-byte payload length, then the UTF-8 payload, with
        /// integers in machine byte order. A 20-character timestamp is appended first. For example,
        /// "abc" becomes a 23-byte payload, so the frame is 31 bytes.
        /// </summary>
        public static void Send(IServerToClient id, string msg)
        {
            msg += System.DateTime.Now.ToString(" yyyy-MM-dd HH:mm:ss");
            byte[] data = Encoding.UTF8.GetBytes(msg);
            byte[] headData = BitConverter.GetBytes((int)id);
            byte[] lengthData = BitConverter.GetBytes(data.Length);
            byte[] groupData = new byte[headData.Length + lengthData.Length + data.Length];
            Array.Copy(headData, 0, groupData, 0, 4);
            Array.Copy(lengthData, 0, groupData, 4, 4);
            Array.Copy(data, 0, groupData, 4 + 4, data.Length);
            Send(groupData);
        }

        /// <summary>
        /// Returns silently if the file does not exist. The header is the ID and a length covering
        /// file size plus 64 name bytes plus 32 MD5 bytes. Each header part and data chunk is a
        /// separate broadcast Send.
        /// </summary>
        public static void SendFile(string filePath)
        {
            Debug.LogError("Send file: " + filePath);
            FileInfo fi = new FileInfo(filePath);
            if (!fi.Exists) return;
            _isSendFile = true;
            string md5 = MD5.MD5File(filePath);
            string fileName = fi.Name;
            byte[] fileNameData = FileNameToBytes(fileName, 64);
            byte[] md5Data = FileNameToBytes(md5, 32);
            byte[] headData = BitConverter.GetBytes((int)IServerToClient.ResFile);
            byte[] lengthData = BitConverter.GetBytes((int)fi.Length + fileNameData.Length + md5Data.Length);
            Send(headData);
            Send(lengthData);
            Send(fileNameData);
            Send(md5Data);
            byte[] data = new byte[1024];
            int len = 0;
            using (FileStream sm = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read))
            {
                while ((len = sm.Read(data, 0, 1024)) > 0)
                {
                    // Full 1024-byte reads are sent as they are. A shorter final read is copied
                    // into an exact-size array so stale bytes from the previous read are not sent.
                    if (len == 1024)
                        Send(data);
                    else
                    {
                        byte[] sendData = new byte[len];
                        Array.Copy(data, 0, sendData, 0, len);
                        Send(sendData);
                    }
                }
            }
            _isSendFile = false;
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt does not skip entries. A socket that fails to send
        /// is closed and logged, but stays in the list until a later pass finds it not connected.
        /// </summary>
        private static void Send(byte[] data)
        {
            lock (_clientList)
            {
                for (int i = _clientList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        if (_clientList[i].Connected)
                        {
                            _clientList[i].Send(data);
                        }
                        else
                        {
                            _clientList.RemoveAt(i);
                        }
                    }
                    catch (Exception e)
                    {
                        _clientList[i].Close();
                        Debug.LogException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns exactly len bytes: the Encoding.Default bytes of the text, zero-padded or
        /// truncated. For example, a 70-byte name keeps only its first 64 bytes.
        /// </summary>
        private static byte[] FileNameToBytes(string fileName, int len = 32)
        {
            byte[] fbytes = new byte[len];
            byte[] nbytes = Encoding.Default.GetBytes(fileName);
            for (int i = 0; i < nbytes.Length && i < len; i++)
            {
                fbytes[i] = nbytes[i];
            }
            return fbytes;
        }

        private static void ListenClientConnect()
        {
            while (_start)
            {
                Debug.LogError("等待Client连接");
                Socket clientSocket;
                try
                {
                    // Blocks until a client connects. A failure while _start is still true does
                    // not match the filter and leaves the method.
                    clientSocket = serverSocket.Accept();
                }
                catch (Exception) when (!_start)
                {
                    return;     //服务器已关闭
                }
                lock (_clientList)
                    _clientList.Add(clientSocket);
                // The greeting goes through the broadcast Send, so every connected client receives
                // it, not only the new one.
                Send(PackageState.Message.ToString() + ":连接成功-->" + PackageWindow.ServiceName);
                Thread receiveThread = new Thread(ReceiveMessage);
                receiveThread.Start(clientSocket);
                Debug.LogError("Client连接成功： " + clientSocket.RemoteEndPoint.ToString());
            }
        }

        private static void ReceiveMessage(object clientSocket)
        {
            Socket myClientSocket = (Socket)clientSocket;
            byte[] result = new byte[1024];
            while (true)
            {
                try
                {
                    // Each Receive call is treated as one whole command, and 0 bytes means the
                    // peer closed. For example, bytes 01 00 00 00 followed by "abc" read as ID 1
                    // on a little-endian machine with text "abc".
                    int receiveNumber = myClientSocket.Receive(result);
                    if (receiveNumber == 0)
                    {
                        myClientSocket.Close();
                        return;
                    }
                    // While a file is being sent, received data is read and dropped without a
                    // reply.
                    if (_isSendFile)
                    {
                        continue;
                    }
                    //命令ID
                    int commandID = BitConverter.ToInt32(result, 0);
                    string str = "";
                    if (receiveNumber > 4)
                    {
                        byte[] mbyte = new byte[receiveNumber - 4];
                        System.Buffer.BlockCopy(result, 4, mbyte, 0, mbyte.Length);
                        str = Encoding.UTF8.GetString(mbyte);
                    }
                    string message = "";
                    // IDs not defined in IClientToServer get an error reply instead of reaching
                    // DoCommand.
                    if (Enum.IsDefined(typeof(IClientToServer), commandID))
                    {
                        message = Command.DoCommand(commandID, str);
                    }
                    else message = "Command error : " + commandID;
                    // The reply is broadcast to all clients, not only the sender.
                    Send(message);
                }
                catch (Exception e)
                {
                    // Any receive or dispatch error ends this client: the socket is shut down and
                    // closed, and the thread returns.
                    Console.WriteLine(e.Message);
                    //服务器要关闭，这个线程也要终止
                    myClientSocket.Shutdown(SocketShutdown.Both);
                    myClientSocket.Close();
                    return;
                }
            }
        }

        private static byte[] strToByte(string msg)
        {
            return Encoding.UTF8.GetBytes(msg);
        }

    }//end class Server
}//end namespace
