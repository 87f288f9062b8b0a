/*
 * Runs the config, scene, GameUI and atlas/font packing jobs end to end in a scratch workspace,
 * then checks the files, bundles, hook calls and log lines they leave behind. Each test writes
 * source assets through Workspace, UnityYaml and Xlsx, triggers a menu path, and pumps
 * EditorApplication.update until PackageManager leaves the PackageRes state with an empty queue.
 * The constructor captures console output so refusal messages can be asserted, and it forces the
 * Android target. Dispose puts back each static it touched, because Register hooks, the lock file
 * and PackageManager outlive the test instance. Language tables written by the config job are read
 * back with ReadLanTable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Telnefen.DIY;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using Xunit;

namespace PackageTool.Tests
{
    /// <summary>Packing jobs: config files, scenes, GameUI and atlas/font, each from its menu item.</summary>
    public class PackingConfigSceneUiTests : IDisposable
    {
        /// <summary>
        /// Resources root; most source and expected paths in these tests are built on it.
        /// </summary>
        private const string Res = "Assets/GameAssets/Resources/";
        private readonly Workspace _ws = new Workspace();
        private readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the real console
        /// writer and build target from before the swap, ready for Dispose to restore.
        /// </summary>
        private readonly TextWriter _oldOut = Console.Out;
        private readonly BuildTarget _oldTarget = PackageManager.BuildTarget;
        /// <summary>
        /// Each Register hook set in SetUiAssets appends one line here. Tests use it to assert the
        /// arguments a hook received and, after a Clear, the exact call order.
        /// </summary>
        private readonly List<string> _hooks = new List<string>();

        public PackingConfigSceneUiTests()
        {
            Console.SetOut(_out);
            // The Android folders in the fixtures (Texture/UI/CH/Android, ImgShow/CH/Android) are
            // the ones this target is expected to pick up.
            PackageManager.BuildTarget = BuildTarget.Android;
        }

        public void Dispose()
        {
            // The hooks are static; if left set, they would keep appending to this disposed
            // instance's list during the next test.
            Register.NewPkgBeforeDealForm = null;
            Register.NewPkgBeforeDealAtlas = null;
            Register.NewPkgBeforeDealFont = null;
            Register.NewDisAtlasReference = null;
            Register.NewDisFontReference = null;
            // A lock left open would stop the next test's build from running in full, as the
            // second language build in the config test relies on.
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.BuildTarget = _oldTarget;
            Console.SetOut(_oldOut);
            _ws.Dispose();
        }

        /// <summary>Invokes the [MenuItem] method with that path, then ticks the update loop until the packing queue is done.</summary>
        private static void Menu(string path)
        {
            Workspace.Menu(path);
            RunQueue();
        }

        private static void RunQueue()
        {
            // Stops as soon as the state leaves PackageRes. The 1000-tick cap turns a stuck job
            // into an assertion failure below instead of a hang, and the null check covers a loop
            // with no handlers.
            for (int i = 0; i < 1000 && PackageManager.PackageState == PackageState.PackageRes; i++)
                EditorApplication.update?.Invoke();
            // If the cap was hit, jobs are still queued and this fails.
            Assert.Empty(PackageManager.PkgQueue);
        }

        private static string[] Bundle(string asset)
        {
            // Null means the asset got no bundle. Otherwise the entries are the asset paths in it,
            // and tests compare them with a one-element array to show the asset was bundled alone.
            var entries = Workspace.Bundle(asset);
            Assert.True(entries != null, "no bundle for " + asset);
            return entries;
        }

        private static bool HasBundle(string asset)
        {
            return Workspace.Bundle(asset) != null;
        }

        private static string Prefab(string path, string guid)
        {
            // The root object is named after the file, so GameUI/Form/UIBag.prefab gets a root
            // called UIBag; the result is used as the asset path.
            return UnityYaml.Hierarchy(path, UnityYaml.Guid(guid), Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>
        /// Layout read here: an Int32 entry count at offset 0, then for each entry a key and a
        /// value, each an Int32 byte length followed by that many UTF-16 bytes. For example, 你好 is
        /// two UTF-16 code units, so it is stored as length 4 plus 4 bytes.
        /// </summary>
        private static Dictionary<string, string> ReadLanTable(string path)
        {
            var table = new Dictionary<string, string>();
            byte[] b = File.ReadAllBytes(path);
            // Starts just past the entry count.
            int pos = 4;
            Func<string> next = () =>
            {
                int n = BitConverter.ToInt32(b, pos);
                // n counts bytes, not characters, which is what GetString's count parameter takes.
                string s = Encoding.Unicode.GetString(b, pos + 4, n);
                pos += 4 + n;
                return s;
            };
            for (int i = 0; i < BitConverter.ToInt32(b, 0); i++)
                table[next()] = next();
            return table;
        }

        private void WriteConverters()
        {
            // The row is built so each language reads differently: the config test expects 你好 to
            // map to Hello in Lan_EN, สวัสดี in Lan_TH and itself in Lan_CH. The path is relative
            // to the workspace project.
            Xlsx.WriteConverter("../../Gamedata/Locate/LanguageConverter.xlsx", new[] { "你好", "你好", "Hello", "K", "V", "สวัสดี", "J" });
            Xlsx.WriteConverter("../../Gamedata/Locate/UpdateConverter.xlsx", new[] { "更新", "更新", "Update", "K", "V", "T", "J" });
            // The tables are static and loaded once per editor session; this is the 重新加载语言文件 menu's call.
            Assert.True(LanExcelProcessor.Initialize(true));
        }

        [Fact]
        public void ConfigFilesCopiedIntoResAllAndLauncherAndLockClosed()
        {
            // The config job writes the Lan_*.bytes tables from these converters.
            WriteConverters();
            // Covers each source folder the config job handles. That includes one it must not copy
            // (Default/Scene) and platform folders it must flatten or rename.
            string[] sources =
            {
                Res + "Config/Item.bytes", "Assets/StreamingAssets/GameAssets/Resources/SceneConfig/s1.bytes",
                Res + "Default/d.txt", Res + "Default/Scene/Start.unity", Res + "Default/System/UIRoot.prefab",
                "Assets/Launcher/Resources/LauncherUI/Form/UILauncher.prefab", "Assets/Launcher/Resources/LauncherUI/Base/EN/a.png",
                "Assets/Launcher/Resources/LauncherUI/Base/CH/a.png", "Assets/Launcher/Resources/LauncherUI/Base/TH/a.png",
                "Assets/GameAssets/RawResources/shader/a.shader", Res + "MapInfo/m1.bytes", Res + "MapInfo/Minimap/MiniMapInWorldMapInfo.xml",
                Res + "Video/intro.mp4", Res + "Video/outro.mp4", Res + "Texture/UI/EN/Android/tex_logininback.jpg", Res + "Texture/UI/CH/Android/tex_logininback.jpg",
                "Assets/StreamingAssets/Default/Texture/UI/tex_default.jpg", "Assets/StreamingAssets/GameAssets/Resources/Sound/s.bytes",
                "Assets/StreamingAssets/ImgShow/CH/Android/i1.jpg", "Assets/StreamingAssets/ImgShow/TH/Android/i2.jpg",
                "Assets/Standard Assets/Effects/e.shader", Res + "proto/msg.pb",
            };
            foreach (var file in sources)
                _ws.Write(file, file);
            // Only the CH login background gets a .meta. After the CH_TH build the launcher
            // texture must be this CH file, identified by its content.
            File.WriteAllText(Res + "Texture/UI/CH/Android/tex_logininback.jpg.meta", "guid: 1");

            // Three output roots: ResAll for copied resources, the platform SubResource folder,
            // and the launcher project.
            string resAll = PackageManager.GetSubResourceResAllPath() + "/GameAssets/Resources/";
            string sub = "../SubResource/" + PackageManager.GetSubResPlatformDir() + "/";
            string launcher = "../Launcher/Assets/GameAssets/";
            Menu("PackageTool/打包配置文件/EN");
            Assert.Equal("Hello", ReadLanTable(resAll + "Config/Lan_EN.bytes")["你好"]);
            Assert.True(File.Exists(launcher + "Resources/LauncherUI/Base/EN/a.png"));
            // The job has closed its lock by the time the queue is done.
            Assert.False(File.Exists(PackageLocker.LockFilePath));

            // A second language build runs in full only because the first closed its lock.
            Menu("PackageTool/打包配置文件/CH_TH");
            Assert.Equal("สวัสดี", ReadLanTable(resAll + "Config/Lan_TH.bytes")["你好"]);
            Assert.Equal("你好", ReadLanTable(resAll + "Config/Lan_CH.bytes")["你好"]);
            foreach (var file in new[] { "Config/Item.bytes", "SceneConfig/s1.bytes", "Default/d.txt", "Default/System/UIRoot.prefab",
                "MapInfo/m1.bytes", "MapInfo/Minimap/MiniMapInWorldMapInfo.xml", "Video/intro.mp4", "Video/outro.mp4", "Sound/s.bytes", "proto/msg.pb" })
                Assert.True(File.Exists(resAll + file), file);
            // Scenes under Default are excluded from the config copy.
            Assert.False(File.Exists(resAll + "Default/Scene/Start.unity"));
            // The EN launcher image copied by the first build is gone after the CH_TH build, so
            // the launcher holds only the current languages' Base folders.
            Assert.False(File.Exists(launcher + "Resources/LauncherUI/Base/EN/a.png"));
            foreach (var file in new[] { "Resources/LauncherUI/Form/UILauncher.prefab", "Resources/LauncherUI/Base/CH/a.png", "Resources/LauncherUI/Base/TH/a.png",
                "Resources/Default/System/UIRoot.prefab", "RawResources/shader/a.shader" })
                Assert.True(File.Exists(launcher + file), file);
            Assert.True(File.Exists("../Launcher/Assets/Standard Assets/Effects/e.shader"));
            // The CH login background lands in SubResource as tex_launcher.jpg.
            Assert.Equal(Res + "Texture/UI/CH/Android/tex_logininback.jpg", File.ReadAllText(sub + "Default/Texture/UI/tex_launcher.jpg"));
            Assert.True(File.Exists(sub + "Default/Texture/UI/tex_default.jpg"));
            // The Android level is dropped, so ImgShow/CH/Android/i1.jpg ends up as
            // ImgShow/CH/i1.jpg.
            Assert.True(File.Exists(sub + "ImgShow/CH/i1.jpg") && File.Exists(sub + "ImgShow/TH/i2.jpg"));
            Assert.False(File.Exists(PackageLocker.LockFilePath));
        }

        [Fact]
        public void ScenesBundledAndDefaultSceneKeepsOnlyUpdateRoots()
        {
            const string scenes = "Assets/GameAssets/ExportResources/Scene/";
            UnityYaml.Hierarchy(scenes + "map2.unity", UnityYaml.Guid("a1"), "Light");
            UnityYaml.Hierarchy(scenes + "Map1/map1.unity", UnityYaml.Guid("a2"), "Terrain");
            // A leftover manifest in the output Scene folder; the scene job is expected to delete
            // it.
            string stale = BasePkg.OutPath + "GameAssets/Resources/Scene/old.unity3d.manifest";
            _ws.Write(stale, "old");

            Menu("PackageTool/打包场景");
            // Each scene, including one in a subfolder, gets a bundle of its own.
            Assert.Equal(new[] { scenes + "map2.unity" }, Bundle(scenes + "map2.unity"));
            Assert.Equal(new[] { scenes + "Map1/map1.unity" }, Bundle(scenes + "Map1/map1.unity"));
            // Traced mapping: GameAssets/ExportResources/Scene/map2.unity is saved as
            // ResAll/GameAssets/Resources/Scene/map2.unity3d. ExportResources becomes Resources
            // and the extension becomes unity3d.
            Assert.EndsWith("ResAll/GameAssets/Resources/Scene/map2.unity3d", PackageUtils.GetSavePath("GameAssets/ExportResources/Scene/map2.unity", BasePkg.OutPath));
            Assert.False(File.Exists(stale));

            const string defaults = Res + "Default/Scene/";
            // Start mixes [UpdateRoot] roots with a plain root that has a child. The default-scene
            // job must strip Junk and its child from Start.
            UnityYaml.Hierarchy(defaults + "Start.unity", UnityYaml.Guid("a3"), "[UpdateRoot]Cam", "Junk", "Junk/Child", "[UpdateRoot]UI");
            UnityYaml.Hierarchy(defaults + "Login.unity", UnityYaml.Guid("a4"), "[UpdateRoot]Cam", "Junk");
            Menu("PackageTool/打包默认场景");
            string start = File.ReadAllText(defaults + "Start.unity");
            Assert.Contains("[UpdateRoot]Cam", start);
            Assert.Contains("[UpdateRoot]UI", start);
            Assert.DoesNotContain("Junk", start);
            Assert.DoesNotContain("Child", start);
            // Login keeps its Junk root yet is still bundled, so the stripping applies to Start
            // alone.
            Assert.Contains("Junk", File.ReadAllText(defaults + "Login.unity"));
            Assert.Equal(new[] { defaults + "Start.unity" }, Bundle(defaults + "Start.unity"));
            Assert.True(HasBundle(defaults + "Login.unity"));
        }

        private void SetUiAssets()
        {
            Prefab(Res + "GameUI/Form/UIBag.prefab", "b1");
            Prefab(Res + "GameUI/Form/Sub/UIShop.prefab", "b2");
            Prefab(Res + "GameUI/Base/Atlas/Bag/Bag.prefab", "b3");
            Prefab(Res + "GameUI/Base/Font/UINewMainFont.prefab", "b4");
            // Each hook appends its kind and arguments to _hooks, which is how tests see which
            // paths reached which hook.
            Register.NewDisAtlasReference = p => { _hooks.Add("disAtlas " + p); return true; };
            Register.NewDisFontReference = p => { _hooks.Add("disFont " + p); return false; };
            Register.NewPkgBeforeDealForm = (p, table, font) =>
            {
                // Logs - when no language table is passed, otherwise the table's value for 你好, so
                // the EN build shows Hello.
                _hooks.Add("form " + p + " " + (table == null ? "-" : table["你好"]) + " " + font.name);
                return true;
            };
            Register.NewPkgBeforeDealAtlas = (p, lan) => { _hooks.Add("atlas " + p + " " + lan); return false; };
            Register.NewPkgBeforeDealFont = (p, lan, f) => { _hooks.Add("font " + p + " " + lan); return true; };
        }

        [Fact]
        public void GameUIAndAtlasFontCopiedPerLanguageHandedToHooksAndBundled()
        {
            WriteConverters();
            SetUiAssets();
            // The font prefab is paired with a ttf under its language's Local folder; EN and CH
            // have one here.
            _ws.Write("Assets/GameAssets/RawResources/uinew/Local/EN/Fonts/UINewMainFont.ttf", "ttf");
            _ws.Write("Assets/GameAssets/RawResources/uinew/Local/CH/Fonts/UINewMainFont.ttf", "ttf");

            Menu("PackageTool/打包GameUI/EN");
            // GameUI is copied per language into GameUI_EN, and the bundles are made from the
            // copies.
            string en = Res + "GameUI_EN/";
            foreach (var asset in new[] { "Form/UIBag.prefab", "Form/Sub/UIShop.prefab", "Base/Atlas/Bag/Bag.prefab", "Base/Font/UINewMainFont.prefab" })
                Assert.Equal(new[] { en + asset }, Bundle(en + asset));
            // The dis hooks receive the original GameUI paths, while the deal hooks receive the
            // GameUI_EN copies.
            Assert.Contains("disAtlas " + Res + "GameUI/Base/Atlas/Bag/Bag.prefab", _hooks);
            Assert.Contains("disFont " + Res + "GameUI/Base/Font/UINewMainFont.prefab", _hooks);
            // The form hook got the EN table, where 你好 maps to Hello, and a font object named
            // after the font prefab.
            Assert.Contains("form " + en + "Form/UIBag.prefab Hello UINewMainFont", _hooks);
            Assert.Contains("atlas " + en + "Base/Atlas/Bag/Bag.prefab EN", _hooks);
            Assert.Contains("font " + en + "Base/Font/UINewMainFont.prefab EN", _hooks);

            // Cleared so the next assertion checks the AtlasFont job's calls alone and in order.
            _hooks.Clear();
            Menu("PackageTool/打包AtlasFont/CH");
            string ch = Res + "GameUI_CH/";
            Assert.True(HasBundle(ch + "Base/Atlas/Bag/Bag.prefab") && HasBundle(ch + "Base/Font/UINewMainFont.prefab"));
            // AtlasFont copies only the Base atlases and fonts; no forms are copied.
            Assert.False(File.Exists(ch + "Form/UIBag.prefab"));
            // Exactly one atlas call, then one font call; this job calls neither the dis hooks nor
            // the form hook.
            Assert.Equal(new[] { "atlas " + ch + "Base/Atlas/Bag/Bag.prefab CH", "font " + ch + "Base/Font/UINewMainFont.prefab CH" }, _hooks);
        }

        [Fact]
        public void FormUnderAnotherLanguagesFolderIsRefused()
        {
            SetUiAssets();
            // One form sits in another language's copy folder, the other in the CH folder.
            string other = Prefab(Res + "GameUI_EN/Form/UIBag.prefab", "c1");
            string own = Prefab(Res + "GameUI_CH/Form/UIShop.prefab", "c2");
            // The queue is built by hand here rather than through a menu, so the state is reset
            // first.
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage("CH");
            // Queues both paths in a single NewGameUI job for language CH.
            PackageManager.AddResource(NewGameUI.CreateIns(new List<string> { other, own }));
            PackageManager.Start();
            RunQueue();

            // The refusal goes to the console, which the constructor redirected into _out.
            Assert.Contains("选中资源错误，本资源不能出其他语言的资源文件！！ " + other, _out.ToString());
            Assert.False(HasBundle(other));
            // The foreign form is skipped, while the CH form is still bundled on its own.
            Assert.Equal(new[] { own }, Bundle(own));
            // Neither form reached the form hook.
            Assert.DoesNotContain(_hooks, h => h.StartsWith("form "));
        }

        [Fact]
        public void FontWithoutLocalisedTtfIsLeftOutAndLogged()
        {
            SetUiAssets();
            // Only the CH ttf exists, so the TH build has no localised font.
            _ws.Write("Assets/GameAssets/RawResources/uinew/Local/CH/Fonts/UINewMainFont.ttf", "ttf");

            Menu("PackageTool/打包AtlasFont/TH");
            string th = Res + "GameUI_TH/";
            Assert.True(HasBundle(th + "Base/Atlas/Bag/Bag.prefab"));
            // The font prefab is left out of the TH build, while the atlas is still bundled.
            Assert.False(HasBundle(th + "Base/Font/UINewMainFont.prefab"));
            Assert.DoesNotContain(_hooks, h => h.StartsWith("font "));
            // The absent ttf path is written to the SubResource log file.
            Assert.Contains("没有找到默认字体 Assets/GameAssets/RawResources/uinew/Local/TH/Fonts/UINewMainFont.ttf", File.ReadAllText("../SubResource/Log.txt"));
        }
    }
}
