/*
 * Gives the launcher-form namespace a minimal UILauncherLangScript whose ToCollection stores its
 * arguments in static fields the tests can read. LanguageTests builds a workspace holding both
 * converter workbooks through Lang. It runs PackageTool menus through Menu, which returns the
 * captured log, and reads results back from files or from a fresh LanExcelProcessor load through
 * Sheet. The tests cover collecting text from UI, code and game data, generating translation
 * files, converting forms to a language, the character list, reloading, saving sparse workbooks
 * and zipping Lua. Static hooks and PackageManager state are restored in finally blocks.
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

namespace Telnefen.Launcher.Form
{
    /// <summary>The game's launcher translation component, as small as the job needs.</summary>
    public class UILauncherLangScript : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Static, so a test can read what the launcher menu passed after the call returns. Each
        /// call overwrites the previous values, and they persist across tests.
        /// </summary>
        public static Dictionary<string, string[]> Sheet;
        public static List<string> Lans;

        /// <summary>
        /// Keeps the references passed in without copying them.
        /// </summary>
        public void ToCollection(Dictionary<string, string[]> sheet, List<string> lans)
        {
            Sheet = sheet;
            Lans = lans;
        }
    }
}

namespace PackageTool.Tests
{
    public class LanguageTests
    {
        private const string Converter = "../../Gamedata/Locate/LanguageConverter.xlsx";
        private const string Form = "Assets/GameAssets/Resources/GameUI/Form/UIBag.prefab";

        /// <summary>A workspace with both translation sheets, loaded as the reload menu does.</summary>
        private static Workspace Lang(params string[][] rows)
        {
            // The caller owns and disposes the returned workspace. Without rows, the language
            // workbook gets a single 确定 row; the third column is the one EN results are checked
            // against.
            var ws = new Workspace();
            Xlsx.WriteConverter(Converter, rows.Length > 0 ? rows : new[] { new[] { "确定", "確定", "OK" } });
            Xlsx.WriteConverter("../../Gamedata/Locate/UpdateConverter.xlsx", new[] { "正在更新", "", "Updating" });
            Directory.CreateDirectory("../SubResource");
            Directory.CreateDirectory("Assets/GameAssets/Resources/Config");
            // Fails the test at once if the workbooks written above do not load.
            Assert.True(LanExcelProcessor.Initialize(true));
            return ws;
        }

        private static string Menu(string path)
        {
            return Workspace.Captured(() => Workspace.Menu(path));
        }

        private static Dictionary<string, string> Sheet(int lan = 0)
        {
            // Loads again before GetAllLanguage, so callers see what the workbook holds after the
            // menus ran.
            Assert.True(LanExcelProcessor.Initialize(true));
            return LanExcelProcessor.GetAllLanguage(lan, false);
        }

        [Fact]
        public void GameUiAndLogicCollection_AddsUiTextAndCodeLiteralsOnce()
        {
            using (Lang())
            {
                UnityYaml.Hierarchy(Form, UnityYaml.Guid("f1"), "UIBag");
                // The file holds a field literal, a literal inside a line comment and one passed
                // to Debug.Log. Only the first is expected in the sheet.
                File.WriteAllText(Directory.CreateDirectory("Assets/Code/Logic").FullName + "/Bag.cs",
                    "class Bag {\n  string a = \"背包已满\";\n  // string b = \"注释文字\";\n  void F() { Debug.Log(\"日志文字\"); }\n}\n");
                // The hook adds the object's name plus a fixed suffix, so the UIBag prefab
                // contributes "UIBag界面".
                Register.PeekLabelText = (go, dict) => dict[go.name + "界面"] = "";
                try
                {
                    Menu("PackageTool/语言采集/GameUI和逻辑");
                    int rows = new ExcelWorkSheet(Converter, "sheet1").Cells.GetLength(0);
                    // Running the same collection again must add no rows, so text already in the
                    // sheet is not appended twice.
                    Menu("PackageTool/语言采集/GameUI和逻辑");
                    Assert.Equal(rows, new ExcelWorkSheet(Converter, "sheet1").Cells.GetLength(0));
                }
                finally
                {
                    Register.PeekLabelText = null;
                }
                var sheet = Sheet();
                Assert.Contains("背包已满", sheet.Keys);
                Assert.Contains("UIBag界面", sheet.Keys);
                Assert.DoesNotContain("注释文字", sheet.Keys);
                Assert.DoesNotContain("日志文字", sheet.Keys);
                // The collected source is also copied to ../CheckCodeCH.
                Assert.Contains("背包已满", File.ReadAllText("../CheckCodeCH/Bag.cs"));
            }
        }

        [Fact]
        public void GameDataCollection_TakesOnlyTextColumnsChineseCells()
        {
            using (Lang())
            {
                string[] head = { "id", "name", "icon" };
                // The rows give column types, then descriptions, then data. Only the varchar name
                // column counts. Chinese in the int column and in the column whose description
                // starts with ignore is skipped, and "sword" has no Chinese. The server folder's
                // workbook is skipped entirely, which leaves 宝剑 as the one new key.
                Xlsx.Write("../../Gamedata/Config/Item.xlsx", head, null, null,
                    new[] { "int", "varchar", "varchar" }, new[] { "编号", "名称", "ignore图标" },
                    new[] { "整数中文", "宝剑", "图标一" }, new[] { "2", "sword", null });
                Xlsx.Write("../../Gamedata/Config/server/Srv.xlsx", head, null, null,
                    new[] { "int", "varchar" }, new[] { "编号", "名称" }, new[] { "1", "服务器文字" });
                Menu("PackageTool/语言采集/游戏配置数据");
                var added = Sheet().Keys.Except(new[] { "确定" });
                Assert.Equal(new[] { "宝剑" }, added);
            }
        }

        [Fact]
        public void TranslationFilesForEn_WriteLanBytesLuaAndLauncherForms()
        {
            using (Lang(new[] { "确定", "確定", "OK" }, new[] { "取消", null, "Cancel" }))
            {
                string lua = LanguageDefine.STRING_DEFINE_PATH;
                Directory.CreateDirectory(Path.GetDirectoryName(lua));
                // Entry 1 has a translation and entry 2 does not. The .EN output is expected to
                // replace the first, keep the second as is, drop the --N comments and log the miss
                // to Log.txt.
                File.WriteAllText(lua, "return {\n\"确定\",--1\n\"没有翻译\",--2\n}\n");
                Menu("PackageTool/语言预处理/生成翻译文件/EN");

                var decoded = new LanConvertConfig().ReadLanConfig("EN");
                // Lan_EN.bytes starts with a 32-bit entry count equal to the number of entries
                // ReadLanConfig decodes.
                Assert.Equal(decoded.Count, BitConverter.ToInt32(File.ReadAllBytes("Assets/GameAssets/Resources/Config/Lan_EN.bytes"), 0));
                Assert.Equal("OK", decoded["确定"]);
                Assert.Equal("Cancel", decoded["取消"]);
                Assert.Equal("return {\n\"OK\",\n\"没有翻译\",\n}\n", File.ReadAllText(lua + ".EN").Replace("\r\n", "\n"));
                Assert.Contains("翻译失败 没有翻译", File.ReadAllText("../SubResource/Log.txt"));

                UnityYaml.Hierarchy("Assets/Launcher/Resources/LauncherUI/Form/UILauncher.prefab", UnityYaml.Guid("l1"), "UILauncher");
                // The launcher test menu is expected to pass the update workbook, keyed by Chinese
                // text with EN at index 2, and the list CH, EN, VIE, TH.
                Menu("PackageTool/语言预处理/启动界面语言测试(CH_EN_VIE_TH)");
                Assert.Equal(new[] { "CH", "EN", "VIE", "TH" }, Telnefen.Launcher.Form.UILauncherLangScript.Lans);
                Assert.Equal("Updating", Telnefen.Launcher.Form.UILauncherLangScript.Sheet["正在更新"][2]);
            }
        }

        [Fact]
        public void LanguageConversionForEn_TranslatesFormsSwapsAtlasAndRecordsUnknownText()
        {
            // The second translation holds a quote and a literal backslash-n, so the form output
            // checks escaping inside a double-quoted YAML value.
            using (var ws = Lang(new[] { "确定", "確定", "OK" }, new[] { "引号", "引號", "Say \"hi\"\\nnow" }))
            {
                // There are three text components: one translated, one with no entry and one
                // needing escapes. The single-quoted multi-line m_Text must come through
                // unchanged.
                ws.Write(Form, "%YAML 1.1\n--- !u!114 &200\nMonoBehaviour:\n  mText: \"确定\"\n  m_Text: 'A\n\n    B'\n--- !u!114 &201\nMonoBehaviour:\n  mText: \"未翻译文字\"\n--- !u!114 &202\nMonoBehaviour:\n  mText: \"引号\"\n");
                const string local = "Assets/GameAssets/RawResources/uinew/Local/EN/";
                UnityYaml.Hierarchy("Assets/GameAssets/Resources/GameUI/Base/Atlas/UIBag_Icons.prefab", UnityYaml.Guid("a1"), "UIBag_Icons");
                UnityYaml.Hierarchy(local + "Atlas/UIBag/UIBag_Icons.prefab", UnityYaml.Guid("a2"), "UIBag_Icons");
                UnityYaml.Hierarchy("Assets/GameAssets/Resources/GameUI/Base/Font/UINewMainFont.prefab", UnityYaml.Guid("a3"), "UINewMainFont");
                UnityYaml.Asset(local + "Fonts/UINewMainFont.ttf", "ttf", UnityYaml.Guid("a4"));
                UnityYaml.Asset("Assets/Launcher/Resources/LauncherUI/Base/bg.png", "png", UnityYaml.Guid("a5"));
                var swaps = new List<string>();
                // Both hooks only record "from>to", so the test sees which GameUI_EN copies are
                // pointed at the EN local atlas and font.
                Register.ReplaceAtlas = (from, to) => swaps.Add(from + ">" + to);
                Register.ReplaceFont = (from, to) => swaps.Add(from + ">" + to);
                try
                {
                    Menu("PackageTool/转语言/EN");
                    // Run lets the job started by the menu finish before the results are read.
                    Workspace.Run();
                }
                finally
                {
                    Register.ReplaceAtlas = null;
                    Register.ReplaceFont = null;
                    PackageLocker.CloseLockFile(true);
                    PackageManager.Reset();
                }
                Assert.Equal(new[]
                {
                    "Assets/GameAssets/Resources/GameUI_EN/Base/Atlas/UIBag_Icons.prefab>" + local + "Atlas/UIBag/UIBag_Icons.prefab",
                    "Assets/GameAssets/Resources/GameUI_EN/Base/Font/UINewMainFont.prefab>" + local + "Fonts/UINewMainFont.ttf",
                }, swaps);
                string converted = File.ReadAllText("Assets/GameAssets/Resources/GameUI_EN/Form/UIBag.prefab").Replace("\r\n", "\n");
                Assert.Contains("  mText: \"OK\"", converted);
                Assert.Contains("  mText: \"Say \\\"hi\\\"\\nnow\"\n", converted);
                Assert.Contains("'A\n\n    B'", converted);
                Assert.DoesNotContain("确定", converted);
                // Untranslated text lands in TranslateNone.txt, and launcher base assets are
                // copied into ../Launcher.
                Assert.Contains("未找到翻译中文:未翻译文字", File.ReadAllText("../SubResource/TranslateNone.txt"));
                Assert.True(File.Exists("../Launcher/Assets/GameAssets/Resources/LauncherUI/Base/bg.png"));
            }
        }

        [Fact]
        public void LanguageConversionWithoutTheLanguagesFontEndsTheBuildInError()
        {
            using (Lang())
            {
                // Only the common font prefab exists, with no TH font under Local, so the font
                // swap fails and the build state becomes Error.
                UnityYaml.Hierarchy("Assets/GameAssets/Resources/GameUI/Base/Font/UINewMainFont.prefab", UnityYaml.Guid("a3"), "UINewMainFont");
                try
                {
                    string log = Menu("PackageTool/转语言/TH") + Workspace.Captured(Workspace.Run);
                    Assert.Contains("打包失败：改变Font的语言失败", log);
                    Assert.Equal(PackageState.Error, PackageManager.PackageState);
                }
                finally
                {
                    PackageManager.Reset();
                    // Sets the state back to None, so the Error does not carry into later tests.
                    PackageManager.PackageState = PackageState.None;
                }
            }
        }

        [Fact]
        public void PeekWords_ListsEachCharacterOnce()
        {
            using (Lang(new[] { "确定", "確定", "OK" }, new[] { "定位", null, "Locate" }))
            {
                // Each character of the CH column is written once, in first-seen order: 确定 then 定位
                // gives 确, 定, 位.
                ScanResourceTool.PeekWords("CH");
                Assert.Equal("确定位", File.ReadAllText("Assets/GameAssets/Resources/Config/Words.txt"));
            }
        }

        [Fact]
        public void ReloadMenu_ReportsWhetherBothWorkbooksLoaded()
        {
            // With both workbooks present the reload reports success; an empty workspace reports
            // failure.
            using (Lang())
                Assert.Contains("加载语言文件成功!", Menu("PackageTool/重新加载语言文件"));
            using (new Workspace())
                Assert.Contains("加载语言文件失败!", Menu("PackageTool/重新加载语言文件"));
        }

        [Fact]
        public void Workbook_KeepsCollectedTextAndSparseRowsThroughSave()
        {
            using (Lang())
            {
                // The new word is in memory right away and column 0 maps it to itself. After
                // SaveAsExcel, a fresh load still has it.
                Assert.True(LanExcelProcessor.AddCHValueList(new List<string> { "新词" }, false));
                Assert.Equal("新词", LanExcelProcessor.GetAllLanguage(0, false)["新词"]);
                LanExcelProcessor.SaveAsExcel();
                Assert.Equal("新词", Sheet()["新词"]);

                // Row 0 has a and 1, row 1 is blank, and row 2 has c in its third cell. Append(1,
                // "d") adds row 3 with d in column 1, so the per-row column counts read 2, 0, 3,
                // 2.
                Xlsx.Write("Sparse.xlsx", new[] { "a", "1" }, null, new[] { null, null, "c" });
                var sheet = new ExcelWorkSheet("Sparse.xlsx", "sheet1");
                sheet.Append(1, "d");
                sheet.Save();
                var cells = new ExcelWorkSheet("Sparse.xlsx", "sheet1").Cells;
                Assert.Equal(4, cells.GetLength(0));
                Assert.Equal(new[] { "a", "1", null, null, null, "c", null, "d" },
                    new[] { cells[0, 0], cells[0, 1], cells[1, 0], cells[2, 0], cells[2, 1], cells[2, 2], cells[3, 0], cells[3, 1] });
                Assert.Equal(new[] { 2, 0, 3, 2 }, new[] { 0, 1, 2, 3 }.Select(cells.GetColumnNum));

                // A sheet without rows, or whose first row is blank, has no columns in row 0.
                Xlsx.Write("Empty.xlsx");
                Xlsx.Write("Gap.xlsx", null, new[] { "b" });
                Assert.Equal(new[] { 0, 0 }, new[] { "Empty.xlsx", "Gap.xlsx" }.Select(f => new ExcelWorkSheet(f, "sheet1").Cells.GetLength(1)));
            }
        }

        [Fact]
        public void PkgLuaEn_ZipsTheLuaWithTheEnglishStringTable()
        {
            using (var ws = Lang())
            {
                // The .meta file beside Main.lua is expected to stay out of the zip, which holds
                // only Main.lua and the translated string table.
                ws.Write(LanguageDefine.CLIENT_CODE_LUA + "/Main.lua", "print('main')\n");
                ws.Write(LanguageDefine.CLIENT_CODE_LUA + "/Main.lua.meta", "guid: 1\n");
                ws.Write(LanguageDefine.STRING_DEFINE_PATH, "return {\n\"确定\",--1\n}\n");
                Menu("PackageTool/打包Lua/EN");
                using (var zip = ZipFile.OpenRead(PackageManager.GetSubResourceResAllPath() + "/GameAssets/Resources/Lua_EN.zip"))
                {
                    Assert.Equal(new[] { "Config/Data/StringDefines.lua", "Main.lua" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
                    using (var reader = new StreamReader(zip.GetEntry("Config/Data/StringDefines.lua").Open()))
                        Assert.Contains("\"OK\",", reader.ReadToEnd());
                }
            }
        }
    }
}
