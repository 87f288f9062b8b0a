// Stand-in for the Unity Editor's importers: reads the few things the packaging tool asks of
// Unity's YAML assets (prefabs and scenes, materials, shaders, animation clips) and writes clips
// and other created assets back in the same layout.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UnityEditor
{
    /// <summary>One YAML document of a Unity file: "--- !u!classID &amp;fileID" and its lines.</summary>
    internal class YamlDocument
    {
        public int ClassId;
        public string FileId;
        public List<string> Lines = new List<string>();

        private static readonly Regex Header = new Regex(@"^--- !u!(\d+) &(-?\d+)");

        public static List<YamlDocument> ReadAll(string text, out List<string> preamble)
        {
            var docs = new List<YamlDocument>();
            preamble = new List<string>();
            YamlDocument current = null;
            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                Match m = Header.Match(line);
                if (m.Success)
                {
                    current = new YamlDocument { ClassId = int.Parse(m.Groups[1].Value), FileId = m.Groups[2].Value };
                    docs.Add(current);
                }
                if (current == null)
                    preamble.Add(line);
                else
                    current.Lines.Add(line);
            }
            return docs;
        }

        public string Value(string key)
        {
            foreach (var line in Lines)
            {
                string t = line.Trim();
                if (t.StartsWith(key + ":"))
                    return t.Substring(key.Length + 1).Trim();
            }
            return null;
        }

        /// <summary>The fileID of a reference "{fileID: N, ...}" under key.</summary>
        public string RefFileId(string key)
        {
            return YamlAssets.RefField(Value(key), "fileID");
        }
    }

    /// <summary>A prefab or scene: its GameObjects, the hierarchy and the renderers' materials.</summary>
    internal class YamlScene
    {
        public string Path;
        public List<string> Preamble;
        public List<YamlDocument> Documents;
        public readonly List<GameObject> Roots = new List<GameObject>();
        public readonly List<GameObject> All = new List<GameObject>();
        public readonly Dictionary<GameObject, string> FileIds = new Dictionary<GameObject, string>();
        public readonly Dictionary<GameObject, List<string>> ComponentIds = new Dictionary<GameObject, List<string>>();

        public static YamlScene Read(string path)
        {
            var scene = new YamlScene { Path = path };
            scene.Documents = YamlDocument.ReadAll(File.ReadAllText(path), out scene.Preamble);
            var objects = new Dictionary<string, GameObject>();
            foreach (var doc in scene.Documents.Where(d => d.ClassId == 1))
            {
                var go = new GameObject(doc.Value("m_Name") ?? "");
                objects[doc.FileId] = go;
                scene.All.Add(go);
                scene.FileIds[go] = doc.FileId;
                scene.ComponentIds[go] = new List<string>();
            }
            var transforms = new Dictionary<string, Transform>();
            var fathers = new Dictionary<Transform, string>();
            foreach (var doc in scene.Documents)
            {
                GameObject owner;
                if (!objects.TryGetValue(doc.RefFileId("m_GameObject") ?? "", out owner))
                    continue;
                scene.ComponentIds[owner].Add(doc.FileId);
                // Only transforms and the three renderer kinds become components; every other
                // component is kept only by file id, for removal on save, while Unity loads all of
                // them.
                if (doc.ClassId == 4 || doc.ClassId == 224)
                {
                    if (doc.ClassId == 224)
                    {
                        owner._components[0] = new RectTransform();
                        owner._components[0].gameObject = owner;
                    }
                    transforms[doc.FileId] = owner.transform;
                    fathers[owner.transform] = doc.RefFileId("m_Father") ?? "0";
                }
                else if (doc.ClassId == 23 || doc.ClassId == 137 || doc.ClassId == 199)
                {
                    Renderer renderer = doc.ClassId == 23 ? owner.AddComponent<MeshRenderer>()
                        : doc.ClassId == 137 ? (Renderer)owner.AddComponent<SkinnedMeshRenderer>() : owner.AddComponent<ParticleSystemRenderer>();
                    renderer._materials = YamlAssets.ListRefs(doc.Lines, "m_Materials")
                        .Select(r => AssetDatabase.LoadAssetAtPath(AssetDatabase.GUIDToAssetPath(YamlAssets.RefField(r, "guid") ?? ""), typeof(Material)) as Material)
                        .ToArray();
                }
            }
            foreach (var go in scene.All)
            {
                string father;
                Transform parent;
                if (fathers.TryGetValue(go.transform, out father) && transforms.TryGetValue(father, out parent))
                    go.transform.parent = parent;
                else
                    scene.Roots.Add(go);
            }
            return scene;
        }

        /// <summary>The file without the documents of destroyed objects (with their components and children).</summary>
        public void Write()
        {
            var removed = new HashSet<string>();
            foreach (var go in All.Where(g => g == null))
            {
                removed.Add(FileIds[go]);
                removed.UnionWith(ComponentIds[go]);
            }
            var text = new StringBuilder();
            foreach (var line in Preamble)
                text.Append(line).Append('\n');
            foreach (var doc in Documents.Where(d => !removed.Contains(d.FileId)))
                foreach (var line in doc.Lines)
                    text.Append(line).Append('\n');
            File.WriteAllText(Path, text.ToString().TrimEnd('\n') + "\n");
        }
    }

    internal static class YamlAssets
    {
        private static readonly HashSet<string> TextExtensions = new HashSet<string>
        {
            ".prefab", ".unity", ".mat", ".anim", ".asset", ".controller", ".overrideController", ".playable", ".shader", ".mask", ".physicMaterial", ".guiskin", ".fontsettings", ".spriteatlas", ".meta"
        };

        public static bool IsText(string path)
        {
            return TextExtensions.Contains(System.IO.Path.GetExtension(path));
        }

        /// <summary>A field of an inline reference "{fileID: 0, guid: x, type: 3}".</summary>
        public static string RefField(string reference, string field)
        {
            if (reference == null)
                return null;
            Match m = Regex.Match(reference, field + @":\s*([^,}\s]+)");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The "- {…}" entries of a list under key.</summary>
        public static List<string> ListRefs(List<string> lines, string key)
        {
            var refs = new List<string>();
            int start = lines.FindIndex(l => l.Trim() == key + ":");
            if (start < 0)
                return refs;
            for (int i = start + 1; i < lines.Count && lines[i].TrimStart().StartsWith("- "); i++)
                refs.Add(lines[i].TrimStart().Substring(2));
            return refs;
        }

        // ---- materials ----

        /// <summary>Unity's built-in shaders that the tool names, by their file id in the built-in guid.</summary>
        private const string BuiltinShaderGuid = "0000000000000000f000000000000000";
        /// <summary>
        /// Only these five built-in shaders are known: any other built-in file id gives a shader
        /// with an empty name, while Unity resolves every built-in shader.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltinShaders = new Dictionary<string, string>
        {
            { "46", "Standard" }, { "7", "Legacy Shaders/Diffuse" }, { "30", "Legacy Shaders/Transparent/Diffuse" },
            { "31", "Legacy Shaders/Transparent/Bumped Diffuse" }, { "51", "Legacy Shaders/Transparent/Cutout/Diffuse" },
        };

        public static Material ReadMaterial(string path)
        {
            var lines = File.ReadAllLines(path).ToList();
            var doc = new YamlDocument { Lines = lines };
            string shaderRef = doc.Value("m_Shader"), shaderGuid = RefField(shaderRef, "guid") ?? "", builtin = null;
            string shaderPath = AssetDatabase.GUIDToAssetPath(shaderGuid);
            Shader shader = shaderPath.EndsWith(".shader") ? AssetDatabase.LoadAssetAtPath<Shader>(shaderPath) : null;
            if (shaderGuid == BuiltinShaderGuid)
                BuiltinShaders.TryGetValue(RefField(shaderRef, "fileID"), out builtin);
            var mat = new Material(shader ?? new Shader { name = builtin ?? "" });
            // Only the shader and the texture slots are read; colors, floats and keywords stay
            // unread, while Unity loads all the material's properties.
            int texEnvs = lines.FindIndex(l => l.Trim() == "m_TexEnvs:");
            if (texEnvs >= 0)
            {
                int indent = Indent(lines[texEnvs]);
                string slot = null;
                for (int i = texEnvs + 1; i < lines.Count; i++)
                {
                    string t = lines[i].Trim();
                    if (Indent(lines[i]) < indent || (Indent(lines[i]) == indent && !t.StartsWith("- ")))
                        break;
                    if (t.StartsWith("- ") && t.EndsWith(":"))
                        slot = t.Substring(2, t.Length - 3).Trim();
                    else if (slot != null && t.StartsWith("m_Texture:"))
                    {
                        string texPath = RefField(t, "fileID") == "0" ? "" : AssetDatabase.GUIDToAssetPath(RefField(t, "guid") ?? "");
                        mat._textures[slot] = AssetDatabase.LoadAssetAtPath<Texture>(texPath);
                    }
                }
            }
            return mat;
        }

        public static void WriteMaterialShader(string path, Material mat)
        {
            string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
            // A shader with no asset path is written as {fileID: 0}, a missing shader, while Unity
            // writes a reference for built-in shaders too.
            string reference = string.IsNullOrEmpty(shaderPath) ? "{fileID: 0}" : "{fileID: 4800000, guid: " + AssetDatabase.GetGuid(shaderPath) + ", type: 3}";
            var lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().StartsWith("m_Shader:"))
                    lines[i] = lines[i].Substring(0, lines[i].IndexOf("m_Shader:")) + "m_Shader: " + reference;
            }
            File.WriteAllLines(path, lines);
        }

        private static int Indent(string line)
        {
            return line.Length - line.TrimStart().Length;
        }

        // ---- shaders ----

        private static readonly Regex ShaderName = new Regex("Shader\\s+\"([^\"]*)\"");
        private static readonly Regex ShaderProperty = new Regex("^\\s*(?:\\[[^\\]]*\\]\\s*)*(\\w+)\\s*\\(\\s*\"[^\"]*\"\\s*,\\s*(Range\\s*\\([^)]*\\)|\\w+)\\s*\\)");

        public static string ReadShaderName(string path)
        {
            Match m = ShaderName.Match(File.ReadAllText(path));
            return m.Success ? m.Groups[1].Value : "";
        }

        public static Shader ReadShader(string path)
        {
            var shader = new Shader();
            string text = File.ReadAllText(path);
            int start = text.IndexOf("Properties");
            int open = start < 0 ? -1 : text.IndexOf('{', start);
            if (open >= 0)
            {
                int depth = 0, end = open;
                for (; end < text.Length; end++)
                {
                    if (text[end] == '{') depth++;
                    else if (text[end] == '}' && --depth == 0) break;
                }
                foreach (var line in text.Substring(open + 1, Math.Max(0, end - open - 1)).Split('\n'))
                {
                    Match m = ShaderProperty.Match(line);
                    if (!m.Success)
                        continue;
                    string kind = m.Groups[2].Value;
                    int type = kind == "2D" || kind == "3D" || kind == "Cube" || kind == "2DArray" ? 4
                        : kind == "Color" ? 0 : kind == "Vector" ? 1 : kind.StartsWith("Range") ? 3 : 2;
                    shader._properties.Add(new KeyValuePair<string, int>(m.Groups[1].Value, type));
                }
            }
            shader.name = ReadShaderName(path);
            return shader;
        }

        // ---- animation clips ----

        private static float F(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string S(float f)
        {
            return f.ToString("R", CultureInfo.InvariantCulture);
        }

        public static AnimationClip ReadClip(string path)
        {
            var lines = File.ReadAllLines(path).ToList();
            var doc = new YamlDocument { Lines = lines };
            var clip = new AnimationClip { legacy = doc.Value("m_Legacy") == "1", name = doc.Value("m_Name") };
            // Only the float curves under m_EditorCurves, or else m_FloatCurves, are read;
            // position, rotation, scale and other curve lists are left out, while Unity reads them
            // all.
            int section = lines.FindIndex(l => l.Trim() == "m_EditorCurves:");
            if (section < 0 || section + 1 >= lines.Count || !lines[section + 1].TrimStart().StartsWith("- "))
                section = lines.FindIndex(l => l.Trim() == "m_FloatCurves:");
            if (section < 0)
                return clip;
            int indent = Indent(lines[section]);
            List<Keyframe> keys = null;
            Keyframe key = new Keyframe();
            string attribute = null, curvePath = null, classId = null;
            Action flushKey = () => { if (keys != null && key.time >= 0) keys.Add(key); key = new Keyframe { time = -1 }; };
            Action flushCurve = () =>
            {
                flushKey();
                if (keys != null && attribute != null)
                    clip.SetCurve(curvePath ?? "", classId == "4" ? typeof(Transform) : typeof(GameObject), attribute, new AnimationCurve(keys.ToArray()));
                keys = null; attribute = null; curvePath = null; classId = null;
            };
            for (int i = section + 1; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                int ind = Indent(lines[i]);
                if (ind < indent || (ind == indent && !t.StartsWith("- ")))
                    break;
                if (ind == indent && t.StartsWith("- curve:"))
                {
                    flushCurve();
                    keys = new List<Keyframe>();
                    key = new Keyframe { time = -1 };
                    continue;
                }
                if (t.StartsWith("- serializedVersion:") && keys != null)
                {
                    flushKey();
                    continue;
                }
                int colon = t.IndexOf(':');
                if (colon < 0)
                    continue;
                string k = t.Substring(0, colon).TrimStart('-', ' '), v = t.Substring(colon + 1).Trim();
                switch (k)
                {
                    case "time": if (key.time >= 0) flushKey(); key.time = F(v); break;
                    case "value": key.value = F(v); break;
                    case "inSlope": key.inTangent = F(v); break;
                    case "outSlope": key.outTangent = F(v); break;
                    case "inWeight": key.inWeight = F(v); break;
                    case "outWeight": key.outWeight = F(v); break;
                    case "tangentMode": key.tangentMode = int.Parse(v); break;
                    case "attribute": attribute = v; break;
                    case "path": curvePath = v; break;
                    case "classID": classId = v; break;
                }
            }
            flushCurve();
            return clip;
        }

        /// <summary>The text CreateAsset writes: clips in the layout ReadClip reads, other objects by name and type.</summary>
        public static string Write(UnityEngine.Object asset, string name)
        {
            var text = new StringBuilder("%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n");
            if (asset is AnimationClip clip)
            {
                text.Append("--- !u!74 &7400000\nAnimationClip:\n  m_ObjectHideFlags: 0\n  m_Name: ").Append(name).Append('\n');
                text.Append("  m_Legacy: ").Append(clip.legacy ? 1 : 0).Append('\n');
                // Every curve is written under m_EditorCurves with weightedMode always 0, while
                // Unity writes each key's own weighted mode.
                text.Append("  m_EditorCurves:").Append(clip._curves.Count == 0 ? " []\n" : "\n");
                foreach (var c in clip._curves)
                {
                    text.Append("  - curve:\n      serializedVersion: 2\n      m_Curve:\n");
                    foreach (var k in c.curve.keys)
                    {
                        text.Append("      - serializedVersion: 3\n");
                        text.Append("        time: ").Append(S(k.time)).Append('\n');
                        text.Append("        value: ").Append(S(k.value)).Append('\n');
                        text.Append("        inSlope: ").Append(S(k.inTangent)).Append('\n');
                        text.Append("        outSlope: ").Append(S(k.outTangent)).Append('\n');
                        text.Append("        tangentMode: ").Append(k.tangentMode).Append('\n');
                        text.Append("        weightedMode: 0\n");
                        text.Append("        inWeight: ").Append(S(k.inWeight)).Append('\n');
                        text.Append("        outWeight: ").Append(S(k.outWeight)).Append('\n');
                    }
                    text.Append("    attribute: ").Append(c.propertyName).Append('\n');
                    text.Append("    path: ").Append(c.path).Append('\n');
                    text.Append("    classID: ").Append(c.type == typeof(Transform) ? 4 : 1).Append('\n');
                    text.Append("    script: {fileID: 0}\n");
                }
                return text.ToString();
            }
            // Other assets become a MonoBehaviour document holding the type's full name with no
            // script reference, while Unity links the script asset by guid.
            text.Append("--- !u!114 &11400000\nMonoBehaviour:\n  m_Name: ").Append(name).Append('\n');
            text.Append("  m_EditorClassIdentifier: ").Append(asset.GetType().FullName).Append('\n');
            // Only public fields are written, each by its ToString, so nested objects and
            // references lose their contents, unlike Unity's serializer, which also writes private
            // fields marked for serialization.
            foreach (var field in asset.GetType().GetFields().Where(f => f.DeclaringType != typeof(UnityEngine.Object)))
                text.Append("  ").Append(field.Name).Append(": ").Append(field.GetValue(asset)).Append('\n');
            return text.ToString();
        }
    }
}
