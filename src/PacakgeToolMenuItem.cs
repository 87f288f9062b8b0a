/*
 * Adds Unity editor menu commands, mostly under PackageTool, that drive asset packaging:
 * collecting and converting language text, building per-language config, UI, texture, Lua and
 * scene bundles, and a few test utilities. Most entries only forward a fixed language code such as
 * "CH" or "TH" to a packer class. The custom paths take the current selection or a text file of
 * changed paths and turn them into project-relative asset paths. DoPackageFileList then sorts
 * those paths by pattern into packer groups queued on PackageManager. The paths that queue
 * resources themselves call CloseLockFile, Reset, SetLanguage, AddResource and Start, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Telnefen.DIY;
using Telnefen.Package.Tool;
using Telnefen.Package;

namespace Telnefen.Package
{
    /// <summary>
    /// 打包工具菜单项
    /// </summary>
    public class PacakgeToolMenuItem
    {
        /// <summary>
        /// Priority 999 is the largest used under PackageTool, so Unity, which sorts menu items by
        /// ascending priority, puts this entry at the bottom of the menu.
        /// </summary>
        [MenuItem("PackageTool/启动打包服务", false, 999)]
        public static void OpenPkgTool()
        {
            UI.PackageWindow.Open();
        }

        #region 资源检测菜单

        /// <summary>
        /// Priority 400 places the full resource check directly above the selected-resource and
        /// list-file packaging items (401–403).
        /// </summary>
        [MenuItem("PackageTool/资源检查/检查所有资源", false, 400)]
        static void CheckAllRes()
        {
            Package2CheckRes.Check();
        }

        /// <summary>
        /// Refreshes the stored MD5 values through PackageOption, separately from any packaging
        /// run.
        /// </summary>
        [MenuItem("PackageTool/资源检查/刷新所有资源的MD5", false, 101)]
        static void ScaneMD5()
        {
            PackageOption.ScaneMd5();
        }
        #endregion

        #region 语言相关菜单

        [MenuItem("PackageTool/重新加载语言文件", false, 99)]
        public static void ReloadExcel()
        {
            // The bar stays at a fixed 0.5 because Initialize is a single blocking call that
            // reports no progress of its own.
            EditorUtility.DisplayProgressBar("加载语言文件", "正在加载语言文件... ...", 0.5f);//打开进度条
            // The bool result of Initialize only chooses which dialog is shown. Both branches
            // clear the progress bar first, because a Unity progress bar stays on screen until
            // ClearProgressBar is called and would otherwise sit behind the modal dialog.
            if (LanExcelProcessor.Initialize(true))
            {
                EditorUtility.ClearProgressBar();
                EditorUtility.DisplayDialog("加载语言文件", "加载语言文件成功!", "关闭");
            }
            else
            {
                EditorUtility.ClearProgressBar();
                EditorUtility.DisplayDialog("加载语言文件", "加载语言文件失败!", "关闭");
            }
        }

        /// <summary>
        /// Runs the full collection in one call. Priority 100 is shared by all four collection
        /// entries, so they stay grouped together.
        /// </summary>
        [MenuItem("PackageTool/语言采集/全部", false, 100)]
        public static void PeekCHToExcel()
        {
            //先采集语言文件
            EditorUtility.DisplayProgressBar("资源检查", "提取中文到LanguageConverter", 0f);
            LanCollectProcessor.Do();
            EditorUtility.ClearProgressBar();

        }

        /// <summary>
        /// Collects from the game UI first and then from game code. The other two game-side sources
        /// are left out.
        /// </summary>
        [MenuItem("PackageTool/语言采集/GameUI和逻辑", false, 100)]
        public static void PeekCHToExcel1()
        {
            //先采集语言文件
            EditorUtility.DisplayProgressBar("资源检查", "提取中文到LanguageConverter", 0f);
            LanCollectProcessor.DoGameUI();
            LanCollectProcessor.DoGameCode();
            EditorUtility.ClearProgressBar();

        }

        /// <summary>
        /// Collects only from the game config data. The bar starts at 0 and is not advanced, since
        /// the collector reports no progress.
        /// </summary>
        [MenuItem("PackageTool/语言采集/游戏配置数据", false, 100)]
        public static void PeekCHToExcel2()
        {
            //先采集语言文件
            EditorUtility.DisplayProgressBar("资源检查", "提取中文到LanguageConverter", 0f);

            LanCollectProcessor.DoGameData();
            EditorUtility.ClearProgressBar();

        }


        /// <summary>
        /// Covers the launcher side instead of the game side, which is why the progress text names
        /// UpdateConverter rather than LanguageConverter.
        /// </summary>
        [MenuItem("PackageTool/语言采集/启动界面和逻辑", false, 100)]
        public static void PeekCHToExcel4()
        {
            //先采集语言文件
            EditorUtility.DisplayProgressBar("资源检查", "提取中文到UpdateConverter", 0f);
            LanCollectProcessor.DoLauncherUI();
            LanCollectProcessor.DoLauncherCode();

            EditorUtility.ClearProgressBar();


        }
        #endregion

        #region 语言转换
        /// <summary>
        /// This is the only conversion entry that passes several codes in one call. The list order
        /// is CH, EN, VIE, TH.
        /// </summary>
        [MenuItem("PackageTool/语言预处理/启动界面语言测试(CH_EN_VIE_TH)", false, 120)]
        public static void PreLanguage1()
        {
            List<string> lans = new List<string>();
            lans.Add("CH");
            lans.Add("EN");
            lans.Add("VIE");
            lans.Add("TH");
            LanConvertProcessor.ConvertLauncherUI(lans);
        }

        /// <summary>
        /// Each language entry converts the language config before the code for the same code.
        /// Completion is logged with LogError, so it shows as an error entry in the Console even
        /// though nothing failed.
        /// </summary>
        [MenuItem("PackageTool/语言预处理/生成翻译文件/CH", false, 120)]
        static void PreLanguage2()
        {
            LanConvertProcessor.ConvertLanConfig("CH");
            LanConvertProcessor.ConvertCode("CH");
            Debug.LogError("转换完成");
        }

        /// <summary>
        /// Same two steps as the CH entry, for EN.
        /// </summary>
        [MenuItem("PackageTool/语言预处理/生成翻译文件/EN", false, 120)]
        static void PreLanguage3()
        {
            LanConvertProcessor.ConvertLanConfig("EN");
            LanConvertProcessor.ConvertCode("EN");
            Debug.LogError("转换完成");

        }
        [MenuItem("PackageTool/语言预处理/生成翻译文件/TW", false, 120)]
        static void PreLanguage4()
        {
            LanConvertProcessor.ConvertLanConfig("TW");
            LanConvertProcessor.ConvertCode("TW");
            Debug.LogError("转换完成");
        }
        [MenuItem("PackageTool/语言预处理/生成翻译文件/TH", false, 120)]
        static void PreLanguage5()
        {
            LanConvertProcessor.ConvertLanConfig("TH");
            LanConvertProcessor.ConvertCode("TH");
            Debug.LogError("转换完成");
        }


        [MenuItem("PackageTool/语言预处理/生成翻译文件/VIE", false, 120)]
        static void PreLanguage6()
        {
            LanConvertProcessor.ConvertLanConfig("VIE");
            LanConvertProcessor.ConvertCode("VIE");
            Debug.LogError("转换完成");
        }

        [MenuItem("PackageTool/语言预处理/生成翻译文件/KR", false, 120)]
        static void PreLanguage7()
        {
            LanConvertProcessor.ConvertLanConfig("KR");
            LanConvertProcessor.ConvertCode("KR");
            Debug.LogError("转换完成");
        }

        /// <summary>
        /// JP appears only here and in the config-file entries. The GameUI, texture, Lua and
        /// selection packaging menus have no JP item.
        /// </summary>
        [MenuItem("PackageTool/语言预处理/生成翻译文件/JP", false, 120)]
        static void PreLanguage8()
        {
            LanConvertProcessor.ConvertLanConfig("JP");
            LanConvertProcessor.ConvertCode("JP");
            Debug.LogError("转换完成");
        }

        /// <summary>
        /// All 转语言 entries go through ConvertLanguage, which hands the code to
        /// ChangeUIAndAtlasFontLan.ChangeLan.
        /// </summary>
        [MenuItem("PackageTool/转语言/CH", false, 110)]
        static void ChangeLanCH()
        {
            ConvertLanguage("CH");
        }

        [MenuItem("PackageTool/转语言/KR", false, 110)]
        static void ChangeLanKR()
        {
            ConvertLanguage("KR");
        }
        [MenuItem("PackageTool/转语言/TW", false, 110)]
        static void ChangeLanTW()
        {
            ConvertLanguage("TW");
        }
        [MenuItem("PackageTool/转语言/VIE", false, 110)]
        static void ChangeLanVIE()
        {
            ConvertLanguage("VIE");
        }
        [MenuItem("PackageTool/转语言/TH", false, 110)]
        static void ChangeLanTH()
        {
            ConvertLanguage("TH");
        }
        [MenuItem("PackageTool/转语言/EN", false, 110)]
        static void ChangeLanEN()
        {
            ConvertLanguage("EN");
        }

        /// <summary>
        /// The combined code is passed as one string, "CH_EN_TH". The CH_TH config entry below
        /// passes separate codes in an array instead.
        /// </summary>
        [MenuItem("PackageTool/转语言/CH_EN_TH", false, 110)]
        static void ChangeLanCH_EN_TH()
        {
            ConvertLanguage("CH_EN_TH");
        }

        #endregion

        #region 本地化配置文件
        /// <summary>
        /// Converts the language config for the code before DefaultAndConfigFiles builds, so the
        /// build reads freshly converted data.
        /// </summary>
        [MenuItem("PackageTool/打包配置文件/CH", false, 199)]
        public static void MkGameCfgDataCH()
        {
            LanConvertProcessor.ConvertLanConfig("CH");
            DefaultAndConfigFiles.Test("CH");
        }

        [MenuItem("PackageTool/打包配置文件/EN", false, 199)]
        static void MkGameCfgDataEN()
        {
            LanConvertProcessor.ConvertLanConfig("EN");
            DefaultAndConfigFiles.Test("EN");
        }

        [MenuItem("PackageTool/打包配置文件/TW", false, 199)]
        static void MkGameCfgDataTW()
        {
            LanConvertProcessor.ConvertLanConfig("TW");
            DefaultAndConfigFiles.Test("TW");
        }

        [MenuItem("PackageTool/打包配置文件/TH", false, 199)]
        static void MkGameCfgDataTH()
        {
            LanConvertProcessor.ConvertLanConfig("TH");
            DefaultAndConfigFiles.Test("TH");
        }

        [MenuItem("PackageTool/打包配置文件/VIE", false, 199)]
        static void MkGameCfgDataVIE()
        {
            LanConvertProcessor.ConvertLanConfig("VIE");
            DefaultAndConfigFiles.Test("VIE");
        }

        [MenuItem("PackageTool/打包配置文件/KR", false, 199)]
        static void MkGameCfgDataKR()
        {
            LanConvertProcessor.ConvertLanConfig("KR");
            DefaultAndConfigFiles.Test("KR");
        }

        [MenuItem("PackageTool/打包配置文件/JP", false, 199)]
        static void MkGameCfgDataJP()
        {
            LanConvertProcessor.ConvertLanConfig("JP");
            DefaultAndConfigFiles.Test("JP");
        }

        /// <summary>
        /// Both languages are converted one after the other before the build. The lock file is
        /// closed both before SetLanguage and after StartBuild returns. Unlike the other queue
        /// paths, PackageManager.Reset is not called here.
        /// </summary>
        [MenuItem("PackageTool/打包配置文件/CH_TH", false, 199)]
        static void MkGameCfgDataCH_TH()
        {
            LanConvertProcessor.ConvertLanConfig("CH");
            LanConvertProcessor.ConvertLanConfig("TH");
            PackageLocker.CloseLockFile(true);
            PackageManager.SetLanguage(new string[] { "CH", "TH" });
            DefaultAndConfigFiles.StartBuild();
            PackageLocker.CloseLockFile(true);
        }
        #endregion
        #region 打包场景和UI
        /// <summary>
        /// Delegates the whole scene run to Scene.Test, with no language argument.
        /// </summary>
        [MenuItem("PackageTool/打包场景", false, 200)]
        public static void PkgScene()
        {
            Scene.Test();
        }

        /// <summary>
        /// Only CH is set. SceneDefault is queued by type through the generic AddResource, while
        /// other paths queue instances.
        /// </summary>
        [MenuItem("PackageTool/打包默认场景", false, 200)]
        static void PkgDefaultScene()
        {
            // 设置打包的语言文件
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "CH" });
            PackageManager.AddResource<SceneDefault>();

            //开启打包线程
            PackageManager.Start();
        }

        /// <summary>
        /// GameUI packaging per language. Each entry passes its code straight to NewGameUI.Package.
        /// </summary>
        [MenuItem("PackageTool/打包GameUI/CH", false, 201)]
        public static void PkgGameUICH()
        {
            NewGameUI.Package("CH");
        }
        [MenuItem("PackageTool/打包GameUI/EN", false, 201)]
        static void PkgGameUIEN()
        {
            NewGameUI.Package("EN");
        }
        [MenuItem("PackageTool/打包GameUI/TW", false, 201)]
        static void PkgGameUITW()
        {
            NewGameUI.Package("TW");
        }
        [MenuItem("PackageTool/打包GameUI/KR", false, 201)]
        static void PkgGameUIKR()
        {
            NewGameUI.Package("KR");
        }
        [MenuItem("PackageTool/打包GameUI/VIE", false, 201)]
        static void PkgGameUIVIE()
        {
            NewGameUI.Package("VIE");
        }
        [MenuItem("PackageTool/打包GameUI/TH", false, 201)]
        static void PkgGameUITH()
        {
            NewGameUI.Package("TH");
        }
        /// <summary>
        /// Packs every atlas and font for the given code through NewGameUI, at priority 207.
        /// </summary>
        [MenuItem("PackageTool/打包AtlasFont/CH", false, 207)]
        public static void PkgAtlasFontCH()
        {
            NewGameUI.PackageAllAtlasAndFont("CH");
        }
        [MenuItem("PackageTool/打包AtlasFont/EN", false, 207)]
        static void PkgAtlasFontEN()
        {
            NewGameUI.PackageAllAtlasAndFont("EN");
        }
        [MenuItem("PackageTool/打包AtlasFont/TW", false, 207)]
        static void PkgAtlasFontTW()
        {
            NewGameUI.PackageAllAtlasAndFont("TW");
        }
        [MenuItem("PackageTool/打包AtlasFont/KR", false, 207)]
        static void PkgAtlasFontKR()
        {
            NewGameUI.PackageAllAtlasAndFont("KR");
        }
        [MenuItem("PackageTool/打包AtlasFont/VIE", false, 207)]
        static void PkgAtlasFontVIE()
        {
            NewGameUI.PackageAllAtlasAndFont("VIE");
        }
        [MenuItem("PackageTool/打包AtlasFont/TH", false, 207)]
        static void PkgAtlasFontTH()
        {
            NewGameUI.PackageAllAtlasAndFont("TH");
        }

        /// <summary>
        /// Player animation clips take no language code.
        /// </summary>
        [MenuItem("PackageTool/打包玩家动作", false, 208)]
        public static void PkgPlayerAnimation()
        {
            PlayerAnimClip.Package();
        }
        /// <summary>
        /// Texture packaging entries call Texture.TestTexture with the code of the menu item.
        /// </summary>
        [MenuItem("PackageTool/打包Texture/CH", false, 202)]
        public static void PkgTextureCH()
        {
            Texture.TestTexture("CH");
        }
        [MenuItem("PackageTool/打包Texture/EN", false, 202)]
        static void PkgTextureEN()
        {
            Texture.TestTexture("EN");
        }
        [MenuItem("PackageTool/打包Texture/TW", false, 202)]
        static void PkgTextureTW()
        {
            Texture.TestTexture("TW");
        }
        [MenuItem("PackageTool/打包Texture/KR", false, 202)]
        static void PkgTextureKR()
        {
            Texture.TestTexture("KR");
        }
        [MenuItem("PackageTool/打包Texture/VIE", false, 202)]
        static void PkgTextureVIE()
        {
            Texture.TestTexture("VIE");
        }
        [MenuItem("PackageTool/打包Texture/TH", false, 202)]
        static void PkgTextureTH()
        {
            Texture.TestTexture("TH");
        }
        /// <summary>
        /// Same pattern as the Texture entries, using the VFX texture packer.
        /// </summary>
        [MenuItem("PackageTool/打包VFXTexture/CH", false, 202)]
        public static void PkgVFXTextureCH()
        {
            VFXTexture.TestTexture("CH");
        }
        [MenuItem("PackageTool/打包VFXTexture/EN", false, 202)]
        static void PkgVFXTextureEN()
        {
            VFXTexture.TestTexture("EN");
        }
        [MenuItem("PackageTool/打包VFXTexture/TW", false, 202)]
        static void PkgVFXTextureTW()
        {
            VFXTexture.TestTexture("TW");
        }
        [MenuItem("PackageTool/打包VFXTexture/KR", false, 202)]
        static void PkgVFXTextureKR()
        {
            VFXTexture.TestTexture("KR");
        }
        [MenuItem("PackageTool/打包VFXTexture/VIE", false, 202)]
        static void PkgVFXTextureVIE()
        {
            VFXTexture.TestTexture("VIE");
        }
        [MenuItem("PackageTool/打包VFXTexture/TH", false, 202)]
        static void PkgVFXTextureTH()
        {
            VFXTexture.TestTexture("TH");
        }
        /// <summary>
        /// Model, VFX, TimeLine and Shader packaging always pass "CH", whatever language the other
        /// menus use.
        /// </summary>
        [MenuItem("PackageTool/打包模型", false, 203)]
        public static void PkgPrefab()
        {
            Prefab.Package("CH");
        }

        [MenuItem("PackageTool/打包VFX", false, 206)]
        static void PkgVFX()
        {
            VFX.Package("CH");
        }

        [MenuItem("PackageTool/打包TimeLine", false, 206)]
        static void PkgTimeLine()
        {
            TimeLine.Package("CH");
        }
        [MenuItem("PackageTool/打包Shader", false, 206)]
        static void PkgShader()
        {
            ShaderPackage.Package("CH");
        }
        /// <summary>
        /// Opens PackageDllForm for the DLL build instead of packaging directly.
        /// </summary>
        [MenuItem("PackageTool/打包DLL", false, 204)]
        static void PkgDLLCH()
        {
            PackageDllForm.OpenWindow();
        }
        #endregion 打包场景


        #region 打包Lua
        /// <summary>
        /// Lua scripts for each language are handed to LuaToZip.BetterLua.
        /// </summary>
        [MenuItem("PackageTool/打包Lua/CH", false, 205)]
        public static void PkgLuaCH()
        {
            LuaToZip.BetterLua("CH");
        }
        [MenuItem("PackageTool/打包Lua/TH", false, 205)]
        static void PkgLuaTH()
        {
            LuaToZip.BetterLua("TH");
        }
        [MenuItem("PackageTool/打包Lua/VIE", false, 205)]
        static void PkgLuaVIE()
        {
            LuaToZip.BetterLua("VIE");
        }
        [MenuItem("PackageTool/打包Lua/KR", false, 205)]
        static void PkgLuaKR()
        {
            LuaToZip.BetterLua("KR");
        }
        [MenuItem("PackageTool/打包Lua/TW", false, 205)]
        static void PkgLuaTW()
        {
            LuaToZip.BetterLua("TW");
        }
        [MenuItem("PackageTool/打包Lua/EN", false, 205)]
        static void PkgLuaEN()
        {
            LuaToZip.BetterLua("EN");
        }
        #endregion 打包Lua

        #region 打包选中的资源
        /// <summary>
        /// Each code in this group packs the current Project selection through Package, which walks
        /// folders and forwards the files to DoPackageFileList.
        /// </summary>
        [MenuItem("PackageTool/打包选中的资源/CH", false, 401)]
        public static void PackageCH()
        {
            Package("CH");
        }

        [MenuItem("PackageTool/打包选中的资源/KR", false, 401)]
        public static void PackageKR()
        {
            Package("KR");
        }
        [MenuItem("PackageTool/打包选中的资源/TW", false, 401)]
        public static void PackageTW()
        {
            Package("TW");
        }
        [MenuItem("PackageTool/打包选中的资源/VIE", false, 401)]
        public static void PackageVIE()
        {
            Package("VIE");
        }
        [MenuItem("PackageTool/打包选中的资源/TH", false, 401)]
        public static void PackageTH()
        {
            Package("TH");
        }
        [MenuItem("PackageTool/打包选中的资源/EN", false, 401)]
        public static void PackageEN()
        {
            Package("EN");
        }

        /// <summary>
        /// OpenFilePanel returns an empty string when the dialog is cancelled. File.Exists then
        /// fails in PackageFromTextFile, which only logs that the file was not found.
        /// </summary>
        [MenuItem("PackageTool/打包选择一个列表文件/CH", false, 402)]
        public static void PackageFileListTex()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("CH", path);
        }
        [MenuItem("PackageTool/打包选择一个列表文件/KR", false, 402)]
        public static void PackageFileListTexKR()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("KR", path);
        }
        [MenuItem("PackageTool/打包选择一个列表文件/TW", false, 402)]
        public static void PackageFileListTexTW()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("TW", path);
        }
        [MenuItem("PackageTool/打包选择一个列表文件/VIE", false, 402)]
        public static void PackageFileListTexVIE()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("VIE", path);
        }
        [MenuItem("PackageTool/打包选择一个列表文件/TH", false, 402)]
        public static void PackageFileListTexTH()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("TH", path);
        }
        [MenuItem("PackageTool/打包选择一个列表文件/EN", false, 402)]
        public static void PackageFileListTeENx()
        {
            string path = EditorUtility.OpenFilePanel("打开包含资源列表的文本文件", "", "txt");
            PackageFromTextFile("EN", path);
        }


        /// <summary>
        /// Records the resource-only setting for the code, then opens the packaging window where
        /// the run continues. The CH_TH entry passes the combined string.
        /// </summary>
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/CH", false, 403)]
        public static void PackageResAllCH()
        {
            PackageOption.OnlyPackageResource("CH");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/KR", false, 403)]
        public static void PackageResAllKR()
        {
            PackageOption.OnlyPackageResource("KR");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/TW", false, 403)]
        public static void PackageResAllTW()
        {
            PackageOption.OnlyPackageResource("TW");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/VIE", false, 403)]
        public static void PackageResAllVIE()
        {
            PackageOption.OnlyPackageResource("VIE");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/TH", false, 403)]
        public static void PackageResAllTH()
        {
            PackageOption.OnlyPackageResource("TH");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/EN", false, 403)]
        public static void PackageResAllEN()
        {
            PackageOption.OnlyPackageResource("EN");
            UI.PackageWindow.Open();
        }
        [MenuItem("PackageTool/打包所有资源(不生成动态库)/CH_TH", false, 403)]
        public static void PackageResAllCHTH()
        {
            PackageOption.OnlyPackageResource("CH_TH");
            UI.PackageWindow.Open();
        }
        #endregion 打包选中的资源


        /// <summary>
        /// Sits under a separate top-level menu and only checks the texture paths referenced by
        /// VFX, without packaging anything.
        /// </summary>
        [MenuItem("Selrifen/ArtChecker/检查特效引用贴图的路径", false, 100)]
        static void CheckVFXTexture()
        {
            VFX.CheckVfxTexurePath();
        }

        #region test function
        [MenuItem("Test/加密动态库")]
        static void EncryptDll()
        {
            // The three segments are combined by PkgConstDefine.GetSubResourceResPath into the
            // folder that EncryptUtil.Encrypt processes.
            EncryptUtil.Encrypt(PkgConstDefine.GetSubResourceResPath(new string[] {
            "ResAll",
            "Assets/GameAssets/Resources",
            "References"
                 }));
        }
        [MenuItem("Test/加密动态库（从apk中）")]
        static void EncryptDllXXTea()
        {
            string path = AssetDatabase.GetAssetPath(Selection.activeObject);
            // Reads the archive from a fixed absolute path on the local drive and encrypts the
            // named entry inside it.
            EncryptUtil.EncryptFileInZip("H:\\7shanmen\\IOS\\apk_huawei_185.10021(2017-08-25-10-49-04).apk", "assets/bin/Data/Managed/Assembly-CSharp.dll");
        }

        [MenuItem("Test/解压apk", false, 1000)]
        static void UnzipApk()
        {
            string path = AssetDatabase.GetAssetPath(Selection.activeObject);
            // Unzipping and zipping use fixed absolute paths rather than the Project selection.
            EncryptUtil.UnzipApk("H:\\7shanmen\\IOS\\test.apk");
        }

        [MenuItem("Test/生成Zip", false, 1001)]
        static void ZipApk()
        {
            string path = AssetDatabase.GetAssetPath(Selection.activeObject);
            EncryptUtil.ZipDir("H:\\7shanmen\\IOS\\test");
        }
        [MenuItem("Test/解密动态库(指定文件）")]
        static void DecryptDllXXTea()
        {
            // Decrypts the selected asset in place. The whole file is read, decrypted into dest
            // and written back to the same path, so the original bytes are replaced.
            string path = AssetDatabase.GetAssetPath(Selection.activeObject);
            byte[] dest;
            EncryptUtil.Decrypt(System.IO.File.ReadAllBytes(path), out dest);
            System.IO.File.WriteAllBytes(path, dest);
        }

        [MenuItem("Test/删除所有AssetBundleNames")]
        static void CleanAllAssetBundlNames()
        {
            EditorUtility.DisplayProgressBar("Delete", "", 0);
            string[] names = AssetDatabase.GetAllAssetBundleNames();
            // For 4 names the bar shows 0, 0.25, 0.5 and 0.75. With no names the loop is skipped
            // and the bar is simply cleared.
            for (int i = 0; i < names.Length; i++)
            {
                // The true argument forces removal even while assets still use the name.
                AssetDatabase.RemoveAssetBundleName(names[i], true);
                EditorUtility.DisplayProgressBar("Delete", names[i], (float)i / names.Length);
            }
            // Drops any bundle names no longer assigned after the forced removals.
            AssetDatabase.RemoveUnusedAssetBundleNames();

            EditorUtility.ClearProgressBar();
        }
        #endregion
        #region Help Method
        /// <summary>
        /// 批量打哦包
        /// </summary>
        /// <param name="path"></param>
        static void PackageFromTextFile(string lan, string path)
        {
            // Reads a text file listing changed paths, one per line. Code and config changes are
            // turned into flags, and asset changes into project-relative paths. The HashSet drops
            // duplicate lines, so a path listed twice is packed once.
            if (File.Exists(path))
            {
                HashSet<string> resfileList = new HashSet<string>();
                Debug.Log("开始解析文件:" + path);
                string[] lines = System.IO.File.ReadAllLines(path);
                bool needcode = false;//只要包含lua或者cs文件就需要打代码和动态库
                bool needconfig = false;//如果配置文件有修改的话，需要更新配置文件
                bool needShader = false;
                // Lines that match none of the branches below, such as files outside
                // Main/Assets/GameAssets/, are dropped without a log entry.
                foreach (string item in lines)
                {
                    if (string.IsNullOrEmpty(item) || item.EndsWith(".meta"))
                    {
                        continue;
                    }
                    // Backslashes become forward slashes so the same substring tests work on
                    // Windows-style lists.
                    string itemPath = item.Replace("\\", "/");
                    if (itemPath.EndsWith(".lua") || itemPath.EndsWith(".cs"))
                    {
                        needcode = true;
                    }
                    else if (itemPath.EndsWith(".xlsx"))//if 配置表打包配置文件有修改
                    {
                        // Only .xlsx files under Gamedata/Config/ set needconfig. Other
                        // spreadsheets are ignored.
                        if (itemPath.IndexOf("Gamedata/Config/") >= 0)
                        {
                            needconfig = true;
                        }
                    }
                    else if (itemPath.IndexOf("Main/Assets/GameAssets/") >= 0)
                    {
                        // i cuts off the project prefix. For "X/Main/Assets/GameAssets/A.png",
                        // itemPath.Substring(i) is "Assets/GameAssets/A.png", the project-relative
                        // form the packers use.
                        int i = itemPath.IndexOf("Assets/GameAssets/");

                        if (itemPath.IndexOf("Assets/GameAssets/Resources") >= 0)//language 文件
                        {
                            // Config resources are never added; continue has the same effect as
                            // falling through here.
                            if (itemPath.IndexOf("/Resources/Config") >= 0)
                            {
                                continue;
                            }
                            else if (itemPath.IndexOf("/Resources/Shader") >= 0)
                            {
                                // A shader change only sets the flag. The shader file itself is
                                // not listed, and ShaderFactory.prefab is added once after the
                                // loop instead.
                                needShader = true;
                            }
                            else
                            {
                                // Entries ending in Form or GameUI have no extension and are
                                // skipped. Every other path under Resources is added as it is.
                                if (!itemPath.EndsWith("Form") && !itemPath.EndsWith("GameUI"))
                                {
                                    resfileList.Add(itemPath.Substring(i));
                                }
                            }
                        }
                        else
                        {
                            // Scene files under ExportResources are listed. Other ExportResources
                            // and RawResources paths are dropped, except the atlas case below.
                            if (itemPath.IndexOf("Assets/GameAssets/ExportResources/Scene") >= 0)//场景文件
                            {
                                resfileList.Add(itemPath.Substring(i));
                            }
                            else if (itemPath.IndexOf("Assets/GameAssets/RawResources/uinew/Local/") >= 0)
                            {
                                if (itemPath.IndexOf("/Atlas/") >= 0)
                                {
                                    // A changed atlas image is mapped to its atlas prefab. For
                                    // ".../uinew/Local/Atlas/common_btn.png", filename is
                                    // "common_btn" and parts[0] is "common", giving
                                    // ".../Atlas/common/common_btn.prefab". A name without "_"
                                    // gives ".../Atlas/name/name.prefab".
                                    string filename = GetFileNameWithOutExt(itemPath);
                                    if (!string.IsNullOrEmpty(filename))
                                    {
                                        string[] parts = filename.Split('_');
                                        resfileList.Add(string.Format("Assets/GameAssets/Resources/GameUI/Base/Atlas/{0}/{1}.prefab", parts[0], filename));
                                    }
                                }
                            }

                        }
                    }
                }
                //如果需要打Resouce里面的ShaderFactory
                if (needShader)
                {
                    // Adding to the HashSet keeps this single even if the prefab was also listed
                    // directly.
                    resfileList.Add("Assets/GameAssets/Resources/Shader/ShaderFactory.prefab");
                }
                if (needcode || needconfig)//if 需要打代码
                {
                    Debug.LogError("开始需要打代码!");
                    // Code and DLL packaging runs before the resource bundles for either flag,
                    // with needconfig passed through.
                    CodeAndDllPackage.Test(lan, needconfig, "CH");
                }
                //再打
                DoPackageFileList(lan, new List<string>(resfileList), false);
            }
            else
            {
                UnityEngine.Debug.LogError("没有找到文本文件:" + path);
            }
        }


        /// <summary>
        /// Returns the part between the last "/" and the first "." after it. "a/b/c.tar.gz" gives
        /// "c". Without a slash it cuts at the first dot, and without a dot it returns the rest.
        /// ".png" after a slash gives an empty string, which the atlas caller skips.
        /// </summary>
        static string GetFileNameWithOutExt(string path)
        {
            int i = path.LastIndexOf("/");
            if (i > 0)
            {
                int j = path.IndexOf(".", i);
                if (j > 0)
                {
                    return path.Substring(i + 1, j - i - 1);
                }
                return path.Substring(i + 1);
            }
            else
            {
                int j = path.IndexOf(".");
                if (j >= 0)
                {
                    return path.Substring(0, j);
                }
                else
                {
                    return path;
                }
            }

        }
        /// <summary>
        /// Turns the current selection into file paths. Each selected folder is expanded
        /// recursively, and each other object contributes its own asset or scene path.
        /// </summary>
        static void Package(string lan)
        {
            List<string> resfileList = new List<string>();
            UnityEngine.Object[] objs = Selection.objects;
            // The objs != null test in the loop condition makes a missing selection give an empty
            // list instead of an exception.
            for (int i = 0; objs != null && i < objs.Length; i++)
            {
                UnityEngine.Object obj = objs[i];
                string path = AssetDatabase.GetAssetOrScenePath(obj);
                UnityEngine.Debug.LogError(path);
                if (Directory.Exists(path))
                {
                    // Utils.GetFiles receives the "|"-separated suffix list along with the
                    // recursive search option. The .meta check below is applied to its results
                    // again.
                    List<string> fs = Utils.GetFiles(path, "*.*", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", null);
                    foreach (string f in fs)
                    {
                        if (!f.EndsWith(".meta"))
                        {
                            resfileList.Add(f);
                        }
                        Debug.LogError(f);
                    }

                }
                else
                {
                    resfileList.Add(path);
                }
            }
            DoPackageFileList(lan, resfileList, false);
        }

        /// <summary>
        /// Sorts the paths into packer groups. The first matching test wins, so the order of the
        /// branches decides where each path goes. For example,
        /// "Resources/GameUI/Prefab/Main.prefab" goes to the GameUI list, not the prefab list.
        /// </summary>
        static void DoPackageFileList(string lan, List<string> resFileList, bool isAll)
        {
            // The lock file is closed and the manager is reset before the new language is set, so
            // the queue starts empty for this run.
            PackageLocker.CloseLockFile(true);//做语言化需要销毁之前的
            PackageManager.Reset();
            PackageManager.SetLanguage(lan);
            List<string> results = new List<string>();
            List<string> guinewlist = new List<string>();
            List<string> animationlist = new List<string>();
            List<string> prefablist = new List<string>();
            List<string> atlaslist = new List<string>();
            List<string> vfxlist = new List<string>();
            for (int i = 0; i < resFileList.Count; i++)
            {
                UnityEngine.Debug.Log("start pkg: " + resFileList[i]);
                if (resFileList[i].Contains("GameUI") && resFileList[i].EndsWith(".prefab"))
                {
                    guinewlist.Add(resFileList[i]);
                }
                else if (resFileList[i].IndexOf("Resources/Shader") >= 0)
                {
                    // Only shader-folder prefabs are queued. Other files under Resources/Shader
                    // are logged and skipped.
                    if (resFileList[i].IndexOf(".prefab") > 0)
                    {
                        PackageManager.AddResource(new ShaderPackage(resFileList[i]));
                    }
                    else
                    {
                        UnityEngine.Debug.Log("skip pkg: " + resFileList[i]);
                    }
                }
                else if (resFileList[i].IndexOf("Prefab") > 0)
                {
                    prefablist.Add(resFileList[i]);
                }
                else if (resFileList[i].IndexOf("Resources/TimeLine") > 0)
                {
                    PackageManager.AddResource(new TimeLine(resFileList[i]));
                }
                else if (resFileList[i].IndexOf("Resources/VFX") > 0)
                {
                    vfxlist.Add(resFileList[i]);
                }
                else if (resFileList[i].IndexOf(".unity") > 0)
                {
                    PackageManager.AddResource(new Scene(resFileList[i]));
                }
                else if (resFileList[i].IndexOf(".playable") > 0)
                {
                    PackageManager.AddResource(new TimeLine(resFileList[i]));
                }
                else if (resFileList[i].IndexOf(".anim") > 0)
                {
                    animationlist.Add(resFileList[i]);
                }
                else if (resFileList[i].IndexOf("/Texture/UI") > 0)
                {
                    atlaslist.Add(resFileList[i]);
                }
                else
                {
                    results.Add(resFileList[i]);
                }
            }
            // Each non-empty group is wrapped in one packer instance through CreateIns, and empty
            // groups are not queued at all.
            if (guinewlist.Count > 0)
            {
                PackageManager.AddResource(NewGameUI.CreateIns(guinewlist));
            }
            if (animationlist.Count > 0)
            {
                PackageManager.AddResource(PlayerAnimClip.CreateIns(animationlist));
            }
            if (prefablist.Count > 0)
            {
                PackageManager.AddResource(Prefab.CreateIns(prefablist));
            }
            if (atlaslist.Count > 0)
            {
                PackageManager.AddResource(Texture.CreateIns(atlaslist));
            }
            if (vfxlist.Count > 0)
            {
                PackageManager.AddResource(VFX.CreateIns(vfxlist));
            }
            // The queued packers start before the leftover paths are built. Leftovers go straight
            // to PackageUtils.BuildAssetBundle into BasePkg.OutPath for the manager's build
            // target.
            PackageManager.Start();
            if (results.Count > 0)
            {
                PackageUtils.BuildAssetBundle(results, BasePkg.OutPath, PackageManager.BuildTarget, 200, false);
            }
        }
        static void ConvertLanguage(string lan)
        {
            // Converts UI and atlas fonts for the code. Every 转语言 entry ends here.
            ChangeUIAndAtlasFontLan.ChangeLan(lan);
        }

        static void packageDefault(string file)
        {
            bool result = false;
            // The exact, case-sensitive ".unity" extension chooses a scene bundle build. Anything
            // else is built as an asset bundle.
            if (Path.GetExtension(file) == ".unity")
                result = PackageUtils.BuildSceneBundle(file, BasePkg.OutPath, PackageManager.BuildTarget);
            else
                result = PackageUtils.BuildAssetBundle(file, BasePkg.OutPath, PackageManager.BuildTarget);

            // Success and failure are both logged with LogError, followed by the file path.
            if (result) {
                Debug.LogError("打包成功：" + file);
            } else {
                Debug.LogError("打包失败：" + file);
            }
        }
        #endregion 打包选中的资源
        /// <summary>
        /// Collects words for CH through ScanResourceTool. The next method does the same for TW.
        /// </summary>
        static void PeekCHWords()
        {
            ScanResourceTool.PeekWords("CH");
        }

        static void PeekCNWords()
        {
            ScanResourceTool.PeekWords("TW");
        }
    }

}
