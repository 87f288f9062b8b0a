/*
 * Packs the game's UI prefabs (forms, atlases and fonts) into a per-language copy for each entry
 * in PackageManager.LanguageList. Constructors sort the input paths into three lists. AfterPackage
 * then works through them in a fixed order: forms first, with reference-clearing hooks over every
 * atlas and font prefab, then atlases, then fonts, and finally the base packaging step. Each stage
 * copies source prefabs from GameUI into a GameUI_<language> folder, runs an optional Register
 * hook on each copy, and records the copy's path in _sourceFilesAfterCheck. The static Package
 * helpers reset PackageManager, set the languages and start a run with one of these instances.
 */
using UnityEditor;
using UnityEngine;
using Telnefen.Package;
using System.IO;
using Telnefen.Package.Tool;
using System.Collections.Generic;
using System;

public class NewGameUI : BasePkg
{
    /// <summary>
    /// The three lists stay null until a constructor or an AddAll* call fills them; AfterPackage
    /// skips any stage whose list is null or empty.
    /// </summary>
    List<string> _pkgFontList = null;
    List<string> _pkgAtlasList = null;
    List<string> _pkgFormList = null;

    /// <summary>
    /// Collects every form, atlas and font prefab, so a run built this way processes all three
    /// stages.
    /// </summary>
    public NewGameUI()
    {
        AddAllForm();
        AddAllAtlas();
        AddAllFont();
        base.Init(new List<string>(), ResourceType.GameUI);
    }

    /// <summary>
    /// With fillAll false all three lists stay null, which lets callers fill only the lists they
    /// need through AddAllAtlas or AddAllFont.
    /// </summary>
    public NewGameUI(bool fillAll)
    {
        if (fillAll)
        {
            AddAllForm();
            AddAllAtlas();
            AddAllFont();
        }
        base.Init(new List<string>(), ResourceType.GameUI);
    }

    /// <summary>
    /// The tests run in order, so a path containing both "Base/Atlas/" and "Form/" is treated as an
    /// atlas. A path matching none of the three is dropped, and then every list stays null.
    /// </summary>
    public NewGameUI(string file)
    {
        if (file.Contains("Base/Atlas/"))
        {
            _pkgAtlasList = new List<string>();
            _pkgAtlasList.Add(file);
        }
        else if (file.Contains("Base/Font/"))
        {
            _pkgFontList = new List<string>();
            _pkgFontList.Add(file);            
        }
        else if (file.Contains("Form/"))
        {
            _pkgFormList = new List<string>();
            _pkgFormList.Add(file);
        }
        base.Init(new List<string>(), ResourceType.GameUI);
    }

    /// <summary>
    /// Sorts each path by the same rules as the single-file constructor and creates a list only the
    /// first time it gets a match. For example, ["…/GameUI/Form/Bag.prefab",
    /// "…/GameUI/Base/Font/Main.prefab"] leaves _pkgAtlasList null, so AfterPackage skips the atlas
    /// stage.
    /// </summary>
    public NewGameUI(List<string> files)
    {
        for (int i = 0; i < files.Count; ++i)
        {
            string file = files[i];
            if (file.Contains("Base/Atlas/"))
            {
                if(_pkgAtlasList == null)
                {
                    _pkgAtlasList = new List<string>();
                }
                _pkgAtlasList.Add(file);
            }
            else if (file.Contains("Base/Font/"))
            {
                if (_pkgFontList == null)
                {
                    _pkgFontList = new List<string>();
                }
                _pkgFontList.Add(file);
            }
            else if (file.Contains("Form/"))
            {
                if (_pkgFormList == null)
                {
                    _pkgFormList = new List<string>();
                }
                _pkgFormList.Add(file);
            } 
        }
        base.Init(new List<string>(), ResourceType.GameUI);
    }

    /// <summary>
    /// The check list is cleared first so it holds only the paths produced in this run. Each stage
    /// saves assets, force-refreshes the database and unloads unused assets only when a hook
    /// reports a change, so the next stage sees the updated files.
    /// </summary>
    public override void AfterPackage()
    {
        _sourceFilesAfterCheck.Clear();
        if (_pkgFormList != null && _pkgFormList.Count > 0)
        {
            // Atlas and font references are cleared, and that change saved, before DealForms runs,
            // so the form copies are made from prefabs without those references.
            bool bDeal = false;
            bDeal |= DisAtlasRefrence();
            bDeal |= DisFontRefrence();
            if (bDeal)
            {
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                UnityEngine.Resources.UnloadUnusedAssets();
            }
            bDeal = false;
            bDeal |= DealForms();
            if (bDeal)
            {
                 AssetDatabase.SaveAssets();
                 AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                 UnityEngine.Resources.UnloadUnusedAssets();
            }
        }
        if (_pkgAtlasList != null && _pkgAtlasList.Count > 0)
        {
            bool bDeal = DealAtlass();
            if (bDeal)
            {
                AssetDatabase.SaveAssets();
                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                UnityEngine.Resources.UnloadUnusedAssets();
            }
        }
        if (_pkgFontList != null && _pkgFontList.Count > 0)
        {
             bool bDeal = DealFonts();
             if (bDeal)
             {
                 AssetDatabase.SaveAssets();
                 AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                 UnityEngine.Resources.UnloadUnusedAssets();
             }
        }
        base.AfterPackage();
    }
    /// <summary>
    /// Runs the NewDisAtlasReference hook on every atlas prefab under the fixed Base/Atlas folder,
    /// not only on the atlases chosen for this run. Returns true if any call reported a change. An
    /// exception is logged with the prefab path and does not stop the loop.
    /// </summary>
    bool DisAtlasRefrence()
    {
        if (Register.NewDisAtlasReference != null)
        {
            bool bDispose = false;
            string path = "Assets/GameAssets/Resources/GameUI/Base/Atlas";
            List<string> pkgAtlass = Utils.GetFiles(path, "*.prefab", SearchOption.AllDirectories);
            for (int i = 0; i < pkgAtlass.Count; ++i)
            {
                try
                {
                    bDispose |= Register.NewDisAtlasReference(pkgAtlass[i]);
                }
                catch (Exception e)
                {
                    PkgLogFile.Write(pkgAtlass[i] + "    " + e.ToString());
                }
            }
            return bDispose;
        }
        return false;
    }
    /// <summary>
    /// Does the same for every font prefab under Base/Font through the NewDisFontReference hook.
    /// Returns false when the hook is not set.
    /// </summary>
    bool DisFontRefrence()
    {
        if (Register.NewDisFontReference != null)
        {
            bool bDispose = false;
            string path = "Assets/GameAssets/Resources/GameUI/Base/Font";
            List<string> pkgFonts = Utils.GetFiles(path, "*.prefab", SearchOption.AllDirectories);
            for (int i = 0; i < pkgFonts.Count; ++i)
            {
                try
                {
                    bDispose |= Register.NewDisFontReference(pkgFonts[i]);
                }
                catch (Exception e)
                {
                    PkgLogFile.Write(pkgFonts[i] + "    " + e.ToString());
                }
            }
            return bDispose;
        }
        return false;
    }
    /// <summary>
    /// Works in two passes. The first copies each form that is not already language-specific into
    /// the matching GameUI_&lt;language&gt; path. The second runs the form hook on those copies.
    /// </summary>
    bool DealForms()
    {
        bool bRefresh = false;
        //先拷贝出对应的form文件
        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
                       
            string lan = PackageManager.LanguageList[j];
            for (int i = 0; i < _pkgFormList.Count; ++i)
            {
                string orgPath = _pkgFormList[i];
				//如果已经是UIGameMute_CH形式的,就不需要继续处理了
                if (!orgPath.Contains("GameUI_"))
                {
                    // For example, lan "EN" turns
                    // "Assets/GameAssets/Resources/GameUI/Form/Bag.prefab" into
                    // "Assets/GameAssets/Resources/GameUI_EN/Form/Bag.prefab". The folder is then
                    // "…/GameUI_EN/Form", which is created if it is missing, and any existing copy
                    // is overwritten.
                    string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lan);
                    string folder = tarPath.Substring(0, tarPath.LastIndexOf('/'));
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.Copy(orgPath, tarPath, true);
                    bRefresh = true;
                }
            }
        }
        if (bRefresh)
        {
            // A single refresh after all copies lets the database import the new files before
            // LoadAssetAtPath and the hooks touch them.
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
        }
        bRefresh = false;

        // This default font prefab is handed to every form hook call; it is null if the prefab is
        // missing.
        GameObject defFont = AssetDatabase.LoadAssetAtPath<GameObject>("Assets/GameAssets/Resources/GameUI/Base/Font/UINewMainFont.prefab");

        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
            string lan_and_channel = PackageManager.LanguageList[j];
            // The split-out language is used only to look up the language id. Target paths use the
            // full lan_and_channel string, matching the folders made by the copy pass.
            string lan = LanguageDefine.GetLanFromLanAndChannelStr(lan_and_channel);
            int languageId = LanguageDefine.GetLanguageId(lan);
            Dictionary<string, string> dictAllLanguage = null;
            // For "CH" the dictionary stays null, so the hook receives no translation table for
            // that entry.
            if (lan_and_channel != "CH")
            {
                dictAllLanguage = LanExcelProcessor.GetAllLanguage(languageId);
            }
            int cnt = _pkgFormList.Count;
            for (int i = 0; i < cnt; ++i)
            {
                string orgPath = _pkgFormList[i];
                if (orgPath.Contains("GameUI_"))//如果已经是带语言的
                {
                    if (!orgPath.Contains("GameUI_" + lan_and_channel))//如果当前放置源文件的语言不是正在打包的语言
                    {
                        UnityEngine.Debug.LogErrorFormat("选中资源错误，本资源不能出其他语言的资源文件！！ {0}", orgPath);
                    }
                    else
                    {
                        // A source that already sits in this language's folder is packed as it is,
                        // without copying or running a hook.
                        _sourceFilesAfterCheck.Add(orgPath);
                    }
                }
                else
                {
                    try
                    {
                        string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lan_and_channel);
                        if (Register.NewPkgBeforeDealForm != null)
                        {
                            if (Register.NewPkgBeforeDealForm(tarPath, dictAllLanguage, defFont))
                            {
                                AssetDatabase.SaveAssets();
                                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                                bRefresh = true;
                                // The progress fraction is i/cnt, for example 3/10 gives 0.3. It
                                // only advances when the hook reports a change.
                                EditorUtility.DisplayProgressBar("NewGameUI", string.Format("NewPkgBeforeDealForm {0}/{1}", i, cnt), i / (float)cnt);
                            }
                            // The target is added to the check list only when the hook is set.
                            // Without a hook, copied forms are not packed.
                            _sourceFilesAfterCheck.Add(tarPath);
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing form is logged and skipped, and the remaining forms and
                        // languages still run.
                        PkgLogFile.Write(orgPath + "      " + e.ToString());
                    }
                }
            }
        }
        return bRefresh;
    }
    /// <summary>
    /// Uses the same copy pass and hook pass as DealForms, but the hook receives the raw language
    /// string instead of a translation dictionary and a default font.
    /// </summary>
    bool DealAtlass()
    {
        bool bRefresh = false;
        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
            string lan = PackageManager.LanguageList[j];
            for (int i = 0; i < _pkgAtlasList.Count; ++i)
            {
                string orgPath = _pkgAtlasList[i];
				//如果已经是UIGameMute_CH形式的,就不需要继续处理了
                if (!orgPath.Contains("GameUI_"))
                {
                    string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lan);
                    string folder = tarPath.Substring(0, tarPath.LastIndexOf('/'));
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.Copy(orgPath, tarPath, true);
                    bRefresh = true;
                }
            }
        }
        if (bRefresh)
        {
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
        }
        bRefresh = false;
        // The second pass reads the same copied targets. An atlas already inside a GameUI_ folder
        // is accepted only for the language whose name it contains.
        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
            string lanStr = PackageManager.LanguageList[j];

            int cnt = _pkgAtlasList.Count;
            for (int i = 0; i < cnt; ++i)
            {
                string orgPath = _pkgAtlasList[i];

                if (orgPath.Contains("GameUI_"))//如果已经是带语言的
                {
                    if (!orgPath.Contains("GameUI_" + lanStr))//如果当前放置源文件的语言不是正在打包的语言
                    {
                        UnityEngine.Debug.LogErrorFormat("选中资源错误，本资源不能出其他语言的资源文件！！ {0}", orgPath);
                    }
                    else
                    {
                        _sourceFilesAfterCheck.Add(orgPath);
                    }
                }
                else
                {
                    try
                    {
                        string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lanStr);
                        if (Register.NewPkgBeforeDealAtlas != null)
                        {
                            if (Register.NewPkgBeforeDealAtlas(tarPath, lanStr))
                            {
                                AssetDatabase.SaveAssets();
                                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                                bRefresh = true;
                                EditorUtility.DisplayProgressBar("NewGameUI", string.Format("NewPkgBeforeDealAtlas {0}/{1}", i, cnt), i / (float)cnt);
                            }
                            _sourceFilesAfterCheck.Add(tarPath);
                        }
                    }
                    catch (Exception e)
                    {
                        PkgLogFile.Write(orgPath + "      " + e.ToString());
                    }
                }
            }
        }
        return bRefresh;
    }
    /// <summary>
    /// Uses the same copy pass and hook pass, and also loads the per-language UINewMainFont.ttf for
    /// each font copy.
    /// </summary>
    bool DealFonts()
    {
        bool bRefresh = false;
        //先拷贝出对应的Font文件
        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
            string lan = PackageManager.LanguageList[j];
            for (int i = 0; i < _pkgFontList.Count; ++i)
            {
                string orgPath = _pkgFontList[i];
				//如果已经是UIGameMute_CH形式的,就不需要继续处理了
                if (!orgPath.Contains("GameUI_"))
                {
                    string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lan);
                    string folder = tarPath.Substring(0, tarPath.LastIndexOf('/'));
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                    File.Copy(orgPath, tarPath, true);
                    bRefresh = true;
                }
            }
        }
        if (bRefresh)
        {
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
        }
        bRefresh = false;
        for (int j = 0; j < PackageManager.LanguageList.Count; ++j)
        {
            string lan = PackageManager.LanguageList[j];

            int cnt = _pkgFontList.Count;
            for (int i = 0; i < cnt; ++i)
            {
                string orgPath = _pkgFontList[i];
                //确保生成的语言带有语言的标志
                if (orgPath.Contains("GameUI_"))
                {
                    if (!orgPath.Contains("GameUI_" + lan))
                    {
                        UnityEngine.Debug.LogErrorFormat("选中资源错误，本资源不能出其他语言的资源文件！！ {0}", orgPath);
                    }
                    else
                    {
                        _sourceFilesAfterCheck.Add(orgPath);
                    }
                }
                else
                {
                    try
                    {
                        string tarPath = orgPath.Replace("Assets/GameAssets/Resources/GameUI", "Assets/GameAssets/Resources/GameUI_" + lan);
                        // For example, lan "EN" gives
                        // "Assets/GameAssets/RawResources/uinew/Local/EN/Fonts/UINewMainFont.ttf".
                        string ttfPath = string.Format("Assets/GameAssets/RawResources/uinew/Local/{0}/Fonts/UINewMainFont.ttf", lan);
                        UnityEngine.Font f = AssetDatabase.LoadAssetAtPath<Font>(ttfPath);
                        // When that TTF is missing, the hook is not called and the target is not
                        // added to the check list, so that font is left out for this language.
                        if (f == null)
                        {
                            PkgLogFile.Write(@"打包Font文件失败，没有找到默认字体 {0}", ttfPath);
                        }
                        else if (Register.NewPkgBeforeDealFont != null)
                        {
                            if (Register.NewPkgBeforeDealFont(tarPath, lan, f))
                            {
                                AssetDatabase.SaveAssets();
                                AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
                                bRefresh = true;
                                EditorUtility.DisplayProgressBar("NewGameUI", string.Format("NewPkgBeforeDealFont {0}/{1}", i, cnt), i / (float)cnt);
                            }
                            _sourceFilesAfterCheck.Add(tarPath);
                        }
                    }
                    catch (Exception e)
                    {
                         PkgLogFile.Write(orgPath + "       " + e.ToString());
                    }
                }
            }
        }
        return bRefresh;
    }
    /// <summary>
    /// Scans the GameUI resource root for prefabs, passing an exclusion pattern string and "/Temp"
    /// to Utils.GetFiles. The atlas and font scans use the same filter.
    /// </summary>
    void AddAllForm()
    {
        string resPath = PkgConstDefine.GetPathByType(ResourceType.GameUI);
		this._pkgFormList = Utils.GetFiles(resPath, "*.prefab", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/Temp");
    }
    /// <summary>
    /// Atlases and fonts both live under the FontAtlas root, in its /Atlas and /Font subfolders.
    /// </summary>
    public void AddAllAtlas()
    {
        string resPath = PkgConstDefine.GetPathByType(ResourceType.FontAtlas);
        resPath += "/Atlas";
        this._pkgAtlasList = Utils.GetFiles(resPath, "*.prefab", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/Temp");
    }
    public void AddAllFont()
    {
        string resPath = PkgConstDefine.GetPathByType(ResourceType.FontAtlas);
        resPath += "/Font";
        this._pkgFontList = Utils.GetFiles(resPath, "*.prefab", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/Temp");
    }
    /// <summary>
    /// Resets PackageManager, sets a single language, registers NewGameUI by type and starts the
    /// run.
    /// </summary>
    public static void Package(string lan = "CH")
    {
        PackageLocker.CloseLockFile(true);
        PackageManager.Reset();
        PackageManager.SetLanguage(lan);
        PackageManager.AddResource<NewGameUI>();
        PackageManager.Start();
    }
    /// <summary>
    /// Does the same as the single-language overload, but passes several languages so that
    /// DealForms, DealAtlass and DealFonts each loop over all of them.
    /// </summary>
    public static void Package(params string[] lan)
    {
        PackageLocker.CloseLockFile(true);
        PackageManager.Reset();
        PackageManager.SetLanguage(lan);
        PackageManager.AddResource<NewGameUI>();
        PackageManager.Start();
    }

    /// <summary>
    /// Builds an instance from an explicit path list, with the paths sorted by the list
    /// constructor.
    /// </summary>
    public static NewGameUI CreateIns(List<string> files)
    {
        return new NewGameUI(files);
    }

    /// <summary>
    /// Uses the fillAll false constructor and fills only the font list, so AfterPackage skips the
    /// form and atlas stages, including the reference-clearing hooks.
    /// </summary>
    public static void PackageAllFont(string lan = "CH")
    {
        PackageLocker.CloseLockFile(true);
        PackageManager.Reset();
        PackageManager.SetLanguage(lan);
        NewGameUI pkg = new NewGameUI(false);
        pkg.AddAllFont();
        PackageManager.AddResource(pkg);
        PackageManager.Start();
    }
    /// <summary>
    /// Fills only the atlas list, so only the atlas stage runs.
    /// </summary>
    public static void PackageAllAtlas(string lan = "CH")
    {
        PackageLocker.CloseLockFile(true);
        PackageManager.Reset();
        PackageManager.SetLanguage(lan);
        NewGameUI pkg = new NewGameUI(false);
        pkg.AddAllAtlas();
        PackageManager.AddResource(pkg);
        PackageManager.Start();
    }
    /// <summary>
    /// Fills the atlas and font lists but leaves forms null, so the atlas stage runs before the
    /// font stage and no form processing happens.
    /// </summary>
    public static void PackageAllAtlasAndFont(string lan = "CH")
    {
        PackageLocker.CloseLockFile(true);
        PackageManager.Reset();
        PackageManager.SetLanguage(lan);
        NewGameUI pkg = new NewGameUI(false);
        pkg.AddAllAtlas();
        pkg.AddAllFont();
        PackageManager.AddResource(pkg);
        PackageManager.Start();
    }
}
