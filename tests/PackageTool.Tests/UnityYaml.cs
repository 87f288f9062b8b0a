/*
 * Writes minimal Unity-style text assets, each with a .meta file, so the tests can build a small
 * project on disk. Shader, Material and Hierarchy format ShaderLab or YAML text and pass it to
 * Asset, which creates the folders and writes the asset plus a meta carrying the given guid. All
 * guids come from Guid, so the same seed used for a shader's meta and for a material's shader
 * reference points at the same file. Hierarchy numbers its objects by node index, which is how
 * child Transforms find their parent's fileID.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace PackageTool.Tests
{
    /// <summary>Small Unity YAML assets for the tests, with their .meta files (fixed guids).</summary>
    public static class UnityYaml
    {
        /// <summary>
        /// The YAML header that Material and Hierarchy output starts with; shader text is not YAML
        /// and does not use it.
        /// </summary>
        private const string Head = "%YAML 1.1\n%TAG !u! tag:unity3d.com,2011:\n";

        public static string Guid(string seed)
        {
            // Right-pads the seed with '0' to 32 characters and cuts it to 32; for example, "51"
            // becomes "51" followed by thirty zeros. Seeds that agree in their first 32 characters
            // give the same guid.
            return seed.PadRight(32, '0').Substring(0, 32);
        }

        /// <summary>Writes the asset's text and a .meta with that guid; returns the path.</summary>
        public static string Asset(string path, string text, string guid)
        {
            // Full path first, so a relative path without a folder part still yields a directory
            // to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text);
            File.WriteAllText(path + ".meta", "fileFormatVersion: 2\nguid: " + guid + "\n");
            return path;
        }

        public static string Shader(string path, string name, string guid, params string[] textureProperties)
        {
            var text = new StringBuilder("Shader \"" + name + "\" {\n  Properties {\n    _Color (\"Color\", Color) = (1,1,1,1)\n");
            foreach (var p in textureProperties)
                text.Append("    " + p + " (\"" + p + "\", 2D) = \"white\" {}\n");
            text.Append("  }\n  SubShader { Pass { } }\n}\n");
            return Asset(path, text.ToString(), guid);
        }

        /// <summary>A material on the shader with that guid, or on a whole "{fileID: …}" reference; slots as "_Name=textureGuid" ("" for none).</summary>
        public static string Material(string path, string shaderGuid, string guid, params string[] slots)
        {
            var text = new StringBuilder(Head + "--- !u!21 &2100000\nMaterial:\n  m_Name: " + Path.GetFileNameWithoutExtension(path) + "\n");
            // A value starting with "{" is written verbatim, as with Builtin; any other value is
            // wrapped as a shader reference using that guid.
            text.Append("  m_Shader: " + (shaderGuid.StartsWith("{") ? shaderGuid : "{fileID: 4800000, guid: " + shaderGuid + ", type: 3}") + "\n  m_SavedProperties:\n    serializedVersion: 3\n    m_TexEnvs:\n");
            foreach (var slot in slots)
            {
                // Every slot must contain '=', since parts[1] is read; "_MainTex=" gives an empty
                // guid, which is written as {fileID: 0}.
                var parts = slot.Split('=');
                text.Append("    - " + parts[0] + ":\n        m_Texture: " + (parts[1].Length == 0 ? "{fileID: 0}" : "{fileID: 2800000, guid: " + parts[1] + ", type: 3}") + "\n        m_Scale: {x: 1, y: 1}\n        m_Offset: {x: 0, y: 0}\n");
            }
            text.Append("    m_Floats: []\n");
            return Asset(path, text.ToString(), guid);
        }

        /// <summary>
        /// A prefab or scene: each node "Name" or "Parent/Name" (parent listed first), optionally with
        /// renderer materials "Parent/Name:matGuid,matGuid".
        /// </summary>
        public static string Hierarchy(string path, string guid, params string[] nodes)
        {
            var text = new StringBuilder(Head);
            // The node paths without their material lists, used below to look up a parent's index.
            var ids = nodes.Select(n => n.Split(':')[0]).ToList();
            for (int i = 0; i < nodes.Length; i++)
            {
                var parts = nodes[i].Split(':');
                string name = parts[0].Split('/').Last();
                string parent = parts[0].Contains("/") ? parts[0].Substring(0, parts[0].LastIndexOf('/')) : null;
                // Node i gets GameObject fileID 100 + 10i, its Transform +1 and its renderer +2;
                // for example, the third node gets 120, 121 and 122.
                long go = 100 + i * 10, tr = go + 1, re = go + 2;
                // A parent's Transform id is found from the parent's index: for "Root/Glow" with
                // Root at index 0 it is 101. Root nodes get 0. A parent path that is not in the
                // list gives index -1 and so id 91.
                long father = parent == null ? 0 : 100 + ids.IndexOf(parent) * 10 + 1;
                text.Append("--- !u!1 &" + go + "\nGameObject:\n  m_Component:\n  - component: {fileID: " + tr + "}\n  m_Name: " + name + "\n");
                text.Append("--- !u!4 &" + tr + "\nTransform:\n  m_GameObject: {fileID: " + go + "}\n  m_Father: {fileID: " + father + "}\n");
                // A MeshRenderer is written only when a ":" material list follows the path. It
                // links back through m_GameObject, while the GameObject's component list names
                // only the Transform.
                if (parts.Length > 1)
                {
                    text.Append("--- !u!23 &" + re + "\nMeshRenderer:\n  m_GameObject: {fileID: " + go + "}\n  m_Materials:\n");
                    foreach (var mat in parts[1].Split(','))
                        text.Append("  - {fileID: 2100000, guid: " + mat + ", type: 2}\n");
                }
            }
            return Asset(path, text.ToString(), guid);
        }
    }
}
