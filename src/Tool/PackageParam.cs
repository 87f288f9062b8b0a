/*
 * Holds the current run's parameters in static fields, parsed from a '|'-separated string. The
 * same string is kept in BuildClientTemp.txt so LoadPackageParam can reload it and later steps can
 * read its fields. The file is also copied to BuildClient.txt to notify the launcher.
 */
using System;
using UnityEditor;
using System.IO;
using UnityEngine;


namespace Telnefen.Package.Tool
{
    public class PackageParam
    {
        #region params

        public static string[] LanguageArray;
        public static bool OnlyComplieCode;
        public static bool OnlyMakeResouce;
        public static bool SkipCheckRes;
        public static bool UseExistRes;


        public static string Name;
        public static string VerCode;
        public static string Version;
        public static string CfgVer;

        #endregion
        /// <summary>
        /// The file is written before parsing, so it is kept even when parsing fails; the parse
        /// result is ignored.
        /// </summary>
        public static void SavePackageParam(string param)
        {
            File.WriteAllText(PackageLocker.ParamPath, param);
            ParsePackageParamFromTempFile(param);
        }

        public static bool LoadPackageParam()
        {

            if (IsExistParamTempFile())
            {
                var str = GetParamTempFileContent();
                ParsePackageParamFromTempFile(str);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Example: A|1.2|7|100|False|True|False|False|cn_en|x|3 gives Version and Name 1.2,
        /// VerCode 100, OnlyComplieCode true, languages cn and en, and CfgVer 3. Flags that cannot
        /// be parsed become false. With fewer than eleven fields parsing throws partway and returns
        /// false, and the fields set before that point keep their new values.
        /// </summary>
        public static bool ParsePackageParamFromTempFile(string param)
        {
            try
            {
                var item = param.Split('|');//AutoPackageParamXXXX|version|buildNo|VerCode|onlyMakeRes|onlyCodeCompile|skipCheckRes|useExistRes|Languages|Bundle|CfgVer

                Version = item[1];
                Name = Version;
                VerCode = item[3];

                bool.TryParse(item[4], out OnlyMakeResouce);
                bool.TryParse(item[5], out OnlyComplieCode);
                bool.TryParse(item[6], out SkipCheckRes);
                bool.TryParse(item[7], out UseExistRes);

                LanguageArray = item[8].Split('_');
                CfgVer = item[10];
                Debug.LogError("package param = " + param);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

 
        public static bool IsExistParamTempFile()
        {
            return File.Exists(PackageLocker.ParamPath);
        }

        public static void DeleteParamTempFile()
        {
            File.Delete(PackageLocker.ParamPath);
        }

        public static string GetParamTempFileContent()
        {
            return File.ReadAllText(PackageLocker.ParamPath);
        }
        public static void NoticeLauncherBuildApp()
        {
            if (!IsExistParamTempFile()) return;

            // Overwrites any earlier notice file.
            File.Copy(PackageLocker.ParamPath, PackageLocker.NoticeLauncher, true);
        }

    }
}
