/*
 * Turns the game's C# sources into compiled assemblies inside the Unity editor and passes the
 * results to the launcher project. When PackageLocker reports this step as already packaged, the
 * whole run is skipped. Otherwise CodeAndDllPackage.Package exports config files and processes Lua
 * per language, then calls CodeBuild.Build with two callbacks. BeforeCompileCode stages sources
 * into the ../Core/Runtime projects and rewrites their .csproj compile lists. AfterCompileCode, on
 * success, copies core code into ../Launcher and starts the config file build. Build runs MSBuild
 * synchronously, so the after callback has already stored _success by the time Package returns it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Telnefen.Package.Tool;
using UnityEditor;

namespace Telnefen.Package
{
    /// <summary>
    /// Status comes from NoBundleBase and reaches Finish through End, both on the skipped path and
    /// after compilation.
    /// </summary>
    public class CodeAndDllPackage:NoBundleBase
    {
		/// <summary>
		/// Editor entry point: sets the package language from ch, runs one packaging pass with the
		/// given config options, then closes the lock file with true.
		/// </summary>
		public static void Test(string ch="CH",bool exportConfig=true, string configLan="CH")
        {
            PackageManager.SetLanguage(ch);
            new CodeAndDllPackage().Package(exportConfig, configLan);
            Telnefen.Package.Tool.PackageLocker.CloseLockFile(true);
        }

        /// <summary>
        /// Marks the step Working through the base class, then runs Package with its defaults, so
        /// configs are exported for every language in the list.
        /// </summary>
        public override void Work()
        {
            base.Work();
            Package();
        }
        /// <summary>
        /// Returns true without doing any work when the step was already packaged; otherwise
        /// returns the compile result that AfterCompileCode stores. An empty configLan exports
        /// configs for each language in LanguageList, while a non-empty one exports only that
        /// language, e.g. configLan "CH" makes a single ExportConfigFiles call whatever the list
        /// holds.
        /// </summary>
        public bool Package(bool exportConfig = true, string configLan="")
        {
            if (Telnefen.Package.Tool.PackageLocker.IsPackaged<CodeAndDllPackage>())
            {
                End();
                return true;
            }

            UnityEngine.Debug.LogError("Package lan count:" + PackageManager.LanguageList.Count);

            Utils.DeleteFileOrDir("../Launcher/Assets/GameAssets/Resources/References", false);
            UnityEditor.EditorUtility.DisplayProgressBar("打包dll", "删除../Launcher/Assets/GameAssets/Resources/References", 0.5f);

            if (exportConfig)
            {
                if (string.IsNullOrEmpty(configLan))
                {
                    for (int i = 0; i < PackageManager.LanguageList.Count; i++)
                    {
                        Register.ExportConfigFiles(null, PackageManager.LanguageList[i], Telnefen.Package.Tool.PackageParam.CfgVer);
                    }
                }
                else
                {
                    Register.ExportConfigFiles(null, configLan, Telnefen.Package.Tool.PackageParam.CfgVer);
                }
                
            }

            // Lua processing runs for every language whatever exportConfig is; _curLan is
            // overwritten on each pass and holds the last language afterwards.
            for (int i = 0; i < PackageManager.LanguageList.Count; i++)
            {
                UnityEngine.Debug.LogError("Package lan count:" + PackageManager.LanguageList[i]);
                _curLan = PackageManager.LanguageList[i];

                UnityEditor.EditorUtility.DisplayProgressBar("打包dll", "翻译StringDefine.lua", 0.95f);
                LuaToZip.BetterLua(_curLan);
            }
            // Blocks until MSBuild exits: BeforeCompileCode runs first, and AfterCompileCode runs
            // inside this call with the result.
            CodeBuild.Build(BeforeCompileCode, AfterCompileCode);
            
            // Forces a reimport, because files were deleted and copied on disk outside the asset
            // database.
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
            return this._success;
        }

        /// <summary>
        /// Runs before MSBuild, because the staged sources and rewritten .csproj files must be in
        /// place when the solution is compiled.
        /// </summary>
        void BeforeCompileCode()
        {
            EditorUtility.DisplayProgressBar("打包dll", "编译代码", 0.99f);
            CopyScriptsToCompile();
        }

        /// <summary>
        /// Receives MSBuild's outcome (exit code 0, or true on iOS). The launcher copy, progress
        /// record and config build happen only on success; the progress bar is cleared and End is
        /// called either way, so Status reaches Finish even on failure.
        /// </summary>
        void AfterCompileCode(bool success)
        {
            this._success = success;
            if (success)
            {
                EditorUtility.DisplayProgressBar("打包dll", "代码编译成功", 0.95f);
                CopyCoreCodeToLauncher();
                Telnefen.Package.Tool.PackageLocker.WritePkgProgress<CodeAndDllPackage>();
                EditorUtility.DisplayProgressBar("拷贝Core代码到Luncher", "拷贝代码", 1.0f);
                UnityEngine.Debug.LogError("代码编译成功");
                DefaultAndConfigFiles.StartBuild();
                UnityEngine.Debug.LogError("配置文件拷贝成功");
            }
            else
            {
                UnityEngine.Debug.LogError("代码编译失败");
                EditorUtility.DisplayProgressBar("", "代码编译失败", 1.0f);
            }
            EditorUtility.ClearProgressBar();

            this.End();
        }

        /// <summary>
        /// Copies .cs files from each CoreSourcesPath entry to the CoreLuncherPath entry at the
        /// same index, so the second array needs at least as many entries as the first.
        /// </summary>
        private void CopyCoreCodeToLauncher()
        {
            EditorUtility.DisplayProgressBar("开始复制Core代码到Launcher项目中", "拷贝脚本到Luncher../Launcher/Assets/Core/Runtime", 0.85f);
            for (int i = 0; i < PkgConstDefine.CoreSourcesPath.Length;i++ )
            {
                string source =PkgConstDefine.CoreSourcesPath[i];
                string dest = PkgConstDefine.CoreLuncherPath[i];
                FileCopyer.CopyDir(source, dest, "*.cs", new string[] { "Properties" }, "Coping...");
            }
        }

        /// <summary>
        /// Rebuilds the staging folders in three phases: delete old output, copy fresh sources,
        /// then rewrite each project's Compile list. The rewrite must come last because
        /// ModifyProjectConfig lists whatever .cs files are on disk under the project folder at
        /// that moment.
        /// </summary>
        public void CopyScriptsToCompile()
        {
            Utils.DeleteFileOrDir("../Launcher/Assets/Core/Runtime", false);
            var filter = new List<string>();
            EditorUtility.DisplayProgressBar("打包dll", "删除旧脚本", 0);
            Utils.DeleteFileOrDir("../Core/Runtime/SelrifenLogic/Code", false);
            EditorUtility.DisplayProgressBar("打包dll", "删除../Core/Runtime/SelrifenLogic/Code", 0.1f);
            Utils.DeleteFileOrDir("../Core/Runtime/SelrifenLogic/Plugins", false);
            EditorUtility.DisplayProgressBar("打包dll", "删除../Core/Runtime/SelrifenLogic/Plugins", 0.2f);
            Utils.DeleteFileOrDir("../Core/Runtime/SelrifenUIForm/GameUI", false);
            EditorUtility.DisplayProgressBar("打包dll", "删除../Core/Runtime/SelrifenUIForm/GameUI", 0.3f);
            Utils.DeleteFileOrDir("../Core/Runtime/SelrifenUpdateForm/UpdateFormDll", false, filter);
            EditorUtility.DisplayProgressBar("打包dll", "删除../Core/Runtime/SelrifenUpdateForm/UpdateFormDll", 0.4f);

            // ExternalLibs is copied twice below: every file type into the launcher project, and
            // only .cs files into the SelrifenLauncher sources.
            Utils.DeleteFileOrDir("../Launcher/Assets/Launcher/ExternalLibs", false);
            EditorUtility.DisplayProgressBar("打包dll", "删除../Launcher/Assets/Launcher/ExternalLibs", 0.4f);

            Utils.DeleteFileOrDir("../Core/Runtime/SelrifenLauncher/Source", false);
            EditorUtility.DisplayProgressBar("打包dll", "拷贝脚本到runtime", 0.5f);
            CopyDir("Assets/Code", "../Core/Runtime/SelrifenLogic/Code", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLogic/Code", 0.6f);

            CopyDir("Assets/Plugins", "../Core/Runtime/SelrifenLogic/Plugins", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLogic/Code", 0.7f);

            CopyDir("Assets/GameAssets/Resources/GameUI", "../Core/Runtime/SelrifenUIForm/GameUI", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLogic/Code", 0.75f);

            CopyDir("Assets/Launcher/UpdateFormDll", "../Core/Runtime/SelrifenUpdateForm/UpdateFormDll", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLogic/Code", 0.8f);

            CopyDir("Assets/Launcher/ExternalLibs", "../Launcher/Assets/Launcher/ExternalLibs", "*.*");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Launcher/Assets/Launcher/ExternalLibs", 0.85f);

            CopyDir("Assets/Launcher/ExternalLibs", "../Core/Runtime/SelrifenLauncher/Source/ExternalLibs", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Launcher/Assets/Launcher/ExternalLibs", 0.85f);

            CopyDir("Assets/Standard Assets/Effects/ImageEffects/Scripts", "../Core/Runtime/SelrifenLauncher/Source/Standard Assets/Effects/ImageEffects/Scripts", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Launcher/Assets/Launcher/ExternalLibs", 0.85f);


            // These two sources come from the launcher project itself and are pulled into the
            // SelrifenLauncher project so they compile with it.
            CopyDir("../Launcher/Assets/GameAssets/Resources/LauncherUI/Form/Scripts", "../Core/Runtime/SelrifenLauncher/Source/LuncherForm/Scripts", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLauncher/Source/LuncherForm/Scripts", 0.85f);

            CopyDir("../Launcher/Assets/Launcher/Logic", "../Core/Runtime/SelrifenLauncher/Source/Logic", "*.cs");
            EditorUtility.DisplayProgressBar("打包dll", "拷贝../Core/Runtime/SelrifenLauncher/Source/Logic", 0.85f);


            // Each .csproj sits at the root of the folder it compiles; its Compile entries are
            // replaced with the .cs files now found beneath that folder.
            ModifyProjectConfig("../Core/Runtime/SelrifenLogic/SelrifenLogic.csproj");
            ModifyProjectConfig("../Core/Runtime/SelrifenUIForm/SelrifenUIForm.csproj");
            ModifyProjectConfig("../Core/Runtime/SelrifenUpdateForm/SelrifenUpdateForm.csproj");
            ModifyProjectConfig("../Core/Runtime/SelrifenLauncher/SelrifenLauncher.csproj");
            UnityEditor.EditorUtility.DisplayProgressBar("打包dll", "修改工程配置文件", 0.9f);
        }

        /// <summary>
        /// Normalises backslashes, then creates the destination folder from everything before the
        /// last slash, so to must contain a separator. A missing source is logged rather than
        /// thrown, and an existing target is overwritten.
        /// </summary>
        void CopyFile(string form, string to)
        {
            to = to.Replace("\\", "/");
            var folder = to.Substring(0, to.LastIndexOf("/"));
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            if (File.Exists(form))
            {
                File.Copy(form, to, true);
            }
            else
            {
                UnityEngine.Debug.LogError("文件不存在： " + form);
            }
        }

        /// <summary>
        /// Maps each file found under from to the same relative path under to by string
        /// replacement, e.g. from "Assets/Code" and file "Assets/Code/UI/A.cs" give
        /// "../Core/Runtime/SelrifenLogic/Code/UI/A.cs" when to is that folder. Targets whose path
        /// contains ".svn" are neither deleted nor copied.
        /// </summary>
        void CopyDir(string from, string to, string ext = "*.cs")
        {
            var files = Utils.GetFiles(from, ext, SearchOption.AllDirectories);
            for (int i = 0; i < files.Count; i++)
            {
                var tof = files[i].Replace(from, to).Replace("\\", "/");
                var folder = tof.Substring(0, tof.LastIndexOf("/"));
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                if (File.Exists(tof) && !tof.Contains(".svn")) File.Delete(tof);
                // Pauses 5 ms for every file, so a large tree adds that delay once per file.
                System.Threading.Thread.Sleep(5);
                if (!tof.Contains(".svn"))
                {
                    File.Copy(files[i], tof, true);
                }
            }
        }

        /// <summary>
        /// Rewrites a .csproj line by line. &lt;SubType&gt; and &lt;/Compile&gt; lines are dropped,
        /// and all other lines are kept. The first &lt;Compile Include line of each run is replaced
        /// by one entry per .cs file under the project's folder, and later lines of the same run
        /// are discarded. Any kept line resets findStart, so two separate runs would each receive
        /// the full list.
        /// </summary>
        public static void ModifyProjectConfig(string csproject)
        {
            string csprojectDir = Path.GetDirectoryName(csproject);
            var files = Telnefen.Package.Utils.GetFiles(csprojectDir, "*.cs", SearchOption.AllDirectories);
            // Both sides use backslashes, so the directory prefix can be stripped from each file
            // path by plain string replacement.
            csprojectDir = csprojectDir.Replace("/", "\\");
            StringBuilder sb = new StringBuilder();
            StreamReader reader = new StreamReader(csproject);
            string line = null;
            bool findStart = false;
            while ((line = reader.ReadLine()) != null)
            {
                if (0 <= line.IndexOf("<SubType>"))
                {
                    continue;
                }
                if (0 <= line.IndexOf("</Compile>"))
                {
                    continue;
                }
                if (0 <= line.IndexOf("<Compile Include"))
                {
                    if (findStart)
                    {
                        continue;
                    }
                    findStart = true;
                    for (int i = 0; i < files.Count; i++)
                    {
                        var tempfp = files[i].Replace("/", "\\");
                        // Example: with csprojectDir "..\Core\Runtime\SelrifenLogic",
                        // "..\Core\Runtime\SelrifenLogic\Code\A.cs" becomes "Code\A.cs".
                        var rltPath = tempfp.Replace(csprojectDir + "\\", "");
                        sb.AppendLine(string.Format("     <Compile Include=\"{0}\" />", rltPath));
                    }
                }
                else
                {
                    findStart = false;
                    sb.AppendLine(line);
                }
            }
            reader.Close();
            // The file is overwritten only after the reader is closed, because the method reads
            // and writes the same path.
            File.WriteAllText(csproject, sb.ToString());
        }
        /// <summary>
        /// Last language handed to LuaToZip.BetterLua; it is static, so all instances share it.
        /// </summary>
        static string _curLan = "CH";
        /// <summary>
        /// Set by AfterCompileCode and returned by Package.
        /// </summary>
        private bool _success = false;
    }

    /// <summary>
    /// Static MSBuild runner; the callback is kept in a static field, so only the latest Build
    /// call's callback is held.
    /// </summary>
    public class CodeBuild
    {
        private static System.Action<bool> _afterAction;

        /// <summary>
        /// Calls before unconditionally. For iOS it then reports success at once without compiling;
        /// otherwise it runs MSBuild on the solution and passes the result to after. The
        /// configuration depends on the target, e.g. Android gives "/t:Rebuild
        /// /property:Configuration=Android ../Core/Runtime/SelrifenCore.sln". Other targets pass
        /// only the solution path, so MSBuild uses its default target and configuration.
        /// </summary>
        public static bool Build(System.Action before, System.Action<bool> after, string solution = "../Core/Runtime/SelrifenCore.sln")
        {
            _afterAction = after;
            before();
            if (PackageManager.BuildTarget == BuildTarget.iOS)
            {
                _afterAction(true);
                return true;
            }
            var workspace = Directory.GetCurrentDirectory();
            Process process = new Process();
            process.StartInfo.WorkingDirectory = workspace;
            // MSBuild is taken from the fixed .NET Framework 4 path, so the non-iOS path runs only
            // on Windows with that framework installed.
            process.StartInfo.FileName = @"C:\Windows\Microsoft.NET\Framework\v4.0.30319\msbuild.exe";
            switch (PackageManager.BuildTarget)
            {
                case BuildTarget.Android:
                    process.StartInfo.Arguments = "/t:Rebuild /property:Configuration=Android " + solution;
                    break;
                case BuildTarget.WebGL:
                    process.StartInfo.Arguments = "/t:Rebuild /property:Configuration=WebPlayer " + solution;
                    break;
                case BuildTarget.StandaloneWindows:
                    process.StartInfo.Arguments = "/t:Rebuild /property:Configuration=STANDALONE_WIN " + solution;
                    break;
                default:
                    process.StartInfo.Arguments = " " + solution;
                    break;
            }
            UnityEngine.Debug.LogError("Workspace:" + workspace + ";;;" + process.StartInfo.Arguments);
            // Output is not redirected and a console window is shown; success is judged solely
            // from the exit code.
            process.StartInfo.CreateNoWindow = false;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = false;
            process.Start();
            // Blocks the editor until the build ends.
            process.WaitForExit();

            bool success = (process.ExitCode == 0);
            process.Dispose();
            if (_afterAction != null)
            {
                _afterAction(success);
            }
            return success;
        }

        /// <summary>
        /// Re-encodes a line by taking its bytes in the system default encoding and decoding them
        /// as UTF-8 before logging it.
        /// </summary>
        private static void HandleErrorMsgOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string str = e.Data;
            string data = System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Default.GetBytes(str));
            UnityEngine.Debug.LogError(data);
        }


    }
}
