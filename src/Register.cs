/*
 * Holds the current build target and static delegate hooks for atlas, font, label text, scriptable
 * object, config export and the new packaging path. No field here is given a value, so each
 * delegate stays null until assigned from outside.
 */
using System;
using UnityEngine;
using UnityEditor;
using System.Collections.Generic;
using Object = UnityEngine.Object;

namespace Telnefen.Package
{
    public static class Register
    {
        #region Common

        /// <summary>
        /// Stores the target twice: as an int in PlayerPrefs under "BuildTarget", and in
        /// PackageManager.BuildTarget. The log call uses error level.
        /// </summary>
        public static void SetBuildTarget(BuildTarget target)
        {
            Debug.LogError("Package:Register.SetBuildTarget::" + target);
            PlayerPrefs.SetInt("BuildTarget", (int)target);
            PackageManager.BuildTarget = target;
        }
        public static Action<string, string> ReplaceAtlas;
        public static Action<string, string> ReplaceFont;
        public static Action<GameObject, Dictionary<string, string>, List<string>> ChangeLabelText;
        public static Action<GameObject, Dictionary<string, string>> PeekLabelText;
        public static Func<GameObject, bool, string, object[]> CreateScriptableObject;
        public static Action<string, string> FlsAction;
        public static Action<Action, string, string> ExportConfigFiles;

        #endregion

        #region New打包，和旧打包方式区分开来

        public static Func<string, bool> NewDisAtlasReference;
        public static Func<string, bool> NewDisFontReference;
        public static Func<string, Dictionary<string, string>, GameObject, bool> NewPkgBeforeDealForm;
        public static Func<string, string, bool> NewPkgBeforeDealAtlas;
        public static Func<string, string, Font, bool> NewPkgBeforeDealFont;
        /// <summary>
        /// 替换过所有的图片之后再进行之前的检查
        /// </summary>
        public static Func<string, bool> NewCheckUITexture;
        #endregion
    }
}
