/*
 * A static front end forwards each language conversion to one shared converter instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    public class LanConvertProcessor
    {

        static LanConvertCode _codeConverter;
        static LanConvertLauncher _launcherUI;
        static LanConvertGameUI _gameUI;
        static LanConvertConfig _lanConfig;
        /// <summary>
        /// The static constructor runs once, before the first call to any of these methods, so
        /// LanExcelProcessor is initialized before any converter reads from it.
        /// </summary>
        static LanConvertProcessor()
        {
            LanExcelProcessor.Initialize(true);
            _codeConverter = new LanConvertCode();
            _launcherUI = new LanConvertLauncher();
            _gameUI = new LanConvertGameUI();
            _lanConfig = new LanConvertConfig();
        }

        public static void ConvertCode(string lan)
        {
            _codeConverter.Do(lan);
        }

        public static void ConvertLauncherUI(List<string> lans)
        {
            _launcherUI.Do(lans);
        }

        /// <summary>
        /// This takes a language-and-channel string, which LanConvertGameUI.Do splits.
        /// ConvertOneGameUI takes a plain language.
        /// </summary>
        public static void ConvertAllGameUI(string lan)
        {
            _gameUI.Do(lan);
        }
        public static void ConvertOneGameUI(string uiPath,string lan)
        {
            _gameUI.DoOne(uiPath, lan);
        }

        public static void ConvertLanConfig(string lan)
        {
            _lanConfig.Do(lan);
        }
    }
}
