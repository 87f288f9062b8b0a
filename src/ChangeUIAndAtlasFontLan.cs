/*
 * Packaging job whose work happens in BeforePackage, once for each language in
 * PackageManager.LanguageList. It copies the GameUI prefabs into GameUI_<lan>, and swaps each
 * atlas and font prefab in that language's FontAtlas folder onto language-specific assets through
 * the Register.ReplaceAtlas and Register.ReplaceFont hooks. It also converts UI text through
 * LanConvertProcessor and copies the launcher UI into the neighbouring launcher project. ChangeLan
 * queues it with no files, so PackageManager.Update finishes it in the same update as
 * BeforePackage.
 */
using System;
using System.Collections.Generic;
using Telnefen.Package.Tool;
using System.IO;
using UnityEditor;
using UnityEngine; 
using Telnefen.DIY;
using Telnefen.Package;

namespace Telnefen.Package
{
    /// <summary>
    /// 多语言打包
    /// </summary>
    public class ChangeUIAndAtlasFontLan : BasePkg
    {
        /// <summary>
        /// Atlas path templates: {0} language, {1} module prefix, {2} atlas name and, in the Ex
        /// form, {3} platform folder; the login form takes only the language.
        /// </summary>
        static readonly string LanAtlasRoot = "Assets/GameAssets/RawResources/uinew/Local/{0}/Atlas/{1}/{2}.prefab";
        static readonly string LanLoginAtlasRootEx = "Assets/GameAssets/RawResources/uinew/Local/{0}/Atlas/UINewLoginAtlas/UINewLoginAtlas.prefab";
        static readonly string LanAtlasRootEx = "Assets/GameAssets/RawResources/uinew/Local/{0}/Atlas/{1}/{3}/{2}.prefab";
        public ChangeUIAndAtlasFontLan()
        {
        }

        static Dictionary<string, string> _fontDic;

        /// <summary>
        /// Built on first use; maps a font prefab's file name to the font file setFont looks for in
        /// the language's Fonts folder, and prefabs not listed are left alone.
        /// </summary>
        static Dictionary<string, string> FontDic
        {
            get
            {
                if (_fontDic == null)
                {
                    _fontDic = new Dictionary<string, string>();
                    _fontDic.Add("UINewMainFont.prefab", "UINewMainFont.ttf");
                    _fontDic.Add("UINewTitleFont.prefab", "UINewTitleFont.ttf");
                    _fontDic.Add("UINewButtonFont.prefab", "UINewButtonFont.TTF");
                    _fontDic.Add("UINewBitmapFont_1.prefab", "UINewBitmapFont_1.fnt");
                    _fontDic.Add("UINewBitmapFont_2.prefab", "UINewBitmapFont_2.fnt");
                    _fontDic.Add("UINewBitmapFont_3.prefab", "UINewBitmapFont_3.fnt");
                    _fontDic.Add("UINewBitmapFont_4.prefab", "UINewBitmapFont_4.fnt");
                }
                return _fontDic;
            }
        }

        public override void BeforePackage()
        {
            base.BeforePackage();
            // Atlas and font failures are recorded, but the loop goes on to the next step; only a
            // form failure returns at once. Any SetFail leaves IsFail set, which makes
            // PackageManager.Update abort the queue after this update.
            foreach (string lan in PackageManager.LanguageList)
            {
                //打包GameUI目录和Atlas目录的文件
                CreateGameUIByLan(lan);
                PackageManager.SetProgressDis("改变Atlas的语言_" + lan);
                if (!ChangeAtlasLan(lan))
                {
                    SetFail("打包失败：改变Atlas的语言失败");
                }
                PackageManager.SetProgressDis("改变Font的语言_" + lan);
                if (!ChangeFontLan(lan))
                {
                    SetFail("打包失败：改变Font的语言失败");
                }
                PackageManager.SetProgressDis("改变窗体上UILabel的语言_" + lan);
                if (!ChangeFormLan(lan))
                {
                    SetFail("打包失败：改变窗体语言失败");
                    return;
                }        
                PackageManager.SetProgressDis("改变Update窗体上的语言_" + lan);        
                ChangeUpdateFormLan(lan);               
            }
        }


        /// <summary>
        /// Mirrors every prefab Utils.GetFiles returns under GameUI into GameUI_&lt;lan&gt;,
        /// overwriting: for TW, "…/Resources/GameUI/Main/A.prefab" becomes
        /// "…/Resources/GameUI_TW/Main/A.prefab". The refresh makes Unity import the copies.
        /// </summary>
        void CreateGameUIByLan(string lan)
        {
            string sourceDir = "Assets/GameAssets/Resources/GameUI";
            string targetDir = "Assets/GameAssets/Resources/GameUI_" + lan;
            List<string> fileList = Utils.GetFiles(sourceDir, "*.prefab");
            for (int i = 0; i < fileList.Count; i++)
            {
                string targetFile = fileList[i].Replace(sourceDir, targetDir);
                string pathFile = targetFile.Substring(0, targetFile.LastIndexOf('/'));
                if (!Directory.Exists(pathFile))
                {
                    Directory.CreateDirectory(pathFile);
                }
                File.Copy(fileList[i], targetFile, true);
            }
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();
        }

        /// <summary>
        /// 打包GameUI目录和Atlas目录的文件
        /// </summary>
        /// <param name="lan"></param>
        /// <returns></returns>
        bool ChangeAtlasLan(string lan)
        {
            // Each found atlas goes to the Register.ReplaceAtlas hook with its replacement, if the
            // hook is set. A missing replacement is recorded with SetFail and the rest are still
            // processed; the method itself still returns true.
            string path = PkgConstDefine.GetPathByType(ResourceType.FontAtlas, lan) + "/Atlas";
            List<string> atlas = Utils.GetFiles(path, "*.prefab");
            for (int i = 0; i < atlas.Count; i++)
            {
                string atlasName = Path.GetFileNameWithoutExtension(atlas[i]);
                string outPath = "";
                if (!getAtlasPath(atlasName, lan, out outPath))
                {
                    SetFail("文件没找到： " + atlasName);
                    continue;
                }

                if (Register.ReplaceAtlas != null)
                {
                    Register.ReplaceAtlas((atlas[i]), outPath);
                }
            }
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();
            return true;
        }

        bool ChangeFontLan(string lan)
        {
            string fontPath = PkgConstDefine.GetPathByType(ResourceType.FontAtlas, lan) + "/Font";
            List<string> fonts = Utils.GetFiles(fontPath, "*.prefab");
            for (int i = 0; i < fonts.Count; i++)
            {
                // Stops at the first font that has no usable TTF, leaving later fonts unchanged.
                if (!setFont(fonts[i], lan)) return false;
            }
            return true;
        }

        bool ChangeFormLan(string lan)
        {
            LanConvertProcessor.ConvertAllGameUI(lan);
            return true;
        }

        void ChangeUpdateFormLan(string lan)
        {
            // Copies the whole launcher UI base folder, including subfolders, into the launcher
            // project one level up; nothing happens when the source folder is absent.
            string sourceDir = string.Format("Assets/Launcher/Resources/LauncherUI/Base", lan);
            string targetDir = string.Format("../Launcher/Assets/GameAssets/Resources/LauncherUI/Base", lan);
            if (Directory.Exists(sourceDir))
            {
                string[] files = Directory.GetFiles(sourceDir, "*.*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string targetFile = files[i].Replace(sourceDir, targetDir);
                    // Directory.GetFiles can return backslash separators on Windows, so the path
                    // is normalized before the folder is cut at its last '/'.
                    string nsTPath = targetFile.Replace("\\", "/");
                    string pathFiles = nsTPath.Substring(0, nsTPath.LastIndexOf("/"));
                    if (!Directory.Exists(pathFiles))
                        Directory.CreateDirectory(pathFiles);
                    File.Copy(files[i], targetFile, true);
                }
            }

        }

        /// <summary>
        /// Example for "UINewTitleFont.prefab" and TW: it tries
        /// "…/Local/TW/Fonts/UINewTitleFont.ttf", then "…/Local/TW/Fonts/UINewMainFont.ttf", and
        /// fails only if neither exists. With no ReplaceFont hook the check still runs but nothing
        /// is replaced.
        /// </summary>
        bool setFont(string fontPath, string lan)
        {
            string fontName = Path.GetFileNameWithoutExtension(fontPath);
            string prefabName = fontName + ".prefab";
            if (!FontDic.ContainsKey(prefabName))
                return true;
            string lanTTFPath = "";
            lanTTFPath = string.Format("Assets/GameAssets/RawResources/uinew/Local/{0}/Fonts/{1}", lan, FontDic[prefabName]);

            //容错，如果没找到目标语言的TTF，则使用该语言下的主字体
            if (!File.Exists(lanTTFPath))
            {
                lanTTFPath = string.Format("Assets/GameAssets/RawResources/uinew/Local/{0}/Fonts/{1}", lan, "UINewMainFont.ttf");
                if (!File.Exists(lanTTFPath))
                {
                    SetFail(string.Format("setFont -> 目标语言TTF文件不存在： {0}", lanTTFPath));
                    return false;
                }
            }

            if (Register.ReplaceFont != null)
            {
                Register.ReplaceFont((fontPath), lanTTFPath);
            }
                
            return true;
        }

        /// <summary>
        /// Probes candidate files in a fixed order and returns false only when none exists. The
        /// module is the text before the first '_' when that is not at index 0, so "UINewBag_Icon"
        /// gives module "UINewBag".
        /// </summary>
        bool getAtlasPath(string atlasName, string lan, out string outPath)
        {
            outPath = "";
            string sATLAS_MODULE = atlasName;
            if (atlasName.IndexOf("_") > 0)
            {
                sATLAS_MODULE = atlasName.Substring(0, atlasName.IndexOf("_"));
            }
            string atlasPath;

            // Login atlases try the language's login prefab and then Global's; if neither exists,
            // the general search below still runs.
            if (atlasName.IndexOf("UINewLogin") >= 0)
            {
                string loginAtlasPath = string.Format(LanLoginAtlasRootEx, lan);
                if (!File.Exists(loginAtlasPath))
                {
                    loginAtlasPath = string.Format(LanLoginAtlasRootEx, lan);
                    if (File.Exists(loginAtlasPath))
                    {
                        outPath = loginAtlasPath;
                        return true;
                    }
                    else
                    {
                        loginAtlasPath = string.Format(LanLoginAtlasRootEx, "Global");
                        if (File.Exists(loginAtlasPath))
                        {
                            outPath = loginAtlasPath;
                            return true;
                        }
                    }
                }
                else
                {
                    outPath = loginAtlasPath;
                    return true;
                }
            }


            // For TW, "UINewBag_Icon" and an iOS target, the order is
            // …/Local/TW/Atlas/UINewBag/UINewBag_Icon.prefab, then
            // …/TW/Atlas/UINewBag/IOS/UINewBag_Icon.prefab, then the Android folder, then
            // …/Local/Global/Atlas/UINewBag/UINewBag_Icon.prefab.
            atlasPath = string.Format(LanAtlasRoot, lan, sATLAS_MODULE, atlasName);
            if (!File.Exists(atlasPath))
            {
                atlasPath = string.Format(LanAtlasRootEx, lan, sATLAS_MODULE, atlasName, PackageManager.GetSourceDirByBuildTarget());

                if (!File.Exists(atlasPath))
                {
                    atlasPath = string.Format(LanAtlasRootEx, lan, sATLAS_MODULE, atlasName, "Android");
                    if (!File.Exists(atlasPath))
                    {
                        atlasPath = string.Format(LanAtlasRoot, "Global", sATLAS_MODULE, atlasName);
                        if (!File.Exists(atlasPath))
                        {
                            return false;
                        }
                    }
                }
            }
            outPath = atlasPath;
            return true;
        }

        /// <summary>
        /// 更换非中文语言的国内版图集
        /// </summary>
        /// <param name="lan"></param>
        public static void ChangeLan(string lan)
        {
            // Reset empties the queue, extra work and language list before SetLanguage refills it,
            // splitting "TW_QD" into language TW and channel QD. AddResource skips the job if
            // PackageLocker reports it already packaged, and Start hooks PackageManager.Update
            // into the editor update.
            PackageManager.Reset();
            PackageLocker.CloseLockFile(true);
            PackageManager.SetLanguage(lan);
            PackageManager.AddResource<ChangeUIAndAtlasFontLan>();
            PackageManager.Start();
        }
    }
}
