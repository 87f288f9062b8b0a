// Stand-in for the Unity Editor (UnityEditor): menus, windows, the update loop, dialogs, build
// settings and the bundle build. The editor host (stubs/EditorHost) drives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace UnityEditor
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class MenuItem : Attribute
    {
        public string menuItem;
        public bool validate;
        public int priority;

        public MenuItem(string itemName) : this(itemName, false, 1000)
        {
        }

        public MenuItem(string itemName, bool isValidateFunction, int priority)
        {
            menuItem = itemName;
            validate = isValidateFunction;
            this.priority = priority;
        }
    }

    public class EditorWindow : ScriptableObject
    {
        /// <summary>Windows that Show() opened, front window last.</summary>
        internal static readonly List<EditorWindow> OpenWindows = new List<EditorWindow>();
        private static readonly Dictionary<Type, EditorWindow> _instances = new Dictionary<Type, EditorWindow>();

        public Vector2 maxSize { get; set; }
        public string title { get; set; }

        public static T GetWindow<T>() where T : EditorWindow, new()
        {
            return GetWindow<T>(false, null, true);
        }

        public static T GetWindow<T>(string title) where T : EditorWindow, new()
        {
            return GetWindow<T>(false, title, true);
        }

        /// <summary>
        /// Unlike Unity, whose GetWindow also shows the window, a new window here does not join
        /// OpenWindows until Show is called.
        /// </summary>
        public static T GetWindow<T>(bool utility, string title, bool focus) where T : EditorWindow, new()
        {
            EditorWindow window;
            if (!_instances.TryGetValue(typeof(T), out window) || window == null)
            {
                window = new T { name = typeof(T).Name, title = title ?? typeof(T).Name };
                _instances[typeof(T)] = window;
                window.Invoke("Awake");
                window.Invoke("OnEnable");
            }
            return (T)window;
        }

        public void Show()
        {
            OpenWindows.Remove(this);
            OpenWindows.Add(this);
        }

        public void Close()
        {
            OpenWindows.Remove(this);
            _instances.Remove(GetType());
            Invoke("OnDisable");
            Invoke("OnDestroy");
            DestroyImmediate(this);
        }

        /// <summary>Calls a Unity message (Awake, OnEnable, OnGUI, ...) by name, private ones too.</summary>
        internal void Invoke(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
                return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        public static CallbackFunction update;
    }

    public static class EditorUtility
    {
        /// <summary>The answer of the next OpenFilePanel, given to the host with its 'file' command.</summary>
        internal static string NextOpenFilePath = "";

        public static void DisplayProgressBar(string title, string info, float progress)
        {
            Console.WriteLine("[Progress] " + title + " " + info + " " + (int)(progress * 100) + "%");
        }

        public static void ClearProgressBar()
        {
        }

        public static bool DisplayDialog(string title, string message, string ok)
        {
            Console.WriteLine("[Dialog] " + title + ": " + message);
            return true;
        }

        /// <summary>
        /// No panel opens in this stub: the call returns the path the host queued, and only once,
        /// then empty, as Unity returns empty on cancel.
        /// </summary>
        public static string OpenFilePanel(string title, string directory, string extension)
        {
            string path = NextOpenFilePath;
            NextOpenFilePath = "";
            Console.WriteLine("[OpenFilePanel] " + title + " -> " + path);
            return path;
        }

        public static void SetDirty(UnityEngine.Object target)
        {
            AssetDatabase.SetDirty(target);
        }
    }

    public static class Selection
    {
        private static UnityEngine.Object[] _objects = new UnityEngine.Object[0];

        public static UnityEngine.Object[] objects
        {
            get { return _objects; }
            set { _objects = value ?? new UnityEngine.Object[0]; }
        }

        public static UnityEngine.Object activeObject
        {
            get { return _objects.Length > 0 ? _objects[0] : null; }
            set { _objects = value == null ? new UnityEngine.Object[0] : new[] { value }; }
        }
    }

    public static class PlayerSettings
    {
        public static bool stripUnusedMeshComponents { get; set; }
    }

    public enum BuildTarget
    {
        NoTarget = -2,
        StandaloneWindows = 5,
        iOS = 9,
        Android = 13,
        WebGL = 20,
    }

    [Flags]
    public enum BuildAssetBundleOptions
    {
        None = 0,
        DeterministicAssetBundle = 16,
        ChunkBasedCompression = 256,
    }

    public struct AssetBundleBuild
    {
        public string assetBundleName;
        public string assetBundleVariant;
        public string[] assetNames;
    }

    [Flags]
    public enum ImportAssetOptions
    {
        Default = 0,
        ForceUpdate = 1,
        ForceSynchronousImport = 8,
    }

    public static class BuildPipeline
    {
        /// <summary>
        /// Writes each bundle at outputPath/assetBundleName as a zip of its assets' bytes, a .manifest
        /// text beside it, and the manifest pair named after the output folder; null when an asset
        /// does not exist.
        /// </summary>
        public static AssetBundleManifest BuildAssetBundles(string outputPath, AssetBundleBuild[] builds, BuildAssetBundleOptions assetBundleOptions, BuildTarget targetPlatform)
        {
            foreach (var build in builds)
            {
                foreach (var asset in build.assetNames)
                {
                    if (!File.Exists(asset))
                    {
                        Debug.LogError("Building AssetBundle failed because the asset does not exist: " + asset);
                        return null;
                    }
                }
            }
            Directory.CreateDirectory(outputPath);
            var names = new List<string>();
            foreach (var build in builds)
            {
                string bundleName = build.assetBundleName;
                if (!string.IsNullOrEmpty(build.assetBundleVariant))
                    bundleName += "." + build.assetBundleVariant;
                string bundlePath = Path.Combine(outputPath, bundleName);
                Directory.CreateDirectory(Path.GetDirectoryName(bundlePath));
                if (File.Exists(bundlePath))
                    File.Delete(bundlePath);
                using (var zip = ZipFile.Open(bundlePath, ZipArchiveMode.Create))
                {
                    foreach (var asset in build.assetNames)
                        zip.CreateEntryFromFile(asset, asset.Replace('\\', '/'));
                }
                var manifest = new StringBuilder();
                manifest.AppendLine("ManifestFileVersion: 0");
                manifest.AppendLine("BuildTarget: " + targetPlatform);
                manifest.AppendLine("Options: " + assetBundleOptions);
                manifest.AppendLine("Assets:");
                foreach (var asset in build.assetNames)
                    manifest.AppendLine("- " + asset);
                File.WriteAllText(bundlePath + ".manifest", manifest.ToString());
                names.Add(bundleName);
            }
            string folderName = Path.GetFileName(outputPath.TrimEnd('/', '\\'));
            string folderBundle = Path.Combine(outputPath, folderName);
            File.WriteAllText(folderBundle, string.Join("\n", names));
            File.WriteAllText(folderBundle + ".manifest", "ManifestFileVersion: 0\nAssetBundleManifest:\n" + string.Concat(names.Select(n => "- " + n + "\n")));
            return new AssetBundleManifest { name = folderName };
        }
    }

    public class AssetImporter : UnityEngine.Object
    {
        private string _metaPath;

        public string assetBundleName { get; set; }
        public string assetBundleVariant { get; set; }

        public static AssetImporter GetAtPath(string path)
        {
            path = path.Replace('\\', '/');
            if (!File.Exists(path) && !Directory.Exists(path))
                return null;
            AssetDatabase.GetGuid(path);
            var importer = new AssetImporter { _metaPath = path + ".meta", name = Path.GetFileName(path) };
            importer.assetBundleName = AssetDatabase.ReadMetaValue(importer._metaPath, "assetBundleName");
            importer.assetBundleVariant = AssetDatabase.ReadMetaValue(importer._metaPath, "assetBundleVariant");
            return importer;
        }

        public void SaveAndReimport()
        {
            AssetDatabase.WriteMetaValue(_metaPath, "assetBundleName", (assetBundleName ?? ""));
            AssetDatabase.WriteMetaValue(_metaPath, "assetBundleVariant", (assetBundleVariant ?? ""));
        }
    }

    public static class ShaderUtil
    {
        public enum ShaderPropertyType
        {
            Color = 0,
            Vector = 1,
            Float = 2,
            Range = 3,
            TexEnv = 4,
        }

        public static int GetPropertyCount(Shader s)
        {
            return s._properties.Count;
        }

        public static ShaderPropertyType GetPropertyType(Shader s, int propertyIdx)
        {
            return (ShaderPropertyType)s._properties[propertyIdx].Value;
        }

        public static string GetPropertyName(Shader s, int propertyIdx)
        {
            return s._properties[propertyIdx].Key;
        }
    }
}
