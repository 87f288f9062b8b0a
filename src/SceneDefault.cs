/*
 * Packs the default scenes by queuing each file as it is. The exception is Start.unity, which is
 * first opened, stripped down to its root objects named with "[UpdateRoot]", and saved over its
 * source file.
 */
using Telnefen.Package;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEditor.SceneManagement;

namespace Telnefen.Package
{
    /// <summary>
    /// 默认场景打包
    /// </summary>
    public class SceneDefault : BasePkg
    {
        public static string SceneDefaultDir = PkgConstDefine.GetPathByType(ResourceType.DefaultScene);

        public SceneDefault()
        {
            Init(SceneDefaultDir, ResourceType.DefaultScene);
        }

        public override void PackageBundle()
        {
            string file = GetNeedBundlFile();
            // Any path containing "Start.unity" matches. The deletion changes the scene file on
            // disk, not a copy.
            if (file.Contains("Start.unity"))
            {
                EditorSceneManager.OpenScene(file);
                var currentScene = SceneManager.GetActiveScene();

                GameObject[] rootObjects = currentScene.GetRootGameObjects();
                for (int i = 0; i < rootObjects.Length; i++)
                {
                    GameObject obj = rootObjects[i];
                    if (!obj.name.Contains("[UpdateRoot]"))
                    {
                        GameObject.DestroyImmediate(obj);
                    }
                }
                EditorSceneManager.SaveScene(currentScene);
            }

            if (!string.IsNullOrEmpty(file))
            {
                _sourceFilesAfterCheck.Add(file);
            }
        }
    }
}
