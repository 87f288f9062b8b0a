/*
 * Drives the DLL build window and the SVN update job end to end inside a scratch Workspace, and
 * checks one directory-copy rule. The window test writes a four-project solution, sources,
 * converter workbooks and config files, presses a build button through Draw, and checks the log,
 * the export callback and the copied outputs. It then breaks Game.cs and expects nothing to be
 * copied. The update test builds a local repository with two revisions and runs CheckUpdate.Test.
 * Each test puts the static hooks, build target and lock back in a finally block, so the next test
 * starts from defaults.
 */
using System;
using System.Diagnostics;
using System.IO;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace PackageTool.Tests
{
    /// <summary>The code/DLL build through its window, and the SVN update with the table export, on the command stand-ins.</summary>
    public class DllBuildTests
    {
        /// <summary>
        /// WriteCoreSolution turns each index into the last digit of that project's GUID, so the
        /// list has to stay under ten names for every GUID to keep its twelve-digit last group.
        /// </summary>
        private static readonly string[] Projects = { "SelrifenLogic", "SelrifenUIForm", "SelrifenUpdateForm", "SelrifenLauncher" };

        /// <summary>
        /// Runs once, before the first test here touches the editor host.
        /// </summary>
        static DllBuildTests()
        {
            EditorHost.Program.SetUpPath();
        }

        [Fact]
        public void DllBuildThroughTheWindowCopiesOnlyWhenTheCodeCompiles()
        {
            using (var ws = new Workspace())
            {
                // Every csproj starts out compiling only Old.cs. The build is expected to rewrite
                // those lists, and the later check on SelrifenUIForm.csproj relies on that.
                WriteCoreSolution(ws);
                ws.Write("Assets/Code/Game.cs", "namespace Game { public class Game { } }");
                ws.Write("Assets/GameAssets/Resources/GameUI/Form/UIForm.cs", "namespace Game { public class UIForm { } }");
                // The key in this row is the same text that StringDefines.lua holds below.
                Xlsx.WriteConverter("../../Gamedata/Locate/LanguageConverter.xlsx", new[] { "你好", "你好", "Hello", "", "", "", "" });
                Xlsx.WriteConverter("../../Gamedata/Locate/UpdateConverter.xlsx");
                ws.Write("Assets/GameAssets/Resources/Lua/Config/Data/StringDefines.lua", "S = \"你好\"");
                // what the config copy (DefaultAndConfigFiles.StartBuild) reads
                ws.Write("Assets/GameAssets/Resources/Config/Item.txt", "item");
                ws.Write("Assets/GameAssets/Resources/Default/System/UIRoot.prefab", "root");
                ws.Write("Assets/GameAssets/Resources/MapInfo/Minimap/MiniMapInWorldMapInfo.xml", "<m/>");
                Directory.CreateDirectory("Assets/GameAssets/Resources/Video");
                // The window offers this folder as a toggle. Pressing "EN" and "Config_EN_2.1" is
                // expected to reach the export hook as language "EN" and version "2.1".
                Directory.CreateDirectory("../../Gamedata/Config_EN_2.1");
                string exported = null;
                // Records only the language and the version; the done callback is ignored.
                Register.ExportConfigFiles = (done, lan, ver) => exported = lan + " " + ver;
                // Android matches the solution's Android|Any CPU configuration and the
                // ../SubResource/Android output folder checked below.
                PackageManager.BuildTarget = BuildTarget.Android;
                PackageDllForm.OpenWindow();
                var window = EditorWindow.GetWindow<PackageDllForm>();
                try
                {
                    string log = Draw(window, "打包dll（带导表)", "EN", "Config_EN_2.1");
                    Assert.Contains("代码编译成功", log);
                    Assert.Equal("EN 2.1", exported);
                    Assert.True(File.Exists("../Launcher/Assets/Core/Runtime/SelrifenLogic/Code/Game.cs"));
                    Assert.Contains("Include=\"GameUI\\Form\\UIForm.cs\"", File.ReadAllText("../Core/Runtime/SelrifenUIForm/SelrifenUIForm.csproj"));
                    Assert.True(File.Exists("../SubResource/Android/ResAll/GameAssets/Resources/Config/Item.txt"));
                    Assert.True(File.Exists("../SubResource/Android/ResAll/GameAssets/Resources/Lua_EN.zip"));

                    // Removing the copied config first lets its absence after the failed build
                    // show that the config copy was skipped.
                    Directory.Delete("../SubResource/Android/ResAll/GameAssets/Resources/Config", true);
                    // The stray int makes Game.cs fail to compile.
                    ws.Write("Assets/Code/Game.cs", "namespace Game { public class Game { int } }");
                    log = Draw(window, "打包dll（不导表)");
                    Assert.Contains("代码编译失败", log);
                    // The copy made by the successful build is expected to be gone after a failed
                    // one.
                    Assert.False(File.Exists("../Launcher/Assets/Core/Runtime/SelrifenLogic/Code/Game.cs"));
                    Assert.False(Directory.Exists("../SubResource/Android/ResAll/GameAssets/Resources/Config"));
                }
                finally
                {
                    window.Close();
                    Register.ExportConfigFiles = null;
                    PackageManager.BuildTarget = BuildTarget.NoTarget;
                    PackageLocker.CloseLockFile(true);
                }
            }
        }

        [Fact]
        public void CheckUpdateTakesTheCommittedChangeAndRunsTheExportBatch()
        {
            using (var ws = new Workspace())
            {
                string repo = "file://" + Path.GetFullPath("../../repo");
                Svn("svnadmin", "create ../../repo");
                ws.Write("Assets/Code/Game.cs", "one");
                // The forced checkout turns the existing workspace files into a working copy. The
                // paths used below put the current directory at Client/Main, so
                // ../../other/Main/Assets/Code/Game.cs is the same file seen from the second
                // checkout.
                Svn("svn", "checkout -q --force " + repo + " ../../Client");
                Svn("svn", "add -q --force ../../Client");
                // This commit is revision 1. The one from the second checkout is revision 2, the
                // number the SVN log is checked for.
                Svn("svn", "commit -q -m init --username t ../../Client");
                Svn("svn", "checkout -q " + repo + " ../../other");
                File.WriteAllText("../../other/Main/Assets/Code/Game.cs", "two");
                Svn("svn", "commit -q -m change --username t ../../other");
                // The batch writes exported.txt into its working directory. The test looks for it
                // in ReadExcel/bin/Release, so that is where the update is expected to run it.
                ws.Write("../../Tool/_Gadgets/BuildData/ExportExcleData_TG.bat", "echo exported > exported.txt\n");
                Directory.CreateDirectory("../../Tool/ReadExcel/ReadExcel/bin/Release");
                Directory.CreateDirectory("../SubResource");
                PackageManager.SetLanguage("TH");
                try
                {
                    CheckUpdate.Test();
                    Assert.Equal("two", File.ReadAllText("Assets/Code/Game.cs"));
                    Assert.True(File.Exists("../../Tool/ReadExcel/ReadExcel/bin/Release/exported.txt"));
                    Assert.Contains("revision 2", File.ReadAllText("../Log_SVN/Default.txt"));
                }
                finally
                {
                    PackageLocker.CloseLockFile(true);
                }
            }
        }

        [Fact]
        public void CopyDirLeavesTheExcludedFolderOutAgainWithTheSameList()
        {
            using (var ws = new Workspace())
            {
                ws.Write("Code/Properties/AssemblyInfo.cs", "info");
                ws.Write("Code/Game.cs", "game");
                var exclude = new[] { "Properties" };
                // The same array goes to both calls. The second copy must still leave Properties
                // out, so CopyDir may not consume or change the list.
                FileCopyer.CopyDir("Code", "One", "*.cs", exclude);
                FileCopyer.CopyDir("Code", "Two", "*.cs", exclude);
                Assert.True(File.Exists("Two/Game.cs"));
                Assert.False(File.Exists("Two/Properties/AssemblyInfo.cs"));
            }
        }

        /// <summary>Draws the window once with the given toggles flipped and button pressed, and returns what it logged.</summary>
        private static string Draw(EditorWindow window, string button, params string[] toggles)
        {
            // The toggle labels and the button label are queued for one OnGUI pass, and Captured
            // returns what that pass logged.
            return Workspace.Captured(() =>
            {
                ImGuiScript.BeginDraw();
                ImGuiScript.Toggles.AddRange(toggles);
                ImGuiScript.Clicks.Add(button);
                window.Invoke("OnGUI");
                ImGuiScript.EndDraw();
            });
        }

        /// <summary>A tiny SDK-style ../Core/Runtime/SelrifenCore.sln of the four projects the build rewrites.</summary>
        private static void WriteCoreSolution(Workspace ws)
        {
            // With default compile items off, each project builds only the files its Compile
            // entries name.
            ws.Write("../Core/Runtime/Directory.Build.props", "<Project><PropertyGroup><TargetFramework>net10.0</TargetFramework>" +
                "<EnableDefaultCompileItems>false</EnableDefaultCompileItems><GenerateAssemblyInfo>false</GenerateAssemblyInfo>" +
                "<GenerateTargetFrameworkAttribute>false</GenerateTargetFrameworkAttribute></PropertyGroup></Project>");
            string sln = "Microsoft Visual Studio Solution File, Format Version 12.00\n";
            string configs = "";
            for (int i = 0; i < Projects.Length; i++)
            {
                // Index 0 gives {00000000-0000-0000-0000-000000000000} and index 3 gives
                // {00000000-0000-0000-0000-000000000003}.
                string p = Projects[i], id = "{00000000-0000-0000-0000-00000000000" + i + "}";
                ws.Write("../Core/Runtime/" + p + "/" + p + ".csproj",
                    "<Project Sdk=\"Microsoft.NET.Sdk\">\n  <ItemGroup>\n    <Compile Include=\"Old.cs\" />\n  </ItemGroup>\n</Project>\n");
                sln += "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"" + p + "\", \"" + p + "\\" + p + ".csproj\", \"" + id + "\"\nEndProject\n";
                // Each project gets an Android|Any CPU configuration that is both active and
                // built.
                configs += "\t\t" + id + ".Android|Any CPU.ActiveCfg = Android|Any CPU\n\t\t" + id + ".Android|Any CPU.Build.0 = Android|Any CPU\n";
            }
            ws.Write("../Core/Runtime/SelrifenCore.sln", sln + "Global\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\n\t\tAndroid|Any CPU = Android|Any CPU\n" +
                "\tEndGlobalSection\n\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\n" + configs + "\tEndGlobalSection\nEndGlobal\n");
        }

        private static void Svn(string program, string arguments)
        {
            // Standard output is drained before WaitForExit, so a full pipe cannot stall the child
            // process. A non-zero exit code fails the test.
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
