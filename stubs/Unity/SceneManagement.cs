// Stand-in for the Unity Editor's scene management: a .unity file opened as the active scene and
// saved back without the objects destroyed meanwhile.
using System.Collections.Generic;
using System.Linq;
using UnityEditor;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal YamlScene _data;

        public GameObject[] GetRootGameObjects()
        {
            return _data == null ? new GameObject[0] : _data.Roots.Where(g => g != null).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static Scene Active;

        public static Scene GetActiveScene()
        {
            return Active;
        }

        internal static IEnumerable<GameObject> ActiveObjects()
        {
            return Active._data == null ? Enumerable.Empty<GameObject>() : Active._data.All.Where(g => g != null);
        }
    }
}

namespace UnityEditor.SceneManagement
{
    using UnityEngine;
    using UnityEngine.SceneManagement;

    public static class EditorSceneManager
    {
        /// <summary>
        /// Replaces the active scene, as Unity's default single mode does; there is no argument for
        /// opening a scene additively.
        /// </summary>
        public static Scene OpenScene(string scenePath)
        {
            SceneManager.Active = new Scene { _data = YamlScene.Read(scenePath.Replace('\\', '/')) };
            return SceneManager.Active;
        }

        public static bool SaveScene(Scene scene)
        {
            if (scene._data == null)
                return false;
            scene._data.Write();
            return true;
        }

        internal static string ScenePathOf(GameObject go)
        {
            var data = SceneManager.Active._data;
            return data != null && data.All.Contains(go) ? data.Path : "";
        }
    }
}
