// Stand-in for the Unity Editor's AssetDatabase: objects cached by path, imported from the files of
// the project folder (the current directory). GUIDs live in the .meta files, as in Unity.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class AssetDatabase
    {
        // Keyed by full path, so projects opened one after another (tests) do not share objects.
        private static readonly Dictionary<string, Object> _byPath = new Dictionary<string, Object>();
        private static readonly Dictionary<string, DateTime> _loadedAt = new Dictionary<string, DateTime>();
        private static readonly Dictionary<Object, string> _paths = new Dictionary<Object, string>(ReferenceEqualityComparer.Instance);
        private static readonly HashSet<Object> _dirty = new HashSet<Object>(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<string, string> _guidToPath = new Dictionary<string, string>();
        private static readonly Regex GuidRef = new Regex(@"guid: ([0-9a-fA-F]{32})");

        private static string Normalize(string path)
        {
            return path.Replace('\\', '/').TrimEnd('/');
        }

        // ---- GUIDs and .meta files ----

        internal static string GetGuid(string path)
        {
            path = Normalize(path);
            string meta = path + ".meta";
            string guid = ReadMetaValue(meta, "guid");
            if (string.IsNullOrEmpty(guid))
            {
                guid = Guid.NewGuid().ToString("N");
                File.WriteAllText(meta, "fileFormatVersion: 2\nguid: " + guid + "\n");
            }
            _guidToPath[guid] = path;
            return guid;
        }

        public static string GUIDToAssetPath(string guid)
        {
            string path;
            if (_guidToPath.TryGetValue(guid, out path) && ReadMetaValue(path + ".meta", "guid") == guid)
                return path;
            if (Directory.Exists("Assets"))
            {
                foreach (var meta in Directory.GetFiles("Assets", "*.meta", SearchOption.AllDirectories))
                {
                    string g = ReadMetaValue(meta, "guid");
                    if (!string.IsNullOrEmpty(g))
                        _guidToPath[g] = Normalize(meta.Substring(0, meta.Length - 5));
                }
            }
            return _guidToPath.TryGetValue(guid, out path) ? path : "";
        }

        internal static string ReadMetaValue(string metaPath, string key)
        {
            return File.Exists(metaPath) ? new YamlDocument { Lines = File.ReadAllLines(metaPath).ToList() }.Value(key) : null;
        }

        internal static void WriteMetaValue(string metaPath, string key, string value)
        {
            var lines = File.Exists(metaPath) ? File.ReadAllLines(metaPath).ToList() : new List<string> { "fileFormatVersion: 2" };
            int index = lines.FindIndex(l => l.Trim().StartsWith(key + ":"));
            if (index >= 0)
                lines[index] = lines[index].Substring(0, lines[index].IndexOf(key)) + key + ": " + value;
            else
                lines.Add("  " + key + ": " + value);
            File.WriteAllLines(metaPath, lines);
        }

        // ---- loading ----

        public static Object LoadAssetAtPath(string assetPath, Type type)
        {
            Object obj = LoadMainAssetAtPath(assetPath);
            return obj != null && type.IsInstanceOfType(obj) ? obj : null;
        }

        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            return LoadAssetAtPath(assetPath, typeof(T)) as T;
        }

        public static Object LoadMainAssetAtPath(string assetPath)
        {
            if (string.IsNullOrEmpty(assetPath))
                return null;
            string path = Normalize(assetPath);
            Object obj;
            if (_byPath.TryGetValue(Path.GetFullPath(path), out obj) && obj != null)
                return obj;
            if (!File.Exists(path) && !Directory.Exists(path))
                return null;
            GetGuid(path);
            obj = Import(path);
            if (obj == null)
                return null;
            if (string.IsNullOrEmpty(obj.name) || obj is GameObject)
                obj.name = Path.GetFileNameWithoutExtension(path);
            Register(obj, path);
            return obj;
        }

        private static void Register(Object obj, string path)
        {
            string full = Path.GetFullPath(path);
            _byPath[full] = obj;
            _paths[obj] = path;
            _loadedAt[full] = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }

        /// <summary>
        /// Only materials, shaders, clips and the first root of a prefab are read from the file;
        /// images give an empty Texture2D, fonts an empty Font, and any other file or folder a
        /// plain Object, where Unity gives imported data and a DefaultAsset.
        /// </summary>
        private static Object Import(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".prefab":
                    return YamlScene.Read(path).Roots.FirstOrDefault();
                case ".mat":
                    return YamlAssets.ReadMaterial(path);
                case ".shader":
                    return YamlAssets.ReadShader(path);
                case ".anim":
                    return YamlAssets.ReadClip(path);
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".tga":
                case ".psd":
                case ".exr":
                    return new Texture2D();
                case ".ttf":
                case ".otf":
                case ".fnt":
                    return new Font();
                default:
                    return new Object();
            }
        }

        internal static Shader FindShader(string name)
        {
            if (!Directory.Exists("Assets"))
                return null;
            foreach (var file in Directory.GetFiles("Assets", "*.shader", SearchOption.AllDirectories))
            {
                if (YamlAssets.ReadShaderName(file) == name)
                    return (Shader)LoadMainAssetAtPath(file);
            }
            return null;
        }

        public static string GetAssetPath(Object assetObject)
        {
            string path;
            if (ReferenceEquals(assetObject, null))
                return "";
            if (_paths.TryGetValue(assetObject, out path))
                return path;
            if (assetObject is Component component && component.gameObject != null)
                return GetAssetPath(component.gameObject);
            return "";
        }

        public static string GetAssetOrScenePath(Object assetObject)
        {
            string path = GetAssetPath(assetObject);
            if (string.IsNullOrEmpty(path) && assetObject is GameObject go)
                path = SceneManagement.EditorSceneManager.ScenePathOf(go);
            return path ?? "";
        }

        // ---- dependencies ----

        public static string[] GetDependencies(string pathName)
        {
            return GetDependencies(new[] { pathName });
        }

        /// <summary>The paths themselves and, recursively, the assets their YAML references by guid.</summary>
        public static string[] GetDependencies(string[] pathNames)
        {
            var result = new List<string>();
            var pending = new Queue<string>(pathNames.Select(Normalize));
            while (pending.Count > 0)
            {
                string path = pending.Dequeue();
                if (result.Contains(path))
                    continue;
                result.Add(path);
                if (!File.Exists(path) || !YamlAssets.IsText(path))
                    continue;
                foreach (Match m in GuidRef.Matches(File.ReadAllText(path)))
                {
                    string dependency = GUIDToAssetPath(m.Groups[1].Value.ToLowerInvariant());
                    if (!string.IsNullOrEmpty(dependency) && File.Exists(dependency))
                        pending.Enqueue(dependency);
                }
            }
            return result.ToArray();
        }

        // ---- writing ----

        public static void CreateAsset(Object asset, string path)
        {
            path = Normalize(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, YamlAssets.Write(asset, Path.GetFileNameWithoutExtension(path)));
            if (string.IsNullOrEmpty(asset.name))
                asset.name = Path.GetFileNameWithoutExtension(path);
            GetGuid(path);
            if (_paths.TryGetValue(asset, out string old))
                Forget(old);
            Register(asset, path);
        }

        internal static void SetDirty(Object target)
        {
            if (!ReferenceEquals(target, null))
                _dirty.Add(target);
        }

        /// <summary>Writes what was changed: a material's shader, dirty clips.</summary>
        public static void SaveAssets()
        {
            foreach (var pair in _paths.ToList())
            {
                if (pair.Key is Material mat && mat._shaderChanged && File.Exists(pair.Value))
                {
                    YamlAssets.WriteMaterialShader(pair.Value, mat);
                    mat._shaderChanged = false;
                    _loadedAt[Path.GetFullPath(pair.Value)] = File.GetLastWriteTimeUtc(pair.Value);
                }
                else if (pair.Key is AnimationClip clip && _dirty.Contains(clip))
                {
                    File.WriteAllText(pair.Value, YamlAssets.Write(clip, clip.name));
                }
            }
            _dirty.Clear();
        }

        public static bool DeleteAsset(string path)
        {
            path = Normalize(path);
            bool existed = File.Exists(path) || Directory.Exists(path);
            if (File.Exists(path))
                File.Delete(path);
            else if (Directory.Exists(path))
                Directory.Delete(path, true);
            if (File.Exists(path + ".meta"))
                File.Delete(path + ".meta");
            Forget(path);
            return existed;
        }

        private static void Forget(string path)
        {
            Object obj;
            string full = Path.GetFullPath(path);
            if (_byPath.TryGetValue(full, out obj))
            {
                _paths.Remove(obj);
                _byPath.Remove(full);
                _loadedAt.Remove(full);
            }
        }

        /// <summary>Drops the cached objects whose files changed or went away on disk.</summary>
        public static void Refresh()
        {
            foreach (var path in _byPath.Keys.ToList())
            {
                DateTime at;
                _loadedAt.TryGetValue(path, out at);
                bool exists = File.Exists(path) || Directory.Exists(path);
                if (!exists || (File.Exists(path) && File.GetLastWriteTimeUtc(path) != at))
                    Forget(path);
            }
        }

        public static void Refresh(ImportAssetOptions options)
        {
            Refresh();
        }

        public static void ImportAsset(string path)
        {
            ImportAsset(path, ImportAssetOptions.Default);
        }

        /// <summary>
        /// Nothing is imported here: the file only gets a .meta guid, and its cached object is
        /// dropped when the file changed or ForceUpdate is set.
        /// </summary>
        public static void ImportAsset(string path, ImportAssetOptions options)
        {
            path = Normalize(path);
            if (!File.Exists(path) && !Directory.Exists(path))
                return;
            GetGuid(path);
            DateTime at;
            if (_loadedAt.TryGetValue(Path.GetFullPath(path), out at) && (File.Exists(path) && File.GetLastWriteTimeUtc(path) != at || (options & ImportAssetOptions.ForceUpdate) != 0))
                Forget(path);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, which pauses importing until StopAssetEditing; this
        /// stub imports lazily on load anyway.
        /// </summary>
        public static void StartAssetEditing()
        {
        }

        public static void StopAssetEditing()
        {
        }

        // ---- asset-bundle names (kept in the .meta files) ----

        private static IEnumerable<string> AllMetaFiles()
        {
            return Directory.Exists("Assets") ? Directory.GetFiles("Assets", "*.meta", SearchOption.AllDirectories) : new string[0];
        }

        private static string BundleNameOf(string meta)
        {
            string name = ReadMetaValue(meta, "assetBundleName");
            if (string.IsNullOrEmpty(name))
                return null;
            string variant = ReadMetaValue(meta, "assetBundleVariant");
            return string.IsNullOrEmpty(variant) ? name : name + "." + variant;
        }

        public static string[] GetAllAssetBundleNames()
        {
            return AllMetaFiles().Select(BundleNameOf).Where(n => n != null).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        public static bool RemoveAssetBundleName(string assetBundleName, bool forceRemove)
        {
            var metas = AllMetaFiles().Where(m => BundleNameOf(m) == assetBundleName).ToList();
            if (metas.Count > 0 && !forceRemove)
                return false;
            foreach (var meta in metas)
            {
                WriteMetaValue(meta, "assetBundleName", "");
                WriteMetaValue(meta, "assetBundleVariant", "");
            }
            return true;
        }

        /// <summary>
        /// Does nothing in this stub, while Unity removes bundle names that no asset uses any more.
        /// </summary>
        public static void RemoveUnusedAssetBundleNames()
        {
        }
    }
}
