/*
 * Drives the packaging service over real TCP on loopback. The server is started through
 * PackageWindow's OnGUI with scripted IMGUI input, and the build pipeline advances only when the
 * test ticks EditorApplication.update. Client frames are a 4-byte command id followed by a UTF-8
 * argument. Server frames are an 8-byte header (type, body length) and a body, read by Read and
 * Text. Tests cover the idle commands, two clients at once, interruption, closing the window, file
 * sending, and a full StartPackage run with the test playing the launcher. They also cover resume
 * from the lock file, the menu and command-line routes, and extra functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Telnefen.Package;
using Telnefen.Package.Service;
using Telnefen.Package.Tool;
using Telnefen.Package.UI;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace PackageTool.Tests
{
    /// <summary>The packaging service: client commands, the StartPackage pipeline, resume, the command line.</summary>
    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// Fields the tests trace: 1.2 and 35 turn up in the app names (V1.2_35,
        /// 1.2_CH_35_Release.apk), and CH is the language. Setting the field just before CH to True
        /// makes the build use existing resources.
        /// </summary>
        private const string Param = "AutoPackageParam|1.2|7|35|True|False|False|False|CH|1|1.0";
        private readonly Workspace _ws = new Workspace();
        private TcpClient _client;
        private PackageWindow _window;
        private int _port;

        static ServiceTests()
        {
            // As in the Unity Editor (and the editor host), an exception left on a server thread is logged, not fatal.
            try
            {
                // The handler can be set once per process; the InvalidOperationException thrown
                // when one is already set is ignored.
                ExceptionHandling.SetUnhandledExceptionHandler(e => true);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public ServiceTests()
        {
            // The least project the pipeline's steps read: language sheets, config/default sources, one texture.
            Xlsx.WriteConverter("../../Gamedata/Locate/LanguageConverter.xlsx");
            Xlsx.WriteConverter("../../Gamedata/Locate/UpdateConverter.xlsx");
            // The pipeline steps read these paths; their content doesn't matter.
            foreach (var file in new[] { "Assets/GameAssets/RawResources/shader/a.shader", "Assets/GameAssets/Resources/MapInfo/Minimap/MiniMapInWorldMapInfo.xml",
                "Assets/GameAssets/Resources/Video/CH/intro.mp4", "Assets/GameAssets/Resources/Default/System/UIRoot.prefab",
                "../Launcher/Assets/GameAssets/Resources/Default/System/UIRoot.prefab", "Assets/GameAssets/Resources/Texture/UI/CH/Android/tex.txt" })
                _ws.Write(file, "x");
            // Empty folders the pipeline expects: the config output and the launcher's APK drop
            // folder.
            Directory.CreateDirectory("Assets/GameAssets/Resources/Config");
            Directory.CreateDirectory("../SubResource/APK");
        }

        public void Dispose()
        {
            // The client is closed before the server. The update loop, FlsAction, PackageManager,
            // the flow manager and the lock are reset because they are static and shared by every
            // test.
            _client?.Dispose();
            Service.ShutDown();
            EditorApplication.update = null;
            Register.FlsAction = null;
            PackageManager.Reset();
            PackageManager.PackageState = PackageState.None;
            SingleTon<PackageFlowManager>.Instance.Clear();
            SingleTon<PackageFlowManager>.Instance.MoveNext();
            PackageLocker.CloseLockFile();
            _ws.Dispose();
        }

        [Fact]
        public void ClientCommandsAreAnswered()
        {
            // Six apps are written 15 ms apart so their file times differ.
            for (int i = 1; i <= 6; i++)
            {
                _ws.Write("../../Tomcat/webapps/download/autopkg/app" + i + ".apk", "apk");
                Thread.Sleep(15);
            }
            var stream = Connect();

            Send(stream, IClientToServer.GetProgress);
            Assert.StartsWith("当前进度当前空闲，可以开始打包 ", Text(stream));

            Send(stream, IClientToServer.GetResult);
            var lines = Text(stream).Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("http")).ToArray();
            // Range(2, 5) is 2 to 6, reversed: the answer lists only the five newest apps, newest
            // first, and leaves out app1.
            Assert.Equal(Enumerable.Range(2, 5).Reverse().Select(i => "http://127.0.0.1:8080/download/autopkg/app" + i + ".apk"), lines);

            // An id with no handler is echoed back in the error text.
            Send(stream, (IClientToServer)9);
            Assert.StartsWith("Command error : 9", Text(stream));
        }

        [Fact]
        public void TwoClientsCommandsStayApart()
        {
            var stream = Connect();
            using (var other = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 10000 })
            {
                var streams = new[] { stream, other.GetStream() };
                // Drains one pending frame from each stream so the rounds read only command
                // answers.
                Text(streams[0]);
                Text(streams[1]);
                var answers = new List<string>();
                for (int round = 0; round < 150; round++)
                {
                    // In each round, each client sends a different unknown id.
                    Send(streams[0], (IClientToServer)100);
                    Send(streams[1], (IClientToServer)101);
                    foreach (var s in streams)
                        answers.Add(string.Join(",", new[] { Text(s), Text(s) }.Select(t => t.Substring(0, 19)).OrderBy(t => t)));
                }
                // Over 150 rounds, all 300 frames per stream must arrive whole and in this form.
                Assert.All(answers, a => Assert.Equal("Command error : 100,Command error : 101", a));
            }
        }

        [Fact]
        public void TerminalEndsARunningBuild()
        {
            // Three sound files keep the build in its Sound step long enough to interrupt it
            // there.
            for (int i = 0; i < 3; i++)
                _ws.Write("Assets/GameAssets/Resources/Sound/s" + i + ".wav", "sound " + i);
            var stream = Connect();
            Send(stream, IClientToServer.StartPackage, Param);
            Text(stream);
            // The progress text names the running step's type.
            TickUntil(() => PackageManager.GetCurProgress().StartsWith("Telnefen.Package.Sound"));
            Send(stream, IClientToServer.Terminal);
            // Progress frames that arrive before the interruption reply are skipped.
            while (!Text(stream).StartsWith("执行中断操作"))
            {
            }
            // Extra ticks let the interrupted build wind down.
            Tick(20);

            Assert.Equal(PackageState.None, PackageManager.PackageState);
            // Interruption removes the launcher notice, the lock and the saved parameters.
            Assert.False(File.Exists(PackageLocker.NoticeLauncher));
            Assert.False(File.Exists(PackageLocker.LockFilePath));
            Assert.False(File.Exists(PackageLocker.ParamPath));
            // A fresh client is greeted and then told the service is idle again.
            using (var client = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 10000 })
            {
                var next = client.GetStream();
                Text(next);
                Send(next, IClientToServer.GetProgress);
                Assert.StartsWith("当前进度当前空闲，可以开始打包 ", Text(next));
            }
        }

        [Fact]
        public void ClosedWindowLeavesTheUpdateLoop()
        {
            Connect();
            // Closing the window removes the service's update handler.
            _window.Close();
            Assert.Null(EditorApplication.update);
            _client.Dispose();
            Connect();
            // Reconnecting through a new window registers exactly one handler.
            Assert.Single(EditorApplication.update.GetInvocationList());
        }

        [Fact]
        public void SendFileCutsALongNameToItsField()
        {
            var stream = Connect();
            // A 74-character name, longer than the 64-byte name field.
            var name = new string('n', 70) + ".apk";
            Service.SendFile(_ws.Write("../SubResource/APK/" + name, "data"));
            var frame = Read(stream);
            // The name is cut to its first 64 bytes; bytes 64 to 95 are the MD5 field, and the
            // data starts at 96.
            Assert.Equal(name.Substring(0, 64), Encoding.UTF8.GetString(frame.Value, 0, 64));
            Assert.Equal("data", Encoding.UTF8.GetString(frame.Value, 96, frame.Value.Length - 96));
        }

        [Fact]
        public void StartPackageBuildsTheResourcesThenSendsTheApp()
        {
            var fls = new List<string>();
            // Records each FlsAction call as name plus languages.
            Register.FlsAction = (name, lans) => fls.Add(name + " " + lans);
            var stream = Connect();
            Send(stream, IClientToServer.StartPackage, Param);
            Assert.StartsWith("开始打包", Text(stream));
            // A second request during a build is answered as busy, and the test then expects one
            // more start frame.
            Send(stream, IClientToServer.StartPackage, Param);
            Assert.StartsWith("正在打包，请稍后", Text(stream));
            Assert.StartsWith("开始打包", Text(stream));

            // The pipeline stops in WaitingApk after writing the Param verbatim to the launcher's
            // notice file.
            TickUntil(() => PackageManager.PackageState == PackageState.WaitingApk);
            Assert.Equal(Param, File.ReadAllText(PackageLocker.NoticeLauncher));
            Assert.Equal(new[] { "V1.2_35 CH" }, fls);
            // The lock file lists the finished steps by type name.
            Assert.Contains("Telnefen.Package.Scene", File.ReadAllLines(PackageLocker.LockFilePath));
            // Until the launcher's work appears, the state stays in WaitingApk.
            Tick(3);
            Assert.Equal(PackageState.WaitingApk, PackageManager.PackageState);

            // The launcher: the app files in ../SubResource/APK/, then the lock file deleted.
            var files = new[] { "1.2_CH_35_Release.apk", "1.2_CH_35.obb", "V1.2_35_CH_1", "V1.2_35_CH_1.map" };
            foreach (var file in files)
                _ws.Write("../SubResource/APK/" + file, "data of " + file);
            // One tick after the lock file disappears, the service picks up the app files.
            File.Delete(PackageLocker.LockFilePath);
            Tick();

            var texts = new List<string>();
            string text;
            // Progress frames come before the end message and are collected.
            while (!(text = Text(stream)).StartsWith("Message:打包结束"))
                texts.Add(text);
            Assert.Contains(texts, t => t.StartsWith("当前进度"));
            // The download link is built from the first file's name.
            Assert.StartsWith("Message:打包结束, 请下载： http://127.0.0.1:8080/download/autopkg/1.2_CH_35_Release.apk", text);
            Assert.StartsWith("Message:正在接受文件，请稍后", Text(stream));
            // Files arrive in the order listed, each as a ResFile frame: the name NUL-padded to 64
            // bytes, the file's 32-character MD5 hex, then the data from byte 96.
            foreach (var file in files)
            {
                var frame = Read(stream);
                Assert.Equal((int)IServerToClient.ResFile, frame.Key);
                Assert.Equal(file, Encoding.ASCII.GetString(frame.Value, 0, 64).TrimEnd('\0'));
                Assert.Equal(MD5.MD5File("../SubResource/APK/" + file), Encoding.ASCII.GetString(frame.Value, 64, 32));
                Assert.Equal("data of " + file, Encoding.UTF8.GetString(frame.Value, 96, frame.Value.Length - 96));
            }
            Assert.Equal(PackageState.None, PackageManager.PackageState);
            // The saved parameters are gone once the files are sent.
            Assert.False(File.Exists(PackageLocker.ParamPath));
        }

        [Fact]
        public void UseExistingResourcesGoesStraightToResFinish()
        {
            var stream = Connect();
            // Switches the field before the language to True.
            Send(stream, IClientToServer.StartPackage, Param.Replace("False|CH", "True|CH"));
            Assert.StartsWith("开始打包", Text(stream));
            Tick();
            Assert.StartsWith("Message:使用现有资源", Text(stream));
            // ResFinish is handled in the same tick: the launcher is noticed with nothing packed.
            Assert.Equal(PackageState.WaitingApk, PackageManager.PackageState);
            Assert.True(File.Exists(PackageLocker.NoticeLauncher));
            // Nothing was copied into ResAll.
            Assert.False(Directory.Exists("../SubResource/Android/ResAll/GameAssets"));
        }

        [Fact]
        public void ResumeSkipsRecordedSteps()
        {
            Connect();
            // Recreates what an interrupted build leaves: the saved parameters and a lock listing
            // three finished steps.
            _ws.Write(PackageLocker.ParamPath, Param);
            _ws.Write(PackageLocker.LockFilePath, "Telnefen.Package.DefaultAndConfigFiles\nNewGameUI\nTelnefen.Package.Texture\n");
            // Picks up the saved parameters and resumes the build.
            PackageOption.CheckAutoPackage();
            TickUntil(() => PackageManager.PackageState == PackageState.WaitingApk);
            Assert.True(File.Exists(PackageLocker.NoticeLauncher));
            // Apart from CheckAutoPackage lines, no step name appears twice, so recorded steps
            // were not recorded again.
            var steps = File.ReadAllLines(PackageLocker.LockFilePath).Where(l => !l.StartsWith("CheckAutoPackage")).ToList();
            Assert.Equal(steps.Distinct(), steps);
            Assert.Contains("Telnefen.Package.Scene", steps);
            // Neither the map xml nor any tex.* file reached ResAll, consistent with the recorded
            // steps being skipped.
            Assert.False(File.Exists("../SubResource/Android/ResAll/GameAssets/Resources/MapInfo/Minimap/MiniMapInWorldMapInfo.xml"));
            Assert.Empty(Directory.GetFiles("../SubResource/Android/ResAll", "tex.*", SearchOption.AllDirectories));
        }

        [Fact]
        public void ResourceMenuRunsThroughTheWindowsResumeToTheLauncherNotice()
        {
            // The suffix of the menu path sets the languages.
            Workspace.Menu("PackageTool/打包所有资源(不生成动态库)/CH_TH");
            TickUntil(() => PackageManager.PackageState == PackageState.WaitingApk);
            // A menu build's notice starts with 内网包 and 1.0.0 instead of a client's Param.
            Assert.StartsWith("内网包|1.0.0|", File.ReadAllText(PackageLocker.NoticeLauncher));
            Assert.Equal(new[] { "CH", "TH" }, PackageParam.LanguageArray);
        }

        [Fact]
        public void CommandLineBuildRunsInTheEditorHostToWaitingApk()
        {
            // The editor host runs the command-line entry point in a separate process on this
            // test's project.
            var commandLine = new[] { Path.Combine(AppContext.BaseDirectory, "EditorHost.dll"), "-projectPath", _ws.Project,
                "-executeMethod", "Telnefen.Package.Tool.PackageOption.PackageResourceCallByCommandLine" };
            // Without -Param and with -quit, the test expects exit code 255 and no parameter or
            // lock file left behind.
            using (var host = Process.Start("dotnet", commandLine.Append("-quit")))
            {
                Assert.True(host.WaitForExit(60000));
                Assert.Equal(255, host.ExitCode);
            }
            Assert.False(File.Exists(PackageLocker.ParamPath));
            Assert.False(File.Exists(PackageLocker.LockFilePath));

            // All three streams are redirected, and both outputs are read asynchronously so a full
            // pipe can't block the host.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in commandLine.Concat(new[] { "-Param", Param }))
                start.ArgumentList.Add(arg);
            using (var host = Process.Start(start))
            {
                var output = host.StandardOutput.ReadToEndAsync();
                host.StandardError.ReadToEndAsync();
                // The host reads commands from standard input: 100 update ticks, then quit.
                host.StandardInput.Write("tick 100\nquit\n");
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(60000));
                Assert.Contains("等待Launcher打包APK", output.Result);
            }
            // The run writes the Param to the notice and keeps its lock while it waits for the
            // launcher.
            Assert.Equal(Param, File.ReadAllText(PackageLocker.NoticeLauncher));
            Assert.True(File.Exists(PackageLocker.LockFilePath));
        }

        [Fact]
        public void ExtraFuncRunsOncePerBuildBeforeResFinish()
        {
            var seen = new List<string>();
            // Records the argument and the state at the moment the function runs.
            Action<object> work = arg => seen.Add(arg + " " + PackageManager.PackageState);
            PackageOption.OnlyPackageResource("CH");
            // The function is added twice with the same delegate and argument, yet is expected to
            // run once, during PackageRes.
            PackageManager.AddExtraFunc(work, "voice");
            PackageManager.AddExtraFunc(work, "voice");
            TickUntil(() => PackageManager.PackageState == PackageState.ResFinish);
            Assert.Equal(new[] { "voice PackageRes" }, seen);

            // A second build runs nothing, so the added function does not carry over.
            PackageOption.OnlyPackageResource("CH");
            TickUntil(() => PackageManager.PackageState == PackageState.ResFinish);
            Assert.Single(seen);
        }

        /// <summary>Starts the server as a user does, through the window's IP field and button, and connects.</summary>
        private NetworkStream Connect()
        {
            // Binding to port 0 lets the system pick a free port, which is then released for the
            // server to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            _window = ScriptableObject.CreateInstance<PackageWindow>();
            // Fills the window's IP and port fields and queues a click on the start button before
            // one OnGUI pass.
            ImGuiScript.TypedText[1] = "127.0.0.1";
            ImGuiScript.TypedText[2] = _port.ToString();
            ImGuiScript.Clicks.Add("开启服务器");
            ImGuiScript.BeginDraw();
            _window.Invoke("OnGUI");
            ImGuiScript.EndDraw();
            _client = new TcpClient("127.0.0.1", _port) { ReceiveTimeout = 10000 };
            var stream = _client.GetStream();
            // The server greets each new connection.
            Assert.StartsWith("Message:连接成功-->", Text(stream));
            return stream;
        }

        private static void Send(NetworkStream stream, IClientToServer id, string arg = "")
        {
            // Sends the id as 4 bytes in machine order, followed by the argument with no length;
            // GetProgress with no argument is just 4 bytes.
            stream.Write(BitConverter.GetBytes((int)id).Concat(Encoding.UTF8.GetBytes(arg)).ToArray());
        }

        private static KeyValuePair<int, byte[]> Read(NetworkStream stream)
        {
            var head = new byte[8];
            // ReadExactly blocks until the full count arrives; the 10-second receive timeout ends
            // a wait for a frame that never comes with an exception.
            stream.ReadExactly(head);
            // The body length comes from header bytes 4 to 7, the frame type from bytes 0 to 3.
            var body = new byte[BitConverter.ToInt32(head, 4)];
            stream.ReadExactly(body);
            return new KeyValuePair<int, byte[]>(BitConverter.ToInt32(head, 0), body);
        }

        private static string Text(NetworkStream stream)
        {
            var frame = Read(stream);
            // Text accepts only progress frames, so a file frame here fails the test.
            Assert.Equal((int)IServerToClient.ResProgress, frame.Key);
            return Encoding.UTF8.GetString(frame.Value);
        }

        private static void Tick(int count = 1)
        {
            for (int i = 0; i < count; i++)
                EditorApplication.update?.Invoke();
        }

        private static void TickUntil(Func<bool> done)
        {
            // At most 200 ticks, after which the condition must hold.
            for (int i = 0; i < 200 && !done(); i++)
                Tick();
            Assert.True(done());
        }
    }
}
