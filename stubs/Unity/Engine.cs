// Stand-in for the Unity Editor (UnityEngine): objects, components and the engine statics the
// packaging tool calls. Plain behaviour only; assets come from AssetDatabase.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool _destroyed;

        public virtual string name { get; set; }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return o != null;
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : (other == null && _destroyed);
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        internal virtual Object CloneObject()
        {
            return (Object)MemberwiseClone();
        }

        internal virtual void OnDestroyed()
        {
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static Object Instantiate(Object original)
        {
            Object copy = original.CloneObject();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void DestroyImmediate(Object obj)
        {
            if (ReferenceEquals(obj, null) || obj._destroyed)
                return;
            obj._destroyed = true;
            obj.OnDestroyed();
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return SceneManagement.SceneManager.ActiveObjects().OfType<T>().ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public Transform transform
        {
            get { return (Transform)_components[0]; }
        }

        public Component GetComponent(Type type)
        {
            return _components.FirstOrDefault(c => type.IsInstanceOfType(c) && c != null);
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            _components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var result = new List<T>();
            Collect(transform, result);
            return result.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> result) where T : Component
        {
            if (t.gameObject == null)
                return;
            result.AddRange(t.gameObject._components.OfType<T>().Where(c => c != null));
            foreach (var child in t._children)
                Collect(child, result);
        }

        internal override void OnDestroyed()
        {
            foreach (var c in _components)
                DestroyImmediate(c);
            foreach (var child in transform._children.ToArray())
                DestroyImmediate(child.gameObject);
            if (transform._parent != null)
                transform._parent._children.Remove(transform);
        }

        internal override Object CloneObject()
        {
            var copy = new GameObject(name);
            copy._components.Clear();
            foreach (var c in _components)
            {
                var cc = (Component)c.CloneObject();
                cc.gameObject = copy;
                copy._components.Add(cc);
            }
            copy.transform._parent = null;
            copy.transform._children = new List<Transform>();
            foreach (var child in transform._children)
            {
                var childCopy = (GameObject)child.gameObject.CloneObject();
                childCopy.transform._parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null)
                    _parent._children.Remove(this);
                _parent = value;
                if (value != null)
                    value._children.Add(this);
            }
        }
    }

    public class RectTransform : Transform
    {
    }

    public class Renderer : Component
    {
        internal Material[] _materials = new Material[0];

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set { _materials = new[] { value }; }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T { name = "" };
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Font : Object
    {
    }

    public class AssetBundleManifest : Object
    {
    }

    public class AsyncOperation
    {
    }

    public class Shader : Object
    {
        internal readonly List<KeyValuePair<string, int>> _properties = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Only .shader files under Assets are searched in this stub, so built-in shaders that
        /// Unity's Shader.Find returns give null here.
        /// </summary>
        public static Shader Find(string name)
        {
            return UnityEditor.AssetDatabase.FindShader(name);
        }
    }

    public class Material : Object
    {
        private Shader _shader;
        internal readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();
        internal bool _shaderChanged;

        public Material(Shader shader)
        {
            _shader = shader;
        }

        public Shader shader
        {
            get { return _shader; }
            set
            {
                _shader = value;
                _shaderChanged = true;
            }
        }

        public Texture GetTexture(string name)
        {
            Texture tex;
            return _textures.TryGetValue(name, out tex) ? tex : null;
        }

        public void SetTexture(string name, Texture value)
        {
            _textures[name] = value;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            LogError(string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("[Exception] " + exception);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// The stopwatch starts when the Time class is first used, so the value counts from that moment
    /// rather than from the start of the application as in Unity.
    /// </summary>
    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch _watch = System.Diagnostics.Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)_watch.Elapsed.TotalSeconds; }
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        WindowsEditor = 7,
        LinuxEditor = 16,
    }

    public static class Application
    {
        /// <summary>The exit code asked for by Quit; the editor host exits with it once the current call returns.</summary>
        internal static int? QuitCode;

        public static RuntimePlatform platform
        {
            get
            {
                if (OperatingSystem.IsMacOS()) return RuntimePlatform.OSXEditor;
                if (OperatingSystem.IsWindows()) return RuntimePlatform.WindowsEditor;
                return RuntimePlatform.LinuxEditor;
            }
        }

        /// <summary>
        /// Unity ignores Quit in the editor; this stub only records the exit code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            QuitCode = exitCode;
        }
    }

    /// <summary>
    /// Unity keeps prefs in the registry or a plist; this stub uses a key=value text file under
    /// Library, reloaded on every call, so a value set is seen by later reads at once.
    /// </summary>
    public static class PlayerPrefs
    {
        private const string PrefsFile = "Library/PlayerPrefs.txt";

        private static Dictionary<string, string> Load()
        {
            var prefs = new Dictionary<string, string>();
            if (File.Exists(PrefsFile))
            {
                foreach (var line in File.ReadAllLines(PrefsFile))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                        prefs[line.Substring(0, eq)] = line.Substring(eq + 1);
                }
            }
            return prefs;
        }

        public static int GetInt(string key, int defaultValue)
        {
            string value;
            int result;
            return Load().TryGetValue(key, out value) && int.TryParse(value, out result) ? result : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            var prefs = Load();
            prefs[key] = value.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile));
            File.WriteAllLines(PrefsFile, prefs.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Nothing is unloaded in this stub; the returned operation carries no state, while Unity
        /// frees assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation();
        }
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3,
    }
}

namespace UnityEngine.EventSystems
{
    internal class EventSystemsNamespace
    {
    }
}
