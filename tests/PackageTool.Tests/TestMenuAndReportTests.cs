/*
 * Runs the editor's Test menu commands, the VFX texture check and the shader reports against a
 * fresh Workspace, then checks what they leave on disk. Each test builds its inputs inside a using
 * Workspace block. It then runs a menu through Menu or calls an EncryptUtil or report method
 * directly, and compares the resulting bytes, zip entries, meta text or report lines. Bytes,
 * Encoded, AssertEncoded, WriteZip and ReadZip supply repeatable data and round-trip zips. Project
 * and Builtin, together with UnityYaml, lay out the shaders, materials, prefabs and scene that the
 * last three tests share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using Xunit;

namespace PackageTool.Tests
{
    /// <summary>The Test/ menus (encoding, apk, zip, bundle names), the VFX texture check and the shader reports.</summary>
    public class TestMenuAndReportTests
    {
        /// <summary>
        /// The apk menus are expected to find their apk at this fixed Windows-style path, so the
        /// tests that run them write their apk here.
        /// </summary>
        private const string ApkName = "H:\\7shanmen\\IOS\\apk_huawei_185.10021(2017-08-25-10-49-04).apk";
        /// <summary>
        /// The one apk entry the apk encrypt menu is expected to encode; the other entries must
        /// come through unchanged.
        /// </summary>
        private const string Dll = "assets/bin/Data/Managed/Assembly-CSharp.dll";

        /// <summary>
        /// The finally block clears Selection.objects even when the menu throws, so an asset
        /// selected by one test cannot steer a menu in a later test.
        /// </summary>
        private static void Menu(string path)
        {
            try
            {
                Workspace.Menu(path);
            }
            finally
            {
                Selection.objects = null;
            }
        }

        /// <summary>
        /// Byte i is (i * 7 + seed) truncated to 8 bits; for example, Bytes(3, 1) gives {1, 8, 15}.
        /// Equal arguments always give equal arrays, so expected values can be rebuilt instead of
        /// stored.
        /// </summary>
        private static byte[] Bytes(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        private static byte[] Encoded(byte[] plain)
        {
            byte[] encoded;
            // A clone is passed so the caller's plain array stays as it was, whatever Encrypt does
            // with its input; the tests later compare against that array.
            Assert.True(EncryptUtil.Encrypt((byte[])plain.Clone(), out encoded));
            return encoded;
        }

        /// <summary>
        /// An encoded buffer is 32 bytes longer than its plain form, starts with the 7 ASCII bytes
        /// "Encrypt", and must decode back to exactly the plain bytes.
        /// </summary>
        private static void AssertEncoded(byte[] plain, byte[] actual)
        {
            Assert.Equal(plain.Length + 32, actual.Length);
            Assert.Equal("Encrypt", Encoding.ASCII.GetString(actual, 0, 7));
            byte[] decoded;
            Assert.True(EncryptUtil.Decrypt(actual, out decoded));
            Assert.Equal(plain, decoded);
        }

        /// <summary>
        /// The parent folders are created first, because opening a new archive fails when its
        /// folder does not exist. Entries are written in the order given, which lets tests check
        /// that a rewrite keeps that order.
        /// </summary>
        private static void WriteZip(string path, params (string Name, byte[] Data)[] entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (var s = zip.CreateEntry(e.Name).Open())
                        s.Write(e.Data, 0, e.Data.Length);
        }

        /// <summary>
        /// Maps each entry's full name to its contents. ToDictionary throws on a repeated name, so
        /// an archive with a duplicate entry fails the test.
        /// </summary>
        private static Dictionary<string, byte[]> ReadZip(string path)
        {
            using (var zip = ZipFile.OpenRead(path))
                return zip.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var s = e.Open())
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        return m.ToArray();
                    }
                });
        }

        [Fact]
        public void EncryptMenuEncodesEveryBytesFileOnceAndDecryptFolderRestoresThem()
        {
            using (var ws = new Workspace())
            {
                // The folder the encrypt menu scans. The platform segment is taken from
                // PackageManager, so the test follows whatever platform directory it reports.
                string dir = "../SubResource/" + PackageManager.GetSubResPlatformDir() + "/ResAll/Assets/GameAssets/Resources/References";
                // done is already encoded, so the test can check that the menu does not encode a
                // file a second time.
                byte[] a = Bytes(100, 1), b = Bytes(40, 2), done = Encoded(Bytes(50, 3));
                Directory.CreateDirectory(dir + "/Sub");
                File.WriteAllBytes(dir + "/a.bytes", a);
                File.WriteAllBytes(dir + "/Sub/b.bytes", b);
                File.WriteAllBytes(dir + "/done.bytes", done);
                // A non-.bytes file in the same folder shows that the menu touches only .bytes
                // files, including those in subfolders like Sub.
                File.WriteAllText(dir + "/note.txt", "not a dll");

                Menu("Test/加密动态库");

                AssertEncoded(a, File.ReadAllBytes(dir + "/a.bytes"));
                AssertEncoded(b, File.ReadAllBytes(dir + "/Sub/b.bytes"));
                Assert.Equal(done, File.ReadAllBytes(dir + "/done.bytes"));
                Assert.Equal("not a dll", File.ReadAllText(dir + "/note.txt"));

                // Decoding the whole folder restores all three files, including done, whose plain
                // form is Bytes(50, 3).
                EncryptUtil.Decrypt(dir);

                Assert.Equal(a, File.ReadAllBytes(dir + "/a.bytes"));
                Assert.Equal(b, File.ReadAllBytes(dir + "/Sub/b.bytes"));
                Assert.Equal(Bytes(50, 3), File.ReadAllBytes(dir + "/done.bytes"));
            }
        }

        [Fact]
        public void KeywordAtTheStartCountsAsEncodedAndDecryptLeavesPlainFiles()
        {
            using (var ws = new Workspace())
            {
                // A plain file that happens to start with the keyword counts as already encoded.
                byte[] lookalike = Encoding.ASCII.GetBytes("Encrypt".PadRight(40, '.'));
                byte[] same;
                // Encrypt returns false for input that already starts with the keyword, and hands
                // back the very same array instance unchanged.
                Assert.False(EncryptUtil.Encrypt(lookalike, out same));
                Assert.Same(lookalike, same);

                // Decrypt of a folder leaves plain files and reports empty ones.
                Directory.CreateDirectory("../Dlls");
                // A plain file and an empty file: folder Decrypt must leave both byte-for-byte as
                // they were instead of failing.
                File.WriteAllBytes("../Dlls/plain.bytes", Bytes(40, 9));
                File.WriteAllBytes("../Dlls/empty.bytes", new byte[0]);
                EncryptUtil.Decrypt("../Dlls");
                Assert.Equal(Bytes(40, 9), File.ReadAllBytes("../Dlls/plain.bytes"));
                Assert.Empty(File.ReadAllBytes("../Dlls/empty.bytes"));
            }
        }

        [Fact]
        public void DecryptSelectedMenuDecodesTheAssetInPlace()
        {
            using (var ws = new Workspace())
            {
                Directory.CreateDirectory("Assets/Dll");
                File.WriteAllBytes("Assets/Dll/Game.bytes", Encoded(Bytes(64, 4)));
                // The menu acts on the current selection, so the asset is loaded and selected
                // here; Menu clears the selection again afterwards.
                Selection.activeObject = AssetDatabase.LoadMainAssetAtPath("Assets/Dll/Game.bytes");

                Menu("Test/解密动态库(指定文件）");

                Assert.Equal(Bytes(64, 4), File.ReadAllBytes("Assets/Dll/Game.bytes"));
            }
        }

        [Fact]
        public void EncryptFromApkMenuEncodesOnlyTheGameDllEntry()
        {
            using (var ws = new Workspace())
            {
                byte[] dll = Bytes(300, 6), engine = Bytes(80, 7), manifest = Encoding.UTF8.GetBytes("<manifest/>");
                // Three entries, of which only the middle one is the Dll entry, so the test can
                // check that its neighbours are kept as they were.
                WriteZip(ApkName, ("AndroidManifest.xml", manifest), (Dll, dll), ("assets/bin/Data/Managed/UnityEngine.dll", engine));

                Menu("Test/加密动态库（从apk中）");

                var entries = ReadZip(ApkName);
                // The rewritten apk keeps the same entry names in the same order.
                Assert.Equal(new[] { "AndroidManifest.xml", Dll, "assets/bin/Data/Managed/UnityEngine.dll" }, entries.Keys);
                Assert.Equal(manifest, entries["AndroidManifest.xml"]);
                AssertEncoded(dll, entries[Dll]);
                Assert.Equal(engine, entries["assets/bin/Data/Managed/UnityEngine.dll"]);
                // No ApkName + ".temp" file may remain once the menu has finished.
                Assert.False(File.Exists(ApkName + ".temp"));
            }
        }

        [Fact]
        public void UnzipApkMenuUnpacksBesideTheApk()
        {
            using (var ws = new Workspace())
            {
                // The backslashes become slashes, so here the apk lies in the folders H:/7shanmen/IOS.
                WriteZip("H:/7shanmen/IOS/test.apk", ("AndroidManifest.xml", Bytes(10, 1)), ("assets/x/y.txt", Bytes(20, 2)));

                Menu("Test/解压apk");
                // The apk is unpacked into a folder named after it without its extension, next to
                // the apk, with the entry folders recreated beneath it.
                Assert.Equal(Bytes(20, 2), File.ReadAllBytes("H:/7shanmen/IOS/test/assets/x/y.txt"));
                // The apk is no longer held open.
                using (File.Open("H:/7shanmen/IOS/test.apk", FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

                // Unpacked again after the entry got smaller: the file holds the new bytes alone.
                File.Delete("H:/7shanmen/IOS/test.apk");
                // y.txt shrinks from 20 bytes to 5 here, so stale trailing bytes from the first
                // unpack would show up in the assertion below.
                WriteZip("H:/7shanmen/IOS/test.apk", ("AndroidManifest.xml", Bytes(10, 1)), ("assets/x/y.txt", Bytes(5, 3)));
                Menu("Test/解压apk");
                // Unchanged entries are unpacked again too and still hold their bytes.
                Assert.Equal(Bytes(10, 1), File.ReadAllBytes("H:/7shanmen/IOS/test/AndroidManifest.xml"));
                Assert.Equal(Bytes(5, 3), File.ReadAllBytes("H:/7shanmen/IOS/test/assets/x/y.txt"));
            }
        }

        [Fact]
        public void ZipMenuZipsTheFolderWithEntriesNamedFromIt()
        {
            using (var ws = new Workspace())
            {
                // Backslashes are used here as in ApkName; the zip is expected at this folder path
                // plus ".zip".
                string dir = "H:\\7shanmen\\IOS\\test";
                Directory.CreateDirectory(dir + "/sub");
                File.WriteAllBytes(dir + "/a.txt", Bytes(5, 1));
                File.WriteAllBytes(dir + "/sub/b.txt", Bytes(6, 2));

                Menu("Test/生成Zip");

                var entries = ReadZip(dir + ".zip");
                // Entry names are relative to the zipped folder and use forward slashes. They are
                // sorted before comparing because only the set of names is checked, not their
                // order.
                Assert.Equal(new[] { "a.txt", "sub/b.txt" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                Assert.Equal(Bytes(5, 1), entries["a.txt"]);
                Assert.Equal(Bytes(6, 2), entries["sub/b.txt"]);

                // Zipped again after a file was deleted: the zip holds the folder as it is now.
                File.Delete(dir + "/sub/b.txt");
                Menu("Test/生成Zip");
                Assert.Equal(new[] { "a.txt" }, ReadZip(dir + ".zip").Keys);
            }
        }

        [Fact]
        public void EncryptFileInZip2EncodesListedEntriesAndReplacesMappedOnes()
        {
            using (var ws = new Workspace())
            {
                WriteZip("out/game.apk", ("a.dll", Bytes(60, 1)), ("b.dll", Bytes(70, 2)), ("c.txt", Bytes(8, 3)), ("d.txt", Bytes(9, 4)));
                File.WriteAllBytes("out/new-c.txt", Bytes(12, 5));

                // "missing.dll" and "none.txt" name no entry in the archive; they must add
                // nothing, so the archive still holds exactly its four original names.
                EncryptUtil.EncryptFileInZip2("out/game.apk", new List<string> { "a.dll", "b.dll", "missing.dll" },
                    new Dictionary<string, string> { { "c.txt", "out/new-c.txt" }, { "none.txt", "out/new-c.txt" } });

                var entries = ReadZip("out/game.apk");
                Assert.Equal(new[] { "a.dll", "b.dll", "c.txt", "d.txt" }, entries.Keys.OrderBy(k => k, StringComparer.Ordinal));
                AssertEncoded(Bytes(60, 1), entries["a.dll"]);
                AssertEncoded(Bytes(70, 2), entries["b.dll"]);
                Assert.Equal(Bytes(12, 5), entries["c.txt"]);
                // d.txt is neither listed nor mapped, so its bytes stay untouched.
                Assert.Equal(Bytes(9, 4), entries["d.txt"]);
            }
        }

        [Fact]
        public void DeleteAllAssetBundleNamesMenuClearsEveryMeta()
        {
            using (var ws = new Workspace())
            {
                ws.Write("Assets/A/a.prefab", "");
                // A bundle name with a non-empty variant is reported as "name.variant" (here
                // ui/a.hd), and one with an empty variant as the bare name (tex/b). The list is
                // expected in sorted order.
                ws.Write("Assets/A/a.prefab.meta", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("a1") + "\n  assetBundleName: ui/a\n  assetBundleVariant: hd\n");
                ws.Write("Assets/B/b.png", "");
                ws.Write("Assets/B/b.png.meta", "fileFormatVersion: 2\nguid: " + UnityYaml.Guid("b1") + "\n  assetBundleName: tex/b\n  assetBundleVariant: \n");
                Assert.Equal(new[] { "tex/b", "ui/a.hd" }, AssetDatabase.GetAllAssetBundleNames());

                Menu("Test/删除所有AssetBundleNames");

                Assert.Empty(AssetDatabase.GetAllAssetBundleNames());
                // Clearing the bundle names rewrites the meta files but keeps their other content,
                // such as the guid.
                Assert.Contains("guid: " + UnityYaml.Guid("a1"), File.ReadAllText("Assets/A/a.prefab.meta"));
            }
        }
            /// <summary>
            /// Prefabs under this folder are what the VFX checks scan; p.prefab, which lives
            /// outside it, never appears in their reports.
            /// </summary>
            private const string Vfx = "Assets/GameAssets/Resources/VFX/";

        /// <summary>
        /// Shaders Custom/FX (no _RGB twin), Ares/Fx/Add (+ _RGB), Ares/Scene/Diffuse; materials "bad" (Custom/FX, _MainTex
        /// outside fxresources, _Mask inside), "ok" (Ares/Fx/Add), and on Unity's built-in shaders "legacy" (Legacy
        /// Shaders/Diffuse), "transparent" (Legacy Shaders/Transparent/Diffuse), "standard"; VFX prefab fx1, model prefab p, scene s1.
        /// </summary>
        private static void Project()
        {
            // Guid "51" is both this shader's meta guid and the shader reference inside bad.mat,
            // which is how the material is tied to Custom/FX.
            UnityYaml.Shader("Assets/Shaders/fx.shader", "Custom/FX", UnityYaml.Guid("51"), "_MainTex", "_Mask");
            UnityYaml.Shader("Assets/Shaders/add.shader", "Ares/Fx/Add", UnityYaml.Guid("52"), "_MainTex");
            UnityYaml.Shader("Assets/Shaders/addrgb.shader", "Ares/Fx/Add_RGB", UnityYaml.Guid("53"), "_MainTex");
            UnityYaml.Shader("Assets/Shaders/aresdiffuse.shader", "Ares/Scene/Diffuse", UnityYaml.Guid("56"), "_MainTex");
            UnityYaml.Asset("Assets/GameAssets/RawResources/fxresources/ok.png", "", UnityYaml.Guid("71"));
            UnityYaml.Asset("Assets/Art/bad.png", "", UnityYaml.Guid("72"));
            // bad.mat's _MainTex points at a texture outside fxresources, while its _Mask points
            // inside, so only _MainTex should make a node count as invalid.
            UnityYaml.Material("Assets/Mats/bad.mat", UnityYaml.Guid("51"), UnityYaml.Guid("61"), "_MainTex=" + UnityYaml.Guid("72"), "_Mask=" + UnityYaml.Guid("71"));
            UnityYaml.Material("Assets/Mats/ok.mat", UnityYaml.Guid("52"), UnityYaml.Guid("62"), "_MainTex=" + UnityYaml.Guid("71"));
            // These three materials use the built-in shader references that the reports name as
            // Legacy Shaders/Diffuse, Legacy Shaders/Transparent/Diffuse and Standard.
            UnityYaml.Material("Assets/Mats/legacy.mat", Builtin(7), UnityYaml.Guid("63"), "_MainTex=");
            UnityYaml.Material("Assets/Mats/transparent.mat", Builtin(30), UnityYaml.Guid("64"), "_MainTex=");
            UnityYaml.Material("Assets/Mats/standard.mat", Builtin(46), UnityYaml.Guid("65"), "_MainTex=");
            // The material guids, reused in the hierarchies below as renderer materials.
            string bad = UnityYaml.Guid("61"), ok = UnityYaml.Guid("62"), legacy = UnityYaml.Guid("63"), transparent = UnityYaml.Guid("64"), standard = UnityYaml.Guid("65");
            // Spark's renderer lists ok first and bad second. The shader reports look only at the
            // first material, while the texture check finds bad on it as well.
            UnityYaml.Hierarchy(Vfx + "fx1.prefab", UnityYaml.Guid("81"), "Root", "Root/Glow:" + bad, "Root/Glow/Spark:" + ok + "," + bad);
            UnityYaml.Hierarchy("Assets/GameAssets/Resources/Prefab/p.prefab", UnityYaml.Guid("82"), "Root:" + ok, "Root/Body:" + legacy);
            // Leaf is nested under Tree, so scene reports can show one renderer under more than
            // one node.
            UnityYaml.Hierarchy("Assets/GameAssets/ExportResources/Scene/s1.unity", UnityYaml.Guid("83"), "Ground:" + legacy, "Tree:" + ok, "Tree/Leaf:" + transparent, "Rock:" + standard);
        }

        /// <summary>
        /// Returns a whole inline reference; Material copies it unchanged because it starts with
        /// "{".
        /// </summary>
        private static string Builtin(int fileId)
        {
            return "{fileID: " + fileId + ", guid: 0000000000000000f000000000000000, type: 0}";
        }

        [Fact]
        public void VfxTextureCheckListsTexturesOutsideFxresourcesWithTheirNodes()
        {
            // As the editor host does, the command stand-ins (explorer.exe) come first on PATH.
            string path = Environment.GetEnvironmentVariable("PATH");
            // SetUpPath changes the process PATH. The original value is saved above and restored
            // in finally, so later tests see the PATH they started with.
            EditorHost.Program.SetUpPath();
            try
            {
                using (var ws = new Workspace())
                {
                    Project();
                    // Captured returns the log text written while the menu ran.
                    string log = Workspace.Captured(() => Menu("Selrifen/ArtChecker/检查特效引用贴图的路径"));

                    // One line per node whose renderer uses a material with a texture outside
                    // fxresources. Both Glow and Spark are listed, even though bad is only Spark's
                    // second material. The root node is shown by the prefab's file name.
                    Assert.Equal(new[]
                    {
                        Vfx + "fx1.prefab     Assets/Art/bad.png    -----> 节点名：fx1->Glow",
                        Vfx + "fx1.prefab     Assets/Art/bad.png    -----> 节点名：fx1->Glow->Spark",
                    }, File.ReadAllLines("../CheckVfxTexPath/CheckPath.txt"));
                    // The log must say that invalid paths were found.
                    Assert.Contains("有无效路径", log);
                }
                using (var ws = new Workspace())
                {
                    // A second, separate workspace where every texture lies inside an fxresources
                    // folder.
                    UnityYaml.Shader("Assets/fx.shader", "Custom/FX", UnityYaml.Guid("51"), "_MainTex");
                    UnityYaml.Asset("Assets/fxresources/ok.png", "", UnityYaml.Guid("71"));
                    UnityYaml.Material("Assets/ok.mat", UnityYaml.Guid("51"), UnityYaml.Guid("61"), "_MainTex=" + UnityYaml.Guid("71"));
                    UnityYaml.Hierarchy(Vfx + "fx2.prefab", UnityYaml.Guid("81"), "Root:" + UnityYaml.Guid("61"));

                    string log = Workspace.Captured(() => Menu("Selrifen/ArtChecker/检查特效引用贴图的路径"));

                    Assert.Contains("检查完成，路径都有效", log);
                    // When nothing is invalid, the report folder is not even created.
                    Assert.False(Directory.Exists("../CheckVfxTexPath"));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ShaderReportsListRenderersOffTheAresShaders()
        {
            using (var ws = new Workspace())
            {
                Project();

                // Each report writes its own text file one folder above the project, and the files
                // are read back below.
                Prefab.CheckRendererWithShader();
                VFX.CheckRendererWithShader();
                VFX.CheckWithoutRGBShader();
                Scene.CheckRendererWithShader();

                string p = "Assets/GameAssets/Resources/Prefab/p.prefab", s = "Assets/GameAssets/ExportResources/Scene/s1.unity";
                Assert.Equal(new[] { p + " ----> Body ---->Legacy Shaders/Diffuse" }, File.ReadAllLines("../PrefabShaders.txt"));
                // Only the first material of a renderer counts: Spark's first one is on an Ares shader.
                Assert.Equal(new[] { Vfx + "fx1.prefab ----> Glow ---->Custom/FX" }, File.ReadAllLines("../VFXShaders.txt"));
                // Ares/Fx/Add has its _RGB twin; Custom/FX has none.
                Assert.Equal(new[] { Vfx + "fx1.prefab ----> Custom/FX" }, File.ReadAllLines("../NoRGBShader.txt"));
                // A nested renderer is listed under each of its ancestors too.
                Assert.Equal(new[]
                {
                    s + " ----> Node:Ground ---> Ground ---->Legacy Shaders/Diffuse",
                    s + " ----> Node:Tree ---> Leaf ---->Legacy Shaders/Transparent/Diffuse",
                    s + " ----> Node:Leaf ---> Leaf ---->Legacy Shaders/Transparent/Diffuse",
                    s + " ----> Node:Rock ---> Rock ---->Standard",
                }, File.ReadAllLines("../SceneShaders.txt"));
            }
        }

        [Fact]
        public void ChangeShaderWithAresShaderMovesSceneMaterialsWhoseAresShaderExists()
        {
            using (var ws = new Workspace())
            {
                Project();

                // Only scene materials are switched, and only when the matching Ares shader exists
                // in the project.
                Scene.ChangeShaderWithAresShader();

                // Legacy Shaders/Diffuse and Standard -> Ares/Scene/Diffuse (present); the transparent one's target is missing.
                Assert.Contains("guid: " + UnityYaml.Guid("56"), File.ReadAllText("Assets/Mats/legacy.mat"));
                Assert.Contains("guid: " + UnityYaml.Guid("56"), File.ReadAllText("Assets/Mats/standard.mat"));
                Assert.Contains(Builtin(30), File.ReadAllText("Assets/Mats/transparent.mat"));
                // ok.mat already uses Ares/Fx/Add (guid "52") and keeps it.
                Assert.Contains("guid: " + UnityYaml.Guid("52"), File.ReadAllText("Assets/Mats/ok.mat"));
            }
        }
    }
}
