/*
 * Exercises the packing jobs for player animations, textures, prefabs, VFX, timelines, shaders,
 * the selection and list files. xUnit makes a new instance per test, so each test gets its own
 * Workspace and the constructor's CreateScriptableObject hook, which turns a prefab into a
 * GameData asset holding the prefab's name. Dispose clears the hooks, build state, selection,
 * update callback and lock, then disposes the workspace. Tests write assets with File1, Go and
 * Anim and start a job with Workspace.Menu or a packer call. They finish it with Workspace.Run and
 * inspect the results through Bundle, Manifest, AllBundles and the two Keys readers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Telnefen.DIY;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using Xunit;
using Texture = Telnefen.Package.Texture;

namespace PackageTool.Tests
{
    /// <summary>The packing jobs for animations, textures, models, VFX, timelines, shaders, selections and list files.</summary>
    public sealed class PackingAssetTests : IDisposable
    {
        private const string Res = "Assets/GameAssets/Resources/";
        private const string Raw = "Assets/GameAssets/RawResources/";
        private readonly Workspace _ws = new Workspace();

        /// <summary>The game's data object its hook makes from a prefab.</summary>
        public class GameData : ScriptableObject
        {
            /// <summary>
            /// Filled with the prefab's name, which the saved asset then shows as "source: hero".
            /// </summary>
            public string source;
        }

        public PackingAssetTests()
        {
            Directory.CreateDirectory("../SubResource");
            // The GameData instance is the first element of the returned array and the second is
            // null; flag and temp are not used.
            Register.CreateScriptableObject = (go, flag, temp) =>
            {
                var so = ScriptableObject.CreateInstance<GameData>();
                so.source = go.name;
                return new object[] { so, null };
            };
        }

        public void Dispose()
        {
            // Static hooks and PackageManager state outlive this instance, so they are cleared
            // here before the next test runs.
            Register.CreateScriptableObject = null;
            Register.NewPkgBeforeDealAtlas = null;
            Register.NewCheckUITexture = null;
            PackageManager.Reset();
            PackageManager.BuildTarget = BuildTarget.NoTarget;
            EditorApplication.update = null;
            Selection.objects = null;
            PackageLocker.CloseLockFile(true);
            _ws.Dispose();
        }

        // ---- helpers ----


        private static string[] Bundle(string asset)
        {
            // Returns the assets in the bundle built for an asset, or null when none was built;
            // the tests' Assert.Null checks rely on that.
            return Workspace.Bundle(asset);
        }

        private static string Manifest(string asset)
        {
            // The manifest sits beside the bundle, at its save path under BasePkg.OutPath plus
            // .manifest. The tests search it for compression and target text.
            return File.ReadAllText(PackageUtils.GetSavePath(PackageUtils.FormatAssetPath(asset), BasePkg.OutPath) + ".manifest");
        }

        private static string[] AllBundles()
        {
            // Returns an empty list rather than throwing when the output folder is missing.
            return Directory.Exists("../SubResource") ? Directory.GetFiles("../SubResource", "*.unity3d", SearchOption.AllDirectories) : new string[0];
        }

        private string File1(string path, string text = "bytes")
        {
            // Returns the path, so a file can be written and used in one expression.
            _ws.Write(path, text);
            return path;
        }

        private static string Go(string path)
        {
            // The GUID is the hex of the path's hash, so one path keeps one GUID within a run. The
            // object is named after the file.
            return UnityYaml.Hierarchy(path, UnityYaml.Guid(Math.Abs(path.GetHashCode()).ToString("x")), Path.GetFileNameWithoutExtension(path));
        }

        /// <summary>A clip with float curves "attribute|path|classID|time:value,time:value".</summary>
        private static string Anim(string path, params string[] curves)
        {
            // Writes a text-serialized AnimationClip: a header with the file's name, then one
            // m_EditorCurves entry per spec.
            var text = new StringBuilder("%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n--- !u!74 &7400000\nAnimationClip:\n  m_Name: " + Path.GetFileNameWithoutExtension(path) + "\n  m_Legacy: 0\n  m_EditorCurves:\n");
            foreach (var c in curves)
            {
                // p[0] is the attribute, p[1] the path, p[2] the classID and p[3] the keys.
                // "m_LocalScale.x|Bip|4|0:1,0.4:1.04" gives two keys, (0, 1) and (0.4, 1.04), each
                // with flat tangents.
                var p = c.Split('|');
                text.Append("  - curve:\n      serializedVersion: 2\n      m_Curve:\n");
                foreach (var k in p[3].Split(','))
                    text.Append("      - serializedVersion: 3\n        time: " + k.Split(':')[0] + "\n        value: " + k.Split(':')[1] + "\n        inSlope: 0\n        outSlope: 0\n        tangentMode: 0\n        weightedMode: 0\n        inWeight: 0.33333334\n        outWeight: 0.33333334\n");
                text.Append("      m_PreInfinity: 2\n      m_PostInfinity: 2\n    attribute: " + p[0] + "\n    path: " + p[1] + "\n    classID: " + p[2] + "\n    script: {fileID: 0}\n");
            }
            // Saved as an asset with a GUID from the path's hash, the same way Go does it.
            return UnityYaml.Asset(path, text.ToString(), UnityYaml.Guid(Math.Abs(path.GetHashCode()).ToString("x")));
        }

        /// <summary>"time:value" of each key of one curve as a saved .anim file holds it; null when the curve is not there.</summary>
        private static string Keys(string animFile, string attribute)
        {
            // Splits the file at each curve entry and takes the first whose attribute line matches
            // exactly; the trailing newline stops m_LocalPosition.x from matching a longer name.
            // Times and values are then paired by position.
            string curve = Regex.Split(File.ReadAllText(animFile), @"\n  - curve:").FirstOrDefault(c => c.Contains("attribute: " + attribute + "\n"));
            if (curve == null)
                return null;
            var t = Regex.Matches(curve, @"time: (\S+)").Select(m => m.Groups[1].Value).ToList();
            var v = Regex.Matches(curve, @"\bvalue: (\S+)").Select(m => m.Groups[1].Value).ToList();
            return string.Join(",", t.Select((x, i) => x + ":" + v[i]));
        }

        private static string Keys(AnimationClip clip, string attribute)
        {
            var binding = AnimationUtility.GetCurveBindings(clip).Where(b => b.propertyName == attribute).ToList();
            if (binding.Count == 0)
                return null;
            // "R" gives a float's shortest round-trip text, so 0.004f prints as 0.004 and matches
            // the file-based form.
            return string.Join(",", AnimationUtility.GetEditorCurve(clip, binding[0]).keys.Select(k => k.time.ToString("R") + ":" + k.value.ToString("R")));
        }

        /// <summary>
        /// Five keys on one bone's x position, shared by the animation tests. The key at 0.1 lies
        /// on the line from 0 to 0.2, and 1.23456 has more than three decimals.
        /// </summary>
        private const string RunCurves = "m_LocalPosition.x|Bip|4|0:0,0.1:0.004,0.2:0.008,0.3:0.5,0.4:1.23456";

        // ---- job 4: player animations ----

        [Fact]
        public void PlayerAnimationsAreTrimmedSkipClipsOnlyCompressedAndAllBundled()
        {
            // run has scale curves inside and outside the band, and dujie05 is expected to be
            // rounded but not trimmed. The player_3 clip is expected not to be saved.
            Anim(Raw + "player/player_0/animation/run.anim", RunCurves,
                "m_LocalScale.x|Bip|4|0:1,0.4:1.04", "m_LocalScale.y|Bip|4|0:1,0.4:0.9");
            Anim(Raw + "player/player_0/animation/dujie05.anim", "m_LocalPosition.x|Bip|4|0:0,0.1:0.0041234,0.2:0.0082,0.4:1");
            Anim(Raw + "player/player_1/animation/idle.anim", "m_LocalPosition.y|Bip|4|0:0,1:2");
            Anim(Raw + "player/player_3/animation/lost.anim", "m_LocalPosition.y|Bip|4|0:0,1:2");

            Workspace.Menu("PackageTool/打包玩家动作");
            Workspace.Run();

            string out0 = Res + "Animation/player/player_0/animation/";
            // The key at 0.1 is dropped, the others are kept, and 1.23456 rounds to 1.235. Scale x
            // (1 to 1.04) is removed while scale y (1 to 0.9) stays.
            Assert.Equal("0:0,0.2:0.008,0.3:0.5,0.4:1.235", Keys(out0 + "player_0_run.anim", "m_LocalPosition.x"));
            Assert.Null(Keys(out0 + "player_0_run.anim", "m_LocalScale.x"));
            Assert.Equal("0:1,0.4:0.9", Keys(out0 + "player_0_run.anim", "m_LocalScale.y"));
            // Keys are rounded to three decimals, 0.0041234 to 0.004 and 0.0082 to 0.008, but no
            // key is removed.
            Assert.Equal("0:0,0.1:0.004,0.2:0.008,0.4:1", Keys(out0 + "player_0_dujie05.anim", "m_LocalPosition.x"));
            // Each saved clip gets a bundle of its own, named with its folder prefix, as in
            // player_0_run.anim.
            foreach (var saved in new[] { out0 + "player_0_run.anim", out0 + "player_0_dujie05.anim", Res + "Animation/player/player_1/animation/player_1_idle.anim" })
                Assert.Equal(new[] { saved }, Bundle(saved));
            Assert.False(File.Exists(Res + "Animation/player/player_3/animation/player_3_lost.anim"));
        }

        [Fact]
        public void TrimKeepsPeaksAndMovesPastTheToleranceAndScalesOutsideTheBand()
        {
            // Expected outcomes: position x keeps its 0.011 step, while rotation x with the same
            // numbers loses the middle key. Position y loses the 0.2 key, and scale x within 0.95
            // to 1.05 goes away while scale z at 0.94 stays. Euler angles are untouched, and
            // m_IsActive keeps every key but rounds the tiny values to 0.
            string path = Anim(Raw + "clip.anim",
                "m_LocalPosition.x|Bip|4|0:0,1:0.011,2:0.011",
                "m_LocalRotation.x|Bip|4|0:0,1:0.011,2:0.011",
                "m_LocalPosition.y|Bip|4|0:0,0.1:0.005,0.2:0,0.3:0",
                "m_LocalScale.x|Bip|4|0:1,1:1.05,2:0.95",
                "m_LocalScale.z|Bip|4|0:1,1:0.94",
                "localEulerAnglesRaw.y|Bip|4|0:0,1:45,2:90",
                "m_IsActive||1|0:0,1:0.00012,2:0.00024,3:1");
            var clip = AssetDatabase.LoadAssetAtPath<AnimationClip>(path);
            var trimmed = AnimEventTool.TrimAnimationClip(clip);

            Assert.Equal("0:0,1:0.011,2:0.011", Keys(trimmed, "m_LocalPosition.x"));
            Assert.Equal("0:0,2:0.011", Keys(trimmed, "m_LocalRotation.x"));
            Assert.Equal("0:0,0.1:0.005,0.3:0", Keys(trimmed, "m_LocalPosition.y"));
            Assert.Null(Keys(trimmed, "m_LocalScale.x"));
            Assert.Equal("0:1,1:0.94", Keys(trimmed, "m_LocalScale.z"));
            Assert.Equal("0:0,1:45,2:90", Keys(trimmed, "localEulerAnglesRaw.y"));
            Assert.Equal("0:0,1:0,2:0,3:1", Keys(trimmed, "m_IsActive"));
            // A clip with no curves gives null.
            Assert.Null(AnimEventTool.TrimAnimationClip(new AnimationClip()));
        }

        // ---- job 9: Register.SetBuildTarget ----

        [Fact]
        public void WindowsTargetCopiesClipsUntrimmedAndPacksItsVariantInsteadOfTheCommonFile()
        {
            // Read before the target changes; it is expected to sit under ../SubResource/.
            string outPath = BasePkg.OutPath;
            Anim(Raw + "player/player_0/animation/run.anim", RunCurves);
            string common = File1(Res + "Texture/Icon/a.png"), variant = File1(Res + "Texture/Icon/Windows/a.png");
            string other = File1(Res + "Texture/Icon/Android/b.png"), plain = File1(Res + "Texture/Icon/c.png");

            // The target is also stored in PlayerPrefs under BuildTarget as its integer value.
            Register.SetBuildTarget(BuildTarget.StandaloneWindows);
            Assert.Equal((int)BuildTarget.StandaloneWindows, PlayerPrefs.GetInt("BuildTarget", 0));
            Workspace.Menu("PackageTool/打包玩家动作");
            Workspace.Run();
            // For Windows, a.png is packed from its Windows variant, the Android-only b.png is
            // left out, and c.png, which has no variant, is packed as itself.
            PackageManager.AddResource(Texture.CreateIns(new List<string> { variant, common, other, plain }));
            PackageManager.Start();
            Workspace.Run();

            string saved = Res + "Animation/player/player_0/animation/player_0_run.anim";
            // The clip is copied with every key unchanged, so the Windows target skips trimming
            // and rounding.
            Assert.Equal("0:0,0.1:0.004,0.2:0.008,0.3:0.5,0.4:1.23456", Keys(saved, "m_LocalPosition.x"));
            Assert.Equal(new[] { saved }, Bundle(saved));
            Assert.Equal(new[] { variant }, Bundle(common));
            Assert.Equal(new[] { plain }, Bundle(plain));
            Assert.Null(Bundle(Res + "Texture/Icon/b.png"));
            Assert.Contains("BuildTarget: StandaloneWindows", Manifest(plain));
            Assert.StartsWith("../SubResource/", outPath);
        }

        // ---- job 5: textures ----

        [Fact]
        public void TexturesPackEachFolderAndTheirLanguageAndVfxTexturesGoToSharedAndLanguageBundles()
        {
            // The EN and CH copies of bg.png and of the VFX word image serve the EN run, which is
            // expected to leave the CH ones out.
            string icon = File1(Res + "Texture/Icon/a.png"), en = File1(Res + "Texture/UI/EN/bg.png");
            File1(Res + "Texture/UI/CH/bg.png");
            // Texture/VFX is not packed by the Texture job. VFX textures come from RawResources
            // and go to vfx.unity3d for shared files and to vfx_en.unity3d for local/en ones.
            File1(Res + "Texture/VFX/fx.png");
            string glow = File1(Raw + "vfx/fxresources/texture/glow.png");
            string word = File1(Raw + "vfx/fxresources/texture/local/en/word.png");
            File1(Raw + "vfx/fxresources/texture/local/ch/word.png");

            Workspace.Menu("PackageTool/打包Texture/EN");
            Workspace.Run();
            Workspace.Menu("PackageTool/打包VFXTexture/EN");
            Workspace.Run();

            Assert.Equal(new[] { icon }, Bundle(icon));
            Assert.Equal(new[] { en }, Bundle(en));
            Assert.Null(Bundle(Res + "Texture/UI/CH/bg.png"));
            Assert.Null(Bundle(Res + "Texture/VFX/fx.png"));
            Assert.Equal(new[] { glow }, Bundle(Res + "Texture/VFX/vfx.unity3d"));
            Assert.Equal(new[] { word }, Bundle(Res + "Texture/VFX/vfx_en.unity3d"));
            Assert.Null(Bundle(Res + "Texture/VFX/vfx_ch.unity3d"));

            // A bundle that fails to build ends the job in error, not as finished.
            Workspace.Menu("PackageTool/打包Texture/EN");
            // One update step starts the job, so deleting the icon afterwards makes its bundle
            // fail mid-job.
            EditorApplication.update();
            File.Delete(icon);
            Workspace.Run();
            Assert.Equal(PackageState.Error, PackageManager.PackageState);
        }

        // ---- job 6: models, VFX, timelines, shaders ----

        [Fact]
        public void PrefabsVfxAndTimelinesAreBundledAsTheirScriptableObjectsAndShadersAsTopLevelPrefabs()
        {
            // Prefab, VFX and timeline bundles hold the Temp/<name>_ScriptableObject.asset made by
            // the hook, not the prefab. Only the top-level ShaderFactory prefab becomes a shader
            // bundle.
            string hero = Go(Res + "Prefab/Role/hero.prefab"), fx = Go(Res + "VFX/fx_hit.prefab");
            string intro = Go(Res + "TimeLine/intro.prefab"), factory = Go(Res + "Shader/ShaderFactory.prefab");
            Go(Res + "Shader/Sub/inner.prefab");
            // Files that do not parse as prefabs are logged with the job's own message and get no
            // bundle.
            File1(Res + "Prefab/Role/broken.prefab", "not a prefab");
            File1(Res + "VFX/fx_bad.prefab", "not a prefab");

            string log = Workspace.Captured(() =>
            {
                foreach (var job in new[] { "模型", "VFX", "TimeLine", "Shader" })
                {
                    Workspace.Menu("PackageTool/打包" + job);
                    Workspace.Run();
                }
            });

            Assert.Equal(new[] { Res + "Prefab/Role/Temp/hero_ScriptableObject.asset" }, Bundle(hero));
            Assert.Contains("source: hero", File.ReadAllText(Res + "Prefab/Role/Temp/hero_ScriptableObject.asset"));
            Assert.Equal(new[] { Res + "VFX/Temp/fx_hit_ScriptableObject.asset" }, Bundle(fx));
            Assert.Equal(new[] { Res + "TimeLine/Temp/intro_ScriptableObject.asset" }, Bundle(intro));
            // Prefab and VFX bundles use chunk-based compression; the timeline bundle from this
            // job does not.
            Assert.Contains("ChunkBasedCompression", Manifest(hero));
            Assert.Contains("ChunkBasedCompression", Manifest(fx));
            Assert.DoesNotContain("ChunkBasedCompression", Manifest(intro));
            Assert.Contains("加载Prefab失败： " + Res + "Prefab/Role/broken.prefab", log);
            Assert.Contains("加载资源失败： :" + Res + "VFX/fx_bad.prefab", log);
            Assert.Null(Bundle(Res + "Prefab/Role/broken.prefab"));
            Assert.Null(Bundle(Res + "VFX/fx_bad.prefab"));
            Assert.Equal(new[] { factory }, Bundle(factory));
            Assert.Null(Bundle(Res + "Shader/Sub/inner.prefab"));
        }

        // ---- job 7: the selection ----

        [Fact]
        public void SelectionIsSortedIntoThePackersAndNothingSelectedPacksNothing()
        {
            var checkedUI = new List<string>();
            // Records each UI texture the selection passes through the check and lets it through.
            Register.NewCheckUITexture = f => { checkedUI.Add(f); return true; };
            // With nothing selected, the job builds no bundles.
            Workspace.Menu("PackageTool/打包选中的资源/CH");
            Workspace.Run();
            Assert.Empty(AllBundles());

            string hero = Go(Res + "Prefab/Role/hero.prefab");
            Anim(Raw + "player/player_0/animation/run.anim", RunCurves);
            string ui = File1(Res + "Texture/UI/CH/bg.png"), plain = File1(Res + "Config/a.txt");
            File1(Res + "Config/Tool.cs");
            string factory = Go(Res + "Shader/ShaderFactory.prefab"), fx = Go(Res + "VFX/fx.prefab"), intro = Go(Res + "TimeLine/intro.prefab");
            File1(Res + "Shader/a.shader", "Shader \"A\" { }");
            // The selection holds a folder, a raw clip, a UI texture, a config folder, three
            // prefabs and a shader file. Folders are expanded, the raw clip goes through the
            // animation job to its saved copy, and only the UI texture reaches the check hook.
            Selection.objects = new[] { Res + "Prefab", Raw + "player/player_0/animation/run.anim", ui, Res + "Config", factory, fx, intro, Res + "Shader/a.shader" }
                .Select(AssetDatabase.LoadMainAssetAtPath).ToArray();

            Workspace.Menu("PackageTool/打包选中的资源/EN");
            Workspace.Run();

            string clip = Res + "Animation/player/player_0/animation/player_0_run.anim";
            Assert.Equal(new[] { Res + "Prefab/Role/Temp/hero_ScriptableObject.asset" }, Bundle(hero));
            Assert.Equal(new[] { clip }, Bundle(clip));
            Assert.Equal(new[] { ui }, Bundle(ui));
            Assert.Equal(new[] { ui }, checkedUI);
            Assert.Equal(new[] { plain }, Bundle(plain));
            Assert.Equal(new[] { factory }, Bundle(factory));
            Assert.Equal(new[] { Res + "VFX/Temp/fx_ScriptableObject.asset" }, Bundle(fx));
            Assert.Equal(new[] { Res + "TimeLine/Temp/intro_ScriptableObject.asset" }, Bundle(intro));
            // Seven bundles: hero, clip, bg.png, a.txt, factory, fx and intro, so Tool.cs and
            // a.shader add none of their own.
            Assert.Equal(7, AllBundles().Length);
        }

        // ---- job 8: a list file of changed paths ----

        [Fact]
        public void ListFileMapsAtlasImagesAndShaderFilesPacksEachOnceAndTakesTheCodeBranch()
        {
            // The hook answers false for every path.
            Register.NewPkgBeforeDealAtlas = (path, lan) => false;
            string icon = File1(Res + "Texture/Icon/a.png"), factory = Go(Res + "Shader/ShaderFactory.prefab");
            Go(Res + "GameUI/Base/Atlas/Bag/Bag_icon01.prefab");
            File1(Res + "Config/c.bytes");
            string root = "D:/proj/Client/Main/";
            // The icon appears as a backslash path, a slash path and a .meta, which must map to
            // one package. a.shader and b.mat go to ShaderFactory, and the local CH atlas image
            // goes to its GameUI_CH atlas prefab. The blank line, Config/c.bytes and the
            // Gamedata/Other workbook add no bundle.
            File.WriteAllLines("../list.txt", new[]
            {
                root.Replace('/', '\\') + (Res + "Texture/Icon/a.png").Replace('/', '\\'), root + Res + "Texture/Icon/a.png",
                root + Res + "Texture/Icon/a.png.meta", "", root + Res + "Shader/a.shader", root + Res + "Shader/b.mat",
                root + Res + "Config/c.bytes", root + Raw + "uinew/Local/CH/Atlas/Bag_icon01.png", "D:/proj/Gamedata/Other/x.xlsx",
            });

            string log = Workspace.Captured(() =>
            {
                // The first call runs with no chosen file and only logs its not-found message.
                Workspace.Menu("PackageTool/打包选择一个列表文件/CH");
                Workspace.Run();
                EditorUtility.NextOpenFilePath = Path.GetFullPath("../list.txt");
                Workspace.Menu("PackageTool/打包选择一个列表文件/CH");
                Workspace.Run();
            });

            Assert.Contains("没有找到文本文件", log);
            Assert.Single(Regex.Matches(log, "start pkg: " + icon));
            Assert.Equal(new[] { icon }, Bundle(icon));
            Assert.Equal(new[] { factory }, Bundle(factory));
            Assert.Equal(new[] { Res + "GameUI_CH/Base/Atlas/Bag/Bag_icon01.prefab" }, Bundle(Res + "GameUI_CH/Base/Atlas/Bag/Bag_icon01.prefab"));
            Assert.Equal(3, AllBundles().Length);
            // None of these paths takes the code branch.
            Assert.DoesNotContain("开始需要打代码", log);

            // A code or config change takes the code build first; the lock records it as done, as a resumed build would.
            foreach (var line in new[] { root + "Assets/Lua/a.lua", "D:/proj/Gamedata/Config/item.xlsx" })
            {
                // A Lua file under Assets and a workbook under Gamedata/Config each take the code
                // branch.
                File.WriteAllLines("../list.txt", new[] { line });
                PackageLocker.WritePkgProgress<CodeAndDllPackage>();
                EditorUtility.NextOpenFilePath = Path.GetFullPath("../list.txt");
                Assert.Contains("开始需要打代码", Workspace.Captured(() => { Workspace.Menu("PackageTool/打包选择一个列表文件/CH"); Workspace.Run(); }));
            }
        }

        // ---- job 9: the single-file and list calls ----

        [Fact]
        public void PackageOneAndListCallsBundleTheirFilesAndRoundAnimRoundsNumbers()
        {
            string hero = Go(Res + "Prefab/Role/hero.prefab"), fx = Go(Res + "VFX/fx.prefab");
            string a = Go(Res + "TimeLine/a.prefab"), b = Go(Res + "TimeLine/b.prefab");
            string factory = Go(Res + "Shader/ShaderFactory.prefab");
            string raw = Anim(Raw + "player/player_0/animation/run.anim", RunCurves, "m_LocalPosition.y|Bip|4|0:19.999998,0.1:-9.9996");
            string clip = Res + "Animation/player/player_0/animation/player_0_run.anim";

            // Each single-file or list call is finished by Run before the next one starts.
            Prefab.PackageOne(hero);
            Workspace.Run();
            VFX.PackageOne(fx, "CH");
            Workspace.Run();
            TimeLine.PackageList(new List<string> { a, b });
            Workspace.Run();
            ShaderPackage.PackageOne(factory, "CH");
            Workspace.Run();
            PlayerAnimClip.Package(new List<string> { clip });
            Workspace.Run();

            Assert.Equal(new[] { Res + "Prefab/Role/Temp/hero_ScriptableObject.asset" }, Bundle(hero));
            Assert.Equal(new[] { Res + "VFX/Temp/fx_ScriptableObject.asset" }, Bundle(fx));
            // a and b go through one list call: b's bundle holds its data asset, and a's manifest
            // shows chunk compression.
            Assert.Equal(new[] { Res + "TimeLine/Temp/b_ScriptableObject.asset" }, Bundle(b));
            Assert.Contains("ChunkBasedCompression", Manifest(a));
            Assert.Equal(new[] { factory }, Bundle(factory));
            Assert.Equal(new[] { clip }, Bundle(clip));

            // The list call tells whether all its batches built; a later batch does not hide a failed one.
            string c1 = File1(Res + "Config/c1.txt"), c2 = File1(Res + "Config/c2.txt");
            // Returns true when its one file builds.
            Assert.True(PackageUtils.BuildAssetBundle(new List<string> { c1 }, BasePkg.OutPath, PackageManager.BuildTarget));
            Assert.Equal(new[] { c1 }, Bundle(c1));
            // none.txt does not exist, so the result is false even though c1 and c2 after it do
            // exist.
            Assert.False(PackageUtils.BuildAssetBundle(new List<string> { Res + "Config/none.txt", c1, c2 }, BasePkg.OutPath, PackageManager.BuildTarget, 1));

            // Numbers are read and written with a point whatever the editor's locale.
            var culture = CultureInfo.CurrentCulture;
            // German uses a comma as the decimal separator, so RoundAnim must not take its number
            // format from the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(AnimEventTool.RoundAnim(raw));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // inWeight 0.33333334 becomes 0.333 and m_Name is kept. y rounds 19.999998 to 20 and
            // -9.9996 to -10, and x is rounded but keeps all five keys.
            string text = File.ReadAllText(raw);
            Assert.Contains("inWeight: 0.333", text);
            Assert.Contains("m_Name: run", text);
            Assert.Equal("0:0,0.1:0.004,0.2:0.008,0.3:0.5,0.4:1.235", Keys(raw, "m_LocalPosition.x"));
            Assert.Equal("0:20,0.1:-10", Keys(raw, "m_LocalPosition.y"));
            // A missing file gives false.
            Assert.False(AnimEventTool.RoundAnim(Raw + "missing.anim"));
        }
    }
}
