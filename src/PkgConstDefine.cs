/*
 * Holds the paths the packaging tools use, nearly all of them relative. "Assets/..." paths point
 * inside the Unity project, while "../" and "../../" paths reach sibling folders such as the Core
 * runtime projects, the Launcher project, SubResource output and the Tool scripts. ResourcePathDic
 * maps each ResourceType to its asset folder, and both GetPathByType overloads read from it, one
 * optionally adding a language. The Launcher helpers and GetSubResourceResPath build paths under
 * LauncherResPath, LauncherRawResPath and C_SUBRESOURCE_ROOT. Several constants name the same
 * folder twice and must be changed together.
 */
using System.Collections.Generic;
using System.Text;

namespace Telnefen.Package
{
    public class PkgConstDefine
    {
        #region
        /// <summary>
        /// Lists the runtime module source folders. CoreLuncherPath holds the same eight module
        /// folders in the same order inside the Launcher copy, so index i names the same module in
        /// both arrays.
        /// </summary>
        public static string[] CoreSourcesPath = 
        {
            "../Core/Runtime/SelrifenBase",
            "../Core/Runtime/SelrifenCore",
            "../Core/Runtime/SelrifenDeclare",
            "../Core/Runtime/SelrifenLogic",
            "../Core/Runtime/SelrifenUIForm",
            "../Core/Runtime/SelrifenUpdate",
            "../Core/Runtime/SelrifenSDK",
            "../Core/Runtime/SelrifenUpdateForm",
        };
        /// <summary>
        /// Every entry sits under CN_LAUNCHER_CORE_RUNTIME_PATH; keep this array aligned with
        /// CoreSourcesPath when adding or removing a module.
        /// </summary>
        public static string[] CoreLuncherPath =
        {
            "../Launcher/Assets/Core/Runtime/SelrifenBase",
            "../Launcher/Assets/Core/Runtime/SelrifenCore",
            "../Launcher/Assets/Core/Runtime/SelrifenDeclare",
            "../Launcher/Assets/Core/Runtime/SelrifenLogic",
            "../Launcher/Assets/Core/Runtime/SelrifenUIForm",
            "../Launcher/Assets/Core/Runtime/SelrifenUpdate",
             "../Launcher/Assets/Core/Runtime/SelrifenSDK",
              "../Launcher/Assets/Core/Runtime/SelrifenUpdateForm"
        };
        #endregion


        //资源类型和路径
        private static Dictionary<ResourceType, string> _resourcePathDic;
        /// <summary>
        /// Built on first read and then reused for every later call. Dictionary.Add throws on a
        /// repeated key, so each ResourceType may be listed only once, and types not listed make
        /// GetPathByType return "".
        /// </summary>
        public static Dictionary<ResourceType, string> ResourcePathDic
        {
            get
            {
                if (_resourcePathDic == null)
                {
                    _resourcePathDic = new Dictionary<ResourceType, string>();
                    _resourcePathDic.Add(ResourceType.Animation, PkgConstDefine.C_RESOURCE_ROOT + "/Animation");
                    _resourcePathDic.Add(ResourceType.Config, PkgConstDefine.C_RESOURCE_ROOT + "/Config");
                    _resourcePathDic.Add(ResourceType.Default, PkgConstDefine.C_RESOURCE_ROOT + "/Default");
                    // GameUI and FontAtlas both contain a "GameUI" segment, which the language
                    // overload of GetPathByType rewrites instead of appending a subfolder.
                    _resourcePathDic.Add(ResourceType.GameUI, PkgConstDefine.C_SELRIFEN_GAME_FORM);
                    _resourcePathDic.Add(ResourceType.FontAtlas, PkgConstDefine.C_RESOURCE_ROOT + "/GameUI/Base");
                    _resourcePathDic.Add(ResourceType.MapInfo, PkgConstDefine.C_RESOURCE_ROOT + "/MapInfo");
                    _resourcePathDic.Add(ResourceType.Prefab, PkgConstDefine.C_RESOURCE_ROOT + "/Prefab");
					// Shader, Scene, Cinematic, SceneConfig and VFXTexure point outside
					// C_RESOURCE_ROOT. Shader names the same folder as CN_MAIN_SHADER_PATH,
					// without the "./" prefix.
					_resourcePathDic.Add(ResourceType.Shader, "Assets/GameAssets/RawResources/shader");
                    _resourcePathDic.Add(ResourceType.Sound, PkgConstDefine.C_RESOURCE_ROOT + "/Sound");
					_resourcePathDic.Add(ResourceType.Texture, PkgConstDefine.C_RESOURCE_ROOT + "/Texture");
                    _resourcePathDic.Add(ResourceType.TimeLine, PkgConstDefine.C_RESOURCE_ROOT + "/TimeLine");
                    _resourcePathDic.Add(ResourceType.VFX, PkgConstDefine.C_RESOURCE_ROOT + "/VFX");
                    _resourcePathDic.Add(ResourceType.Scene, "Assets/GameAssets/ExportResources/Scene");
                    _resourcePathDic.Add(ResourceType.DefaultScene, PkgConstDefine.C_RESOURCE_ROOT + "/Default/Scene");
					_resourcePathDic.Add(ResourceType.Cinematic, "Assets/StreamingAssets/Cinematics");
					_resourcePathDic.Add(ResourceType.Video, PkgConstDefine.C_RESOURCE_ROOT + "/Video");
					_resourcePathDic.Add(ResourceType.SceneConfig, "Assets/StreamingAssets/GameAssets/Resources/SceneConfig");
					_resourcePathDic.Add(ResourceType.ProTo, PkgConstDefine.C_RESOURCE_ROOT + "/proto");
                    _resourcePathDic.Add(ResourceType.VFXTexure, C_RAW_VFX_TEXTURE_PATH);
                }
                return _resourcePathDic;
            }
        }
        /// <summary>
        /// An unlisted type returns an empty string rather than throwing.
        /// </summary>
        public static string GetPathByType(ResourceType type)
        {
            if (ResourcePathDic.ContainsKey(type))
            {
                return ResourcePathDic[type];
            }
            return "";
        }
        /// <summary>
        /// GameUI and FontAtlas get the language inserted into the folder name; every other type
        /// gets it appended as a subfolder. With "EN", GameUI becomes
        /// "Assets/GameAssets/Resources/GameUI_EN/Form" and Texture becomes
        /// "Assets/GameAssets/Resources/Texture/EN". Replace changes every "GameUI" occurrence, and
        /// each of these two paths has exactly one.
        /// </summary>
        public static string GetPathByType(ResourceType type,string lan)
        {
            string path = "";
            if (ResourcePathDic.ContainsKey(type))
            {
                path = ResourcePathDic[type];
            }
            else return path;
            if(type== ResourceType.GameUI || type == ResourceType.FontAtlas)
            {
                path = path.Replace("GameUI", "GameUI_" + lan);
            }else
                path = path+"/"+lan;
            return path;
        }
        /// <summary>
        /// Null or empty input returns LauncherResPath itself. Backslashes become '/' and one
        /// leading '/' is dropped before joining, so \Default\UIRoot.prefab gives
        /// "../Launcher/Assets/GameAssets/Resources/Default/UIRoot.prefab"; a second leading slash
        /// would remain.
        /// </summary>
        public static string GetLuancherPath(string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return LauncherResPath;
            }
            relative = relative.Replace("\\", "/");
            if (relative.StartsWith("/"))
            {
                relative = relative.Substring(relative.IndexOf("/") + 1);
            }
            return LauncherResPath + "/" + relative;
        }
        /// <summary>
        /// Applies the same normalisation as GetLuancherPath, but rooted at LauncherRawResPath.
        /// </summary>
        public static string GetLuancherRawResPath(string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return LauncherRawResPath;
            }
            relative = relative.Replace("\\", "/");
            if (relative.StartsWith("/"))
            {
                relative = relative.Substring(relative.IndexOf("/") + 1);
            }
            return LauncherRawResPath + "/" + relative;
        }
        /// <summary>
        /// Starts with C_SUBRESOURCE_ROOT, a '/' and the platform folder from
        /// PackageManager.GetSubResPlatformDir, then adds each non-empty segment after a '/'. The
        /// segments ("Bundle", null, "ui") append "/Bundle/ui", and with no segments the result is
        /// just the root and platform folder.
        /// </summary>
        public static string GetSubResourceResPath(params string[] pathArray)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(C_SUBRESOURCE_ROOT);
            sb.Append("/");
            sb.Append(PackageManager.GetSubResPlatformDir());
            for (int i = 0; i < pathArray.Length; i++)
            {
                if (!string.IsNullOrEmpty(pathArray[i]))
                {
                    sb.Append("/");
                    sb.Append(pathArray[i]);
                }
            }
            return sb.ToString();
        }
        #region 打包工具目录

        /// <summary>
        /// Most ResourcePathDic entries and C_SELRIFEN_GAME_FORM are built from this root, so
        /// changing it moves them all.
        /// </summary>
        public const string C_RESOURCE_ROOT = "Assets/GameAssets/Resources";

		public const string C_SELRIFEN_GAME_FORM = PkgConstDefine.C_RESOURCE_ROOT + "/GameUI/Form";

        #region StringDefine
        public const string C_STRINGDEFINE_TEMP_PATH = "../SubResource/Temp/StringDefine/Source";
        #endregion

        #region 工程代码编译
        public const string C_SELRIFEN_DLL_SOLUTION = "../Core/Runtime/SelrifenCore.sln";

        public const string C_SELRIFEN_DLL_PROJ_LOGIC = "../Core/Runtime/SelrifenLogic/SelrifenLogic.csproj";

        public const string C_SELRIFEN_DLL_PROJ_UIFORM = "../Core/Runtime/SelrifenUIForm/SelrifenUIForm.csproj";

        public const string C_SELRIFEN_DLL_PROJ_UPDATEFORM = "../Core/Runtime/SelrifenUpdateForm/SelrifenUpdateForm.csproj";

        public const string C_SELRIFEN_DLL_PROJ_SELRIFEN_LUNCHER = "../Core/Runtime/SelrifenLauncher/SelrifenLauncher.csproj";

        /// <summary>
        /// This constant and C_SELRIFEN_DLL_LOGIC_PLUGIN_DIR, C_SELRIFEN_DLL_UIFORM_DIR and
        /// C_SELRIFEN_DLL_UPDATEFORM_FORM_DIR hold the same values as CN_CODE_TARGET,
        /// CN_PLUGINS_TARGET, CN_UIFORM_TARGET and CN_UPDATE_UIFORM_TARGET.
        /// </summary>
        public const string C_SELRIFEN_DLL_LOGIC_CODE_DIR = "../Core/Runtime/SelrifenLogic/Code";

        public const string C_SELRIFEN_DLL_LOGIC_PLUGIN_DIR = "../Core/Runtime/SelrifenLogic/Plugins";

        public const string C_SELRIFEN_DLL_UIFORM_CENTER_DIR = "../Core/Runtime/SelrifenUIForm/GameUI/Center";

        public const string C_SELRIFEN_DLL_UIFORM_COMMON_DIR = "../Core/Runtime/SelrifenUIForm/GameUI/Common";

        public const string C_SELRIFEN_DLL_UIFORM_FORM_DIR = "../Core/Runtime/SelrifenUIForm/GameUI/Form";

        public const string C_SELRIFEN_DLL_UIFORM_DIR = "../Core/Runtime/SelrifenUIForm/GameUI";

        public const string C_SELRIFEN_DLL_UPDATEFORM_FORM_DIR = "../Core/Runtime/SelrifenUpdateForm/UpdateFormDll";

        public const string C_LAUNCHER_NGUI_DIR = "../Launcher/Assets/Launcher/ExternalLibs/NGUI";
        public const string C_LAUNCHER_FINGERGESTURE_DIR = "../Launcher/Assets/Launcher/ExternalLibs/FingerGestures";
        public const string C_LAUNCHER_CAMERA_CURVE_DIR = "../Launcher/Assets/Launcher/ExternalLibs/ShakeCurve";
        /// <summary>
        /// Parent of the three ExternalLibs folders above, with the same value as
        /// CN_LAUNCHER_EXTERNALLIBS_TARGET.
        /// </summary>
        public const string C_LAUNCHER_EXTERNAL_LIBS_DIR = "../Launcher/Assets/Launcher/ExternalLibs";


        public const string C_SELRIFEN_LAUNCHER_PROJ_ROOT_LIBS_DIR = "../Core/Runtime/SelrifenLauncher/Source";
        public const string C_SELRIFEN_LAUNCHER_EXTERNAL_LIBS_DIR = "../Core/Runtime/SelrifenLauncher/Source/ExternalLibs";
        public const string C_SELRIFEN_LAUNCHER_ImageEffects_LIBS_DIR = "../Core/Runtime/SelrifenLauncher/Source/Standard Assets/Effects/ImageEffects/Scripts";
        public const string C_SELRIFEN_LAUNCHER_LOGIC_LIBS_DIR = "../Core/Runtime/SelrifenLauncher/Source/Logic";
        public const string C_SELRIFEN_LAUNCHER_FORM_SCRIPTS_LIBS_DIR = "../Core/Runtime/SelrifenLauncher/Source/LuncherForm/Scripts";
        public const string C_SELRIFEN_LAUNCHER_FORM_SCRIPTS_LIBS_SRC_DIR = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Form/Scripts";
        public const string C_SELRIFEN_LAUNCHER_LOGIC_LIBS_SRC_DIR = "../Launcher/Assets/Launcher/Logic";
        public const string C_LAUNCHER_BASE_DLL_PATH = "../Launcher/Assets/Plugins/References/TelnefenBase.dll";
        public const string C_LAUNCHER_DEFAULT_DLL_PATH = "../Launcher/Assets/GameAssets/Resources/References";

        public const string C_CLIENT_UIROOT_PATH = "Assets/GameAssets/Resources/Default/System/UIRoot.prefab";
        public const string C_LAUNCHER_UIROOT_PATH = "../Launcher/Assets/GameAssets/Resources/Default/System/UIRoot.prefab";

        public const string CN_LAUNCHER_STANDARD_ASSETS_PATH = "../Launcher/Assets/Standard Assets";
        public const string CN_CLIENT_STANDARD_ASSETS_PATH = "Assets/Standard Assets";

        public const string C_CLIENT_LAUNCHERUI_FORM_PATH = "Assets/Launcher/Resources/LauncherUI/Form";
		/// <summary>
		/// The {0} placeholder must be filled with string.Format before use;
		/// C_LAUNCHER_LAUNCHERUI_BASE_ATLAS_PATH is the Launcher folder without it.
		/// </summary>
		public const string C_CLIENT_LAUNCHERUI_BASE_PATH = "Assets/Launcher/Resources/LauncherUI/Base/{0}";
        public const string C_LAUNCHER_LAUNCHERUI_FORM_PATH= "../Launcher/Assets/GameAssets/Resources/LauncherUI/Form";
        public const string C_LAUNCHER_LAUNCHERUI_BASE_PATH = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Base/{0}";
        public const string C_LAUNCHER_LAUNCHERUI_BASE_ATLAS_PATH = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Base";

		public const string C_LAUNCHER_LAUNCHER_IMAGESHOW_PATH = "../Launcher/Assets/StreamingAssets/ImgShow";
        
		/// <summary>
		/// Both scene paths end in '/', so a file name can be appended directly.
		/// </summary>
		public const string C_CLIENT_LAUNCHERUI_SCENE_PATH = "Assets/Launcher/Scene/";
        public const string C_LAUNCHER_LAUNCHERUI_SCENE_PATH = "../Launcher/Assets/GameAssets/RawResources/Scene/";


		/// <summary>
		/// Unlike the other asset paths, this one has no "Assets/" prefix.
		/// </summary>
		public const string C_VIDEO_RESOURCES_TARGET_PATH = "GameAssets/Resources/Video";

		#endregion
		#endregion

		#region 打包数据导出工具

        /// <summary>
        /// Needs string.Format with one argument to name the batch file, whereas
        /// C_EXPORT_ALL_TOOL_PATH has no placeholder.
        /// </summary>
        public const string C_EXPORT_TOOL_PATH_FORMAT = "../../Tool/_Gadgets/BuildData/ExportExcleData_{0}.bat";
        public const string C_EXPORT_ALL_TOOL_PATH = "../../Tool/_Gadgets/ExportExcleData_All.bat";
        public const string C_READ_EXCEL_TOOL = "../../Tool/ReadExcel/ReadExcel/bin/Release";

        #endregion
        //工具打包后资源存放的目录
        public const string XmlRootPath = "../SubResource/BundleCfg";

        //文件改变记录保存配置文件的目录
        public const string FileRecorderSavePath = "../SubResource/FileRecorder";
        /// <summary>
        /// Root used by GetLuancherPath; the next constant is the root used by
        /// GetLuancherRawResPath.
        /// </summary>
        public const string LauncherResPath = "../Launcher/Assets/GameAssets/Resources";
	public const string LauncherRawResPath = "../Launcher/Assets/GameAssets/RawResources";

        //公共文档的扩展过滤名
		public const string CommonExceptionEx = ".svn|.DStore|.DS_Store|.meta|.cs";
        #region SubResource
        public const string C_PKG_LOCK_FILE = "../SubResource/PackageLockFile.txt";
        public const string C_PKG_PARAM_TEMP = "../SubResource/BuildClientTemp.txt";
        public const string C_PKG_Package_log = "../SubResource/PackageLog.txt";
        public const string C_PKG_PARAM = "../SubResource/BuildClient.txt";
        /// <summary>
        /// Shared root of the lock, parameter, log and translation files in this region, and the
        /// start of every GetSubResourceResPath result.
        /// </summary>
        public const string C_SUBRESOURCE_ROOT = "../SubResource";
        public const string C_PKG_NONE_TRANSLATE_SAVE_PATH = "../SubResource/TranslateNone.txt";

        #endregion

        #region 需要打包的dll
        /// <summary>
        /// The folder names below line up with those in the next region: Code, Plugins, GameUI and
        /// UpdateFormDll with CN_CODE_TARGET, CN_PLUGINS_TARGET, CN_UIFORM_TARGET and
        /// CN_UPDATE_UIFORM_TARGET, and ExternalLibs with CN_LAUNCHER_EXTERNALLIBS_TARGET.
        /// </summary>
        public const string CN_CODE_SOURCE = "./Assets/Code";

        public const string CN_PLUGINS_SOURCE = "./Assets/Plugins";

        public const string CN_UIFORM_SOURCE = "./Assets/GameAssets/Resources/GameUI";

        public const string CN_UPDATE_UIFORM_SOURCE = "./Assets/Launcher/UpdateFormDll";

        public const string CN_EXTERNALLIBS_SOURCE = "./Assets/Launcher/ExternalLibs";
        #endregion

        #region 源码build目录
        public const string CN_CODE_TARGET = "../Core/Runtime/SelrifenLogic/Code";

        public const string CN_PLUGINS_TARGET = "../Core/Runtime/SelrifenLogic/Plugins";

        public const string CN_UIFORM_TARGET = "../Core/Runtime/SelrifenUIForm/GameUI";

        public const string CN_UPDATE_TARGET = "../Core/Runtime/SelrifenUpdate/LauncherUpdate";

        public const string CN_UPDATE_UIFORM_TARGET = "../Core/Runtime/SelrifenUpdateForm/UpdateFormDll";

        public const string CN_LAUNCHER_EXTERNALLIBS_TARGET = "../Launcher/Assets/Launcher/ExternalLibs";

        /// <summary>
        /// Parent folder of every CoreLuncherPath entry.
        /// </summary>
        public const string CN_LAUNCHER_CORE_RUNTIME_PATH = "../Launcher/Assets/Core/Runtime";
        #endregion
        #region 其他资源

		/// <summary>
		/// Same folder as the Shader entry of ResourcePathDic; CN_LAUNCHER_SHADER_PATH is the
		/// matching folder in the Launcher project.
		/// </summary>
		public const string CN_MAIN_SHADER_PATH = "./Assets/GameAssets/RawResources/shader";
        public const string CN_LAUNCHER_SHADER_PATH = "../Launcher/Assets/GameAssets/RawResources/shader";
        /// <summary>
        /// Used as the VFXTexure entry of ResourcePathDic.
        /// </summary>
        public const string C_RAW_VFX_TEXTURE_PATH = "Assets/GameAssets/RawResources/vfx/fxresources/texture";
        #endregion

		public const string C_ATLAS_TEX_ROOT_PATH = "Assets/GameAssets/RawResources/uinew/Local";

    }
}
