/*
 * Exercises the resource check: the MD5 refresh and check menu items, the Package2CheckRes flow
 * step, and FileRecorder's tracking of dependencies. Assets are written with hand-made .meta text.
 * What a check reports is read back from the package log by Reported, which deletes the log so
 * each call sees only new reports. Dispose resets the static flags and the flow manager singleton
 * so one test's settings don't carry into the next.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using Xunit;

namespace PackageTool.Tests
{
    public class ResourceCheckTests : IDisposable
    {
        private const string Res = "Assets/GameAssets/Resources/";
        private readonly Workspace _ws = new Workspace();

        public void Dispose()
        {
            PackageOption.JustScanMD5 = false;
            PackageParam.SkipCheckRes = false;
            SingleTon<PackageFlowManager>.Instance.Clear();
            _ws.Dispose();
        }

        /// <summary>
        /// The .meta is written first; the returned value is the asset's path.
        /// </summary>
        private string Asset(string path, string text, string meta)
        {
            _ws.Write(path + ".meta", meta);
            return _ws.Write(path, text);
        }

        /// <summary>The files reported through PackageManager.SetProgressDis since the last call (read from the package log).</summary>
        private static string[] Reported()
        {
            string log = "../SubResource/PackageLog.txt";
            if (!File.Exists(log))
                return new string[0];
            // Keeps lines where an Assets/ path is followed directly, with no space, by a
            // yyyy-MM-dd HH:mm:ss stamp at line end. The lazy match ends the path where the four
            // year digits begin. Results are sorted ordinally so expected arrays don't depend on
            // report order.
            var files = File.ReadAllLines(log).Select(l => Regex.Match(l, @"(Assets/\S+?)\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$"))
                .Where(m => m.Success).Select(m => m.Groups[1].Value).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            // Deleted so the next call returns only later reports.
            File.Delete(log);
            return files;
        }

        [Fact]
        public void CheckAfterRefreshReportsExactlyTheChangedFileAndMeta()
        {
            string a = Asset(Res + "Config/a.txt", "a", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("a1") + "\ntimeCreated: 1\n");
            string b = Asset(Res + "Texture/b.png", "b", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("b1") + "\ntimeCreated: 1\n");
            string c = Asset(Res + "Sound/c.ogg", "c", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("c1") + "\ntimeCreated: 1\n");
            _ws.Write(Res + "Config/code.cs", "class A {}");

            Workspace.Menu("PackageTool/资源检查/刷新所有资源的MD5");
            // The refresh leaves JustScanMD5 off afterwards.
            Assert.False(PackageOption.JustScanMD5);
            // After the refresh, neither it nor a first check reports anything.
            Assert.Empty(Reported());
            Workspace.Menu("PackageTool/资源检查/检查所有资源");
            Assert.Empty(Reported());

            // Several kinds of change follow: a's content, b's meta gaining an assetBundleName,
            // and c's meta changing only timeCreated. A new prefab goes under Prefab/Temp and a
            // new .cs file under Config. Only a and b are expected in the report.
            File.WriteAllText(a, "a2");
            File.WriteAllText(b + ".meta", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("b1") + "\ntimeCreated: 1\nassetBundleName: b\n");
            File.WriteAllText(c + ".meta", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("c1") + "\ntimeCreated: 2\n");
            _ws.Write(Res + "Prefab/Temp/new.prefab", "new");
            _ws.Write(Res + "Config/code2.cs", "class B {}");
            Workspace.Menu("PackageTool/资源检查/检查所有资源");
            // Ordinal order puts Config/a.txt before Texture/b.png.
            Assert.Equal(new[] { a, b }, Reported());

            // Repeating the check finds nothing, so the check recorded what it reported.
            Workspace.Menu("PackageTool/资源检查/检查所有资源");
            Assert.Empty(Reported());
        }

        [Fact]
        public void FlowStepSkipsTheCheckOnlyWithSkipCheckRes()
        {
            string a = Asset(Res + "Config/a.txt", "a", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("a2") + "\n");
            var flows = SingleTon<PackageFlowManager>.Instance;

            // With SkipCheckRes set, the step reports nothing and writes no check record for a.
            PackageParam.SkipCheckRes = true;
            flows.AddPackageFlow<Package2CheckRes>();
            flows.StartFirstFlow();
            Assert.Empty(Reported());
            Assert.False(File.Exists(CheckRecorder.GetCheckRecorderFilePath(a)));

            PackageParam.SkipCheckRes = false;
            // The step is added again before the second start.
            flows.AddPackageFlow<Package2CheckRes>();
            flows.StartFirstFlow();
            Assert.Equal(new[] { a }, Reported());
            // After the check, a is recorded and needs no further check.
            Assert.False(CheckRecorder.IsNeedCheck(a));
        }

        [Fact]
        public void FileRecorderSeesADependencyChange()
        {
            string tex = Asset(Res + "Texture/t.png", "t", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("e3") + "\n");
            // The material's _MainTex refers to the texture by its guid, which makes the texture a
            // dependency.
            string mat = UnityYaml.Material(Res + "VFX/m.mat", UnityYaml.Guid("f3"), UnityYaml.Guid("d3"), "_MainTex=" + UnityYaml.Guid("e3"));

            FileRecorder recorder = FileRecorder.CreateNew(mat);
            Assert.False(recorder.IsChanged(mat));
            // Only the texture changes and the material file is untouched, yet the recorder
            // reports the material changed.
            File.WriteAllText(tex, "t2");
            Assert.True(recorder.IsChanged(mat));
        }
    }
}
