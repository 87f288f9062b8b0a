/*
 * Constants shared by the language tools: language codes, the asset and code folders that are
 * scanned or copied, and the paths of the translation workbooks and the check report. Two small
 * helpers turn a language string into a code or an index. Relative paths are resolved from the
 * process working directory, which in the Unity editor is the project folder, so paths starting
 * with ".." point outside the project.
 */
using System;
using UnityEngine.Gonbest.MagicCube;

namespace Telnefen.Package.Tool
{
    public static class LanguageDefine
    {
        /// <summary>
        /// Passed by LanExcelProcessor.AddCHValueList as the column count when new texts are added.
        /// </summary>
        public const int LAN_COUNT = 6;
        public const string CH = "CH";
        public const string TW = "TW";
        public const string EN = "EN";
        public const string KR = "KR";
        public const string VIE = "VIE";
        public const string TH = "TH";
        public const string JP = "JP";

        /// <summary>
        /// 需要迁移到多语言的UI界面
        /// </summary>
        public const string UI_RESOURCE_PATH = "Assets/GameAssets/Resources/GameUI";

        /// <summary>
        /// 临时目录
        /// </summary>
        public const string RESOURCE_TEMP_DIR = "Assets/GameAssets/Resources/Temp";

        /// <summary>
        /// launcher迁移
        /// </summary>
        public const string CLIENT_LAUNCHER_BASE_PATH = "Assets/Launcher/Resources/LauncherUI/Base";

        /// <summary>
        /// launcher路径:(启动器存储的基础路径,启动后下载的最新的LauncherUI.asset 将会存储在该目录)
        /// 策划日常勿动!!!
        /// </summary>
        public const string LAUNCHER_BASE_PATH = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Base";

        /// <summary>
        /// 启动器更新数据的文本提示内容,放到netData文件夹下
        /// </summary>
        public const string LAUNCHER_UPDATE_CODE = "Assets/Launcher/UpdateFormDll/Data";

        /// <summary>
        /// 启动器界面提示代码
        /// </summary>
        public const string LAUNCHER_FORM_CODE = "Assets/Launcher/Resources/LauncherUI/Form/Scripts/StringData";

        /// <summary>
        /// 启动器需要迁移的路径
        /// </summary>
        public const string LAUNCHER_FORM_PATH = "Assets/Launcher/Resources/LauncherUI/Form/";
        /// <summary>
        /// UI界面的中文代码收集目录
        /// </summary>
        public const string CLIENT_CODE_UI = "Assets/GameAssets/Resources/GameUI";

        /// <summary>
        /// //搜索代码里的中文目录
        /// </summary>
        public const string CLIENT_CODE_LOGIC = "Assets/Code/Logic";

        public const string CLIENT_CODE_LUA = "Assets/GameAssets/Resources/Lua";

        /// <summary>
        /// UI目录(不包含形如：Resources/GameUI/Tutorial 下的东西)
        /// </summary>
        public const string CLIENT_UI = "Assets/GameAssets/Resources/GameUI/Form";

        /// <summary>
        /// luac文件定义
        /// </summary>
        public const string STRING_DEFINE_PATH = @"Assets/GameAssets/Resources/Lua/Config/Data/StringDefines.lua";

        /// <summary>
        /// launcher转化表目录
        /// 请注意客户端的转化表只能从客户端的表格工具导入!!
        /// </summary>
        public const string C_LANGUAGE_EXCEL = @"../../Gamedata/Locate/LanguageConverter.xlsx";

        /// <summary>
        /// Workbook of the launcher table. LanExcelProcessor loads it after C_LANGUAGE_EXCEL and
        /// fills its shared keys from that table.
        /// </summary>
        public const string C_UPDATELANGUAGE_EXCEL = @"../../Gamedata/Locate/UpdateConverter.xlsx";
        /// <summary>
        /// 客户端检查代码中文的输出目录,需要策划查询这个目录!
        /// </summary>
        public const string C_CODE_CHECKED_DIR = @"../CheckCodeCH";

        /// <summary>
        /// Keeps the part before the first underscore: "EN_2" gives "EN", and "EN" stays "EN". An
        /// underscore at index 0 is not treated as a separator, so "_EN" is returned whole.
        /// </summary>
        public static string GetLanFromLanAndChannelStr(string lanAndChannel)
        {
            if (lanAndChannel.IndexOf("_") > 0)
                return lanAndChannel.Split(new char[] { '_' })[0];
            return lanAndChannel;
        }

        /// <summary>
        /// The string is passed unchanged to FLanguage.CastToIndex. GetLanFromLanAndChannelStr is
        /// not applied here, so a combined string is passed as it is.
        /// </summary>
        public static int GetLanguageId(string lan)
        {
            return FLanguage.CastToIndex(lan);
        }
    }
}
