/*
 * Packs scene files and provides editor tools for their shaders. BeforePackage clears old
 * .manifest files from the scene output folder. The two shader tools open each scene under the
 * scene folder in turn and walk the renderers on every GameObject found. One tool writes a report
 * of shaders outside "Ares/"; the other swaps mapped shaders for their Ares counterparts through
 * ToAresShaderDict and then saves assets. Opening a scene replaces whatever scene the editor had
 * open.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEditor.SceneManagement;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 场景打包
    /// </summary>
    public class Scene : BasePkg
    {
        public static string SceneDir = PkgConstDefine.GetPathByType(ResourceType.Scene);

        public Scene()
        {
            Init(SceneDir, ResourceType.Scene);
        }

        public Scene(string file)
        {
            SetPkgFile(file, ResourceType.Scene);
        }

        public static void PackageOne(string file, string lan)
        {
            PackageManager.SetLanguage(new string[] { lan });
            Scene pkgcls = new Scene(file);
            PackageLocker.CloseLockFile(true);
            PackageManager.AddResource(pkgcls); 

            PackageManager.Start();
        }

        public override void BeforePackage()
        {
            base.BeforePackage();
            
            // The folder is built by PkgConstDefine from the parts ResAll, GameAssets/Resources
            // and Scene. Only files directly inside it are matched.
            string dir = PkgConstDefine.GetSubResourceResPath(new string[] { "ResAll", "GameAssets/Resources", "Scene" });
            if (Directory.Exists(dir))
            {
                string[] manifests = Directory.GetFiles(dir, "*.manifest");
                for (int i=0;i<manifests.Length; i++)
                {
                    File.Delete(manifests[i]);
                }
            }
        }

        /// <summary>
        /// Collects the asset path of every texture property in the material's shader, in property
        /// order. With setTexNull, each texture is read first and then cleared on the material, so
        /// the returned paths still name what was assigned.
        /// </summary>
        private static List<string> GetTexturePath(Material mat, bool setTexNull = false)
        {
            List<string> texPaths = new List<string>();
            int count = ShaderUtil.GetPropertyCount(mat.shader);
            for (int i = 0; i < count; ++i)
            {
                ShaderUtil.ShaderPropertyType propType = ShaderUtil.GetPropertyType(mat.shader, i);
                string propName = ShaderUtil.GetPropertyName(mat.shader, i);
                if (propType == ShaderUtil.ShaderPropertyType.TexEnv)
                {
                    UnityEngine.Texture tex = mat.GetTexture(propName);
                    if (setTexNull)//设置为null.会清除材质中相关纹理等引用
                        mat.SetTexture(propName, null);
                    // An entry is added even for an unassigned slot, so the list has one item per
                    // texture property.
                    texPaths.Add(AssetDatabase.GetAssetPath(tex));
                }
            }
            return texPaths;
        }

        /// <summary>
        /// 检查使用的Shader，用于替换Shader
        /// </summary>
        public static void CheckRendererWithShader()
        {
            System.Collections.Generic.HashSet<string> shaders = new System.Collections.Generic.HashSet<string>();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            var allFileList = Utils.GetFiles(Telnefen.Package.PkgConstDefine.GetPathByType(ResourceType.Scene), "*.unity", System.IO.SearchOption.AllDirectories);
            for (int i = 0; i < allFileList.Count; i++)
            {
                EditorSceneManager.OpenScene(allFileList[i]);
                // FindObjectsOfType returns only active objects, and GetComponentsInChildren
                // covers each object's active descendants. As a result, a renderer is visited once
                // for itself and once for each found ancestor.
                GameObject[] allGameObjs= UnityEngine.Object.FindObjectsOfType<UnityEngine.GameObject>();
                for (int j = 0; allGameObjs != null && j < allGameObjs.Length; j++)
                {
                    GameObject go = allGameObjs[j];
                    if (go == null) continue;
                    var renders = go.GetComponentsInChildren<Renderer>();
                    if (renders == null || renders.Length == 0) continue;
                    for (int k = 0; k < renders.Length; k++)
                    {
                        Material mat = renders[k].sharedMaterial;
                        if (mat == null) continue;
                        string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
                        string shaderName = mat.shader.name;
                        // Shader names containing "Ares/" are omitted. The report is written to
                        // SceneShaders.txt one folder above the working directory.
                        if (shaderName.IndexOf("Ares/") >= 0) continue;

                        stringBuilder.AppendLine(allFileList[i] + " ----> Node:" + go.name + " ---> " + renders[k].name + " ---->" + shaderName);
                    }
                }
            }
            string outPath = System.IO.Path.GetFullPath("../SceneShaders.txt");
            System.IO.File.WriteAllText(outPath, stringBuilder.ToString());
            Debug.Log("Please check :" + outPath);
        }

        /// <summary>
        /// Maps a source shader name to its Ares replacement; for example, "Standard" and "Legacy
        /// Shaders/Diffuse" both become "Ares/Scene/Diffuse". Names not in the table are left
        /// unchanged.
        /// </summary>
        static Dictionary<string, string> ToAresShaderDict = new Dictionary<string, string>
        {
            { "Legacy Shaders/Diffuse","Ares/Scene/Diffuse"}, { "Legacy Shaders/Transparent/Diffuse", "Ares/Scene/Diffuse_AlphaBlend" }, { "Standard","Ares/Scene/Diffuse"},{ "Legacy Shaders/Transparent/Cutout/Diffuse", "Ares/Scene/Diffuse_AlphaTest" },
            { "T4MShaders/ShaderModel2/Diffuse/T4M 4 Textures", "Ares/SceneT4M/T4M-4TexVP" }, { "Legacy Shaders/Transparent/Bumped Diffuse", "Ares/Scene/Diffuse_AlphaBlend" },
            {"Ares/SceneBake/Diffuse","Ares/Scene/Diffuse"},{"Ares/SceneBake/Diffuse_AlphaTest","Ares/Scene/Diffuse_AlphaTest"},{"Ares/SceneBake/Diffuse_AlphaBlend","Ares/Scene/Diffuse_AlphaBlend"}
        };

        public static void ChangeShaderWithAresShader()
        {
            // Every .unity file under the scene folder is processed, with progress shown as
            // i/count; the third of 10 scenes shows 0.2.
            EditorUtility.DisplayProgressBar("替换非Ares的Shader", "", 0);
            System.Collections.Generic.List<string> allFileList = Utils.GetFiles(Telnefen.Package.PkgConstDefine.GetPathByType(ResourceType.Scene), "*.unity", System.IO.SearchOption.AllDirectories);
            for (int i = 0; i < allFileList.Count; i++)
            {
                EditorUtility.DisplayProgressBar("替换非Ares的Shader", allFileList[i], i / (float)allFileList.Count);
                ChangeShaderWithAresShader(allFileList[i]);
            }
            // Materials edited through sharedMaterial are assets, so SaveAssets writes them to
            // disk. The scenes themselves are not saved by this method.
            AssetDatabase.SaveAssets();
            AssetDatabase.Refresh();
            EditorUtility.DisplayProgressBar("替换非Ares的Shader", "完成", 1);
            EditorUtility.ClearProgressBar();
        }
        /// <summary>
        /// Opens one scene and replaces the shader of each renderer's first material when the
        /// shader's name is a key in ToAresShaderDict.
        /// </summary>
        public static void ChangeShaderWithAresShader(string scenePath)
        {
            EditorSceneManager.OpenScene(scenePath);
            GameObject[] allGameObjs = UnityEngine.Object.FindObjectsOfType<UnityEngine.GameObject>();
            for (int j = 0; allGameObjs != null && j < allGameObjs.Length; j++)
            {
                GameObject go = allGameObjs[j];
                if (go == null) continue;
                var renders = go.GetComponentsInChildren<Renderer>();
                if (renders == null || renders.Length == 0) continue;
                for (int k = 0; k < renders.Length; k++)
                {
                    Material mat = renders[k].sharedMaterial;
                    if (mat == null) continue;
                    string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
                    string shaderName = mat.shader.name;
                    string dstShaderName = "";
                    // A renderer met again through another ancestor already holds a replacement
                    // shader, and no replacement name is a key, so repeat visits change nothing.
                    if (ToAresShaderDict.TryGetValue(shaderName, out dstShaderName))
                    {
                        Shader ares= Shader.Find(dstShaderName);
                        // If Shader.Find cannot locate the target, the material keeps its shader
                        // and no log line is written.
                        if(ares!=null)
                        {
                            mat.shader = ares;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs a full scene pack with language EN.
        /// </summary>
        public static void Test()
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "EN" });
            PackageManager.AddResource<Scene>();
            PackageManager.Start();
        }
    }
}
