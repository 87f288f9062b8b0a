/*
 * Gives every prefab under the launcher Form folder a component whose type is resolved by name,
 * then calls that component's ToCollection by reflection with the full language table and the
 * chosen languages. Afterwards it saves and re-imports the assets.
 */
using System.Collections.Generic;
using System.Reflection;
using Telnefen.Editor.SharedLibary;
using UnityEngine;
using UnityEditor;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 合并launcher下的ui
    /// </summary>
    public class LanConvertLauncher
    {
        public void Do(List<string> lanList)
        {
            AddConvertScript("Assets/Launcher/Resources/LauncherUI/Form/", lanList);
        }

        void AddConvertScript(string dir, List<string> lans)
        {
            var allLanguageKV = LanExcelProcessor.GetAllLanguage(true);
            // The type is looked up from a string at run time. If it does not resolve, no
            // component is added, but each prefab is still marked dirty.
            var typeFromHC = AssemblyUtils.GetType("Telnefen.Launcher.Form.UILauncherLangScript");
            var prefabs = Utils.GetFiles(dir, "*.prefab", System.IO.SearchOption.AllDirectories, null, null);
            for (int i = 0; i < prefabs.Count; i++)
            {
                var assetGameObject = AssetDatabase.LoadAssetAtPath(prefabs[i], typeof(GameObject)) as GameObject;
                if (assetGameObject != null)
                {
                    if (typeFromHC != null)
                    {
                        // An existing component is reused, so repeated runs do not stack
                        // duplicates.
                        var scriptComponent = assetGameObject.GetComponent(typeFromHC);
                        if (scriptComponent == null)
                        {
                            scriptComponent = assetGameObject.AddComponent(typeFromHC);
                        }
                        //执行方法
                        var method = scriptComponent.GetType().GetMethod("ToCollection");
                        if (method != null)
                            method.Invoke(scriptComponent, new object[] { allLanguageKV, lans });
                        else
                            Debug.LogError("Mothod ToCollection Not Found");
                    }
                    EditorUtility.SetDirty(assetGameObject);
                }
            }

            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh(ImportAssetOptions.ForceSynchronousImport);
        }


    }
}
