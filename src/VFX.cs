/*
 * Packages VFX prefabs and runs editor checks over the VFX folder. Package or PackageOne queues a
 * VFX instance on PackageManager, and the instance overrides the BasePkg hooks BeforePackage,
 * PackageBundle and AfterPackage. Each PackageBundle call pops one source prefab, instantiates a
 * copy, hands it to CreateScriptObject and adds the resulting file to _sourceFilesAfterCheck. The
 * static Check methods load every prefab under the VFX path, inspect renderer materials and write
 * text reports beside the project folder. BuildScriptObject converts a prefab through the
 * Register.CreateScriptableObject delegate and copies the saved asset to the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Telnefen.Package;
using Telnefen.Package.Service;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;
using Debug = UnityEngine.Debug;
namespace Telnefen.Package
{
    public class VFX : BasePkg
    {
        /// <summary>
        /// Resolved once, when the type initialises, from the path registered for ResourceType.VFX.
        /// </summary>
        public static string VFXDir = PkgConstDefine.GetPathByType(ResourceType.VFX);
        /// <summary>
        /// Set by PackageOne and cleared in AfterPackage; it is static, so all instances share it.
        /// </summary>
        private static bool _pkgOne = false;
        /// <summary>
        /// Becomes true once any prefab loads successfully in PackageBundleUseScriptableObj.
        /// </summary>
        private bool _hasSomeonePackaged = false;

        /// <summary>
        /// Packages the whole VFX directory; all three constructors turn on chunk compression
        /// before choosing their sources.
        /// </summary>
        public VFX()
        {
            _useChunkCompress = true;
            Init(VFXDir, ResourceType.VFX);
        }

        public VFX(string oneFile)
        {
            _useChunkCompress = true;
            SetPkgFile(oneFile, ResourceType.VFX);
        }

        public VFX(List<string> files)
        {
            _useChunkCompress = true;
            SetPkgFile(files, ResourceType.VFX);
        }

        /// <summary>
        /// stripUnusedMeshComponents is set to false both before and after packaging, so mesh
        /// components are kept while VFX bundles are built.
        /// </summary>
        public override void BeforePackage()
        {
            base.BeforePackage();
            UnityEditor.PlayerSettings.stripUnusedMeshComponents = false;
        }

        public override void PackageBundle()
        {
            PackageBundleUseScriptableObj();
        }

        /// <summary>
        /// Also clears the single-file flag that PackageOne sets.
        /// </summary>
        public override void AfterPackage()
        {
            base.AfterPackage();
            UnityEditor.PlayerSettings.stripUnusedMeshComponents = false;
            _pkgOne = false;
        }

        /// <summary>
        /// Handles one source per call. A prefab that fails to load is logged and sent through
        /// Service, and _hasSomeonePackaged is left unchanged. The work uses an instantiated copy,
        /// which is destroyed on both the normal path and the exception path. Exceptions go to
        /// PkgLogFile and are not rethrown. With PackageOption.JustScanMD5 set, nothing is created
        /// and no output is added.
        /// </summary>
        public void PackageBundleUseScriptableObj()
        {
            string fullPath = PopOneSource();
            GameObject go = AssetDatabase.LoadAssetAtPath(fullPath, typeof(GameObject)) as GameObject;
            if (go == null)
            {
                Debug.LogError("加载资源失败： :" + fullPath);
                Service.Service.Send("加载资源失败： :" + fullPath);
                return;
            }
            _hasSomeonePackaged = true;
            try
            {
                go = GameObject.Instantiate(go) as GameObject;
                if (!PackageOption.JustScanMD5)
                {
                    string outFile = CreateScriptObject(fullPath, go);
					// Only a non-empty output path is recorded for the later stages.
					if (!string.IsNullOrEmpty(outFile))
					{
                    	_sourceFilesAfterCheck.Add(outFile);
					}
                }
                GameObject.DestroyImmediate(go);
            }
            catch (System.Exception ex)
            {
                PkgLogFile.Write(fullPath + "  " + ex.ToString());
                GameObject.DestroyImmediate(go);
            }
        }

        /// <summary>
        /// Reports shaders that have no "_RGB" counterpart findable through Shader.Find, looking
        /// only at each renderer's first shared material. Each shader name is listed once, under
        /// the first prefab found using it; e.g. shader "FX/Add" used in two prefabs, with no
        /// "FX/Add_RGB", yields one line. The report is overwritten on each run, even when empty.
        /// </summary>
        public static void CheckWithoutRGBShader()
        {
            HashSet<string> lst = new HashSet<string>();
            var sb = new StringBuilder();
            var files = Utils.GetFiles(PkgConstDefine.GetPathByType(ResourceType.VFX), "*.prefab",
                       SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs");

            for (int i = 0; i < files.Count; i++)
            {
                GameObject go = AssetDatabase.LoadAssetAtPath(files[i], typeof(GameObject)) as GameObject;
                if (go == null) continue;
                var renderers = go.GetComponentsInChildren<Renderer>();
                if (renderers == null || renderers.Length == 0) continue;
                for (int j = 0; j < renderers.Length; j++)
                {
                    var mat = renderers[j].sharedMaterial;
                    if (mat == null)
                    {
                        continue;
                    }
                    string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
                    string shaderName = mat.shader.name;
                    // Shaders whose names already end in _RGB are skipped.
                    if (shaderName.EndsWith("_RGB") == false)
                    {
                        var shader = Shader.Find(shaderName + "_RGB");
                        if (shader == null)
                        {
                            if(lst.Contains(shaderName))continue;
                            lst.Add(shaderName);
                            sb.AppendLine(files[i] + " ----> " + shaderName);
                            Debug.Log(files[i] + " Shader: " + shaderName);
                        }
                    }
                }
            }
            var fp = Path.GetFullPath("../NoRGBShader.txt");
            File.WriteAllText(fp, sb.ToString());
            Debug.Log("Please check :" + fp);
        }

        /// <summary>
        /// Writes one line to ../VFXShaders.txt for every renderer whose first shared material uses
        /// a shader whose name does not contain "Ares/"; there is no deduplication.
        /// </summary>
        public static void CheckRendererWithShader()
        {
            HashSet<string> lst = new HashSet<string>();
            var sb = new StringBuilder();
            var files = Utils.GetFiles(PkgConstDefine.GetPathByType(ResourceType.VFX), "*.prefab",
                       SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs");

            for (int i = 0; i < files.Count; i++)
            {
                GameObject go = AssetDatabase.LoadAssetAtPath(files[i], typeof(GameObject)) as GameObject;
                if (go == null) continue;
                var renderers = go.GetComponentsInChildren<Renderer>();
                if (renderers == null || renderers.Length == 0) continue;
                for (int j = 0; j < renderers.Length; j++)
                {
                    var mat = renderers[j].sharedMaterial;
                    if (mat == null)
                    {
                        continue;
                    }
                    string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
                    string shaderName = mat.shader.name;
                    if (shaderName.IndexOf("Ares/") < 0)
                    {
                        sb.AppendLine(files[i] + " ----> " + renderers[j].name + " ---->" + shaderName);
                    }
                }
            }
            var fp = Path.GetFullPath("../VFXShaders.txt");
            File.WriteAllText(fp, sb.ToString());
            Debug.Log("Please check :" + fp);
        }

        /// <summary>
        /// Returns false when the delegate is unset or returns no ScriptableObject. The delegate
        /// result is read as [0] ScriptableObject and [1] GameObject, so it must return at least
        /// two elements. The asset is saved beside the prefab, e.g. "Assets/VFX/fire.prefab"
        /// becomes "Assets/VFX/fire_ScriptableObject.prefab". It is then copied to the temp
        /// directory and removed from the project together with the in-memory objects.
        /// </summary>
        public bool BuildScriptObject(GameObject go, string path, string OutPath, BuildTarget target)
        {
            var ret = false;
            UnityEngine.ScriptableObject soObj = null;
            GameObject copyGo = null;
            if (Register.CreateScriptableObject != null)
            {
                object[] resultobjects = Register.CreateScriptableObject.Invoke(go, true, GetTempPath(path));
                soObj = resultobjects[0] as UnityEngine.ScriptableObject;
                copyGo = resultobjects[1] as GameObject;
            }
            if (soObj != null)
            {
                // Replace strips every ".prefab" occurrence in the path, not only the extension.
                string outfile = path.Replace(".prefab", "") + "_ScriptableObject.prefab";
                // An existing file at that path is deleted, so CreateAsset writes a fresh asset.
                if (File.Exists(outfile)) File.Delete(outfile);
                AssetDatabase.CreateAsset(soObj, outfile);
                AssetDatabase.SaveAssets();
                CopyToTempDir(outfile, this);
                if (copyGo != null) UnityEngine.GameObject.DestroyImmediate(copyGo);
                UnityEngine.GameObject.DestroyImmediate(soObj);
                AssetDatabase.DeleteAsset(outfile);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Scans every shared material on every renderer and collects texture properties whose
        /// asset path does not contain "fxresources" (case-sensitive), grouped by prefab with the
        /// renderer's hierarchy path. Findings go to ../CheckVfxTexPath/CheckPath.txt, and that
        /// folder is opened in Windows Explorer. With no findings, only a log line is written.
        /// </summary>
        public static void CheckVfxTexurePath()
        {
            Dictionary<string, List<string>> pair = new Dictionary<string, List<string>>();
            List<string> lst = Utils.GetFiles(PkgConstDefine.GetPathByType(ResourceType.VFX), "*.prefab", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs");

            EditorUtility.DisplayProgressBar("检查特效贴图路径", "", 0);
            for (int i = 0, j = lst.Count; i < j; i++)
            {
                // Progress is the index over the prefab count, e.g. index 49 of 200 prefabs shows
                // 0.245.
                EditorUtility.DisplayProgressBar("检查特效贴图路径", lst[i], i / (float)j);
                GameObject tempObj = AssetDatabase.LoadAssetAtPath<GameObject>(lst[i]);
                if (tempObj != null)
                {
                    Renderer[] renders = tempObj.GetComponentsInChildren<Renderer>();

                    for (int k = 0; k < renders.Length; k++)
                    {
                        Renderer render = renders[k];
                        if (render == null)
                        {
                            continue;
                        }
                        Material[] mats = render.sharedMaterials;
                        if (mats == null) continue;
                        for (int m = 0; m < mats.Length; m++)
                        {
                            Material tempMat = mats[m];
                            if (tempMat == null)
                            {
                                continue;
                            }
                            Shader tempShader = tempMat.shader;
                            // ShaderUtil enumerates the shader's declared properties; only TexEnv
                            // ones are texture slots.
                            int tempCount = ShaderUtil.GetPropertyCount(tempShader);
                            for (int n = 0; n < tempCount; n++)
                            {
                                ShaderUtil.ShaderPropertyType spt = ShaderUtil.GetPropertyType(tempShader, n);
                                if (spt == ShaderUtil.ShaderPropertyType.TexEnv)
                                {
                                    string name = ShaderUtil.GetPropertyName(tempShader, n);
                                    UnityEngine.Texture tex = tempMat.GetTexture(name);
                                    if (tex != null)
                                    {
                                        string texPath = AssetDatabase.GetAssetPath(tex);
                                        if (texPath.IndexOf("fxresources") == -1)
                                        {
                                            texPath = texPath + "    -----> 节点名：" + GetFullPath(render.transform);
                                            if (pair.ContainsKey(lst[i]))
                                            {
                                                pair[lst[i]].Add(texPath);
                                            }
                                            else
                                            {
                                                List<string> tempLst = new List<string>();
                                                tempLst.Add(texPath);
                                                pair.Add(lst[i], tempLst);
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }


            }
            if (pair.Count > 0)
            {
                string tempPath = "../CheckVfxTexPath";
                if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
                string logFile = tempPath + "/CheckPath.txt";
                StreamWriter stream = new StreamWriter(logFile);
                foreach (var keyPair in pair)
                {
                    string prefabName = keyPair.Key;
                    List<string> invalidPath = keyPair.Value;

                    for (int i = 0, j = invalidPath.Count; i < j; i++)
                    {
                        stream.WriteLine(prefabName + "     " + invalidPath[i]);
                    }
                }
                stream.Flush();
                stream.Close();
                Debug.Log("检查完成，有无效路径，请查看日志： " + Path.GetFullPath(logFile));
                // Process.Start with explorer.exe works only on Windows.
                Process.Start("explorer.exe", Path.GetFullPath(tempPath));
            }
            else
            {
                Debug.Log("检查完成，路径都有效");
            }

            EditorUtility.ClearProgressBar();



        }

        /// <summary>
        /// Walks parent links up to the root and joins the names from the root down with "-&gt;",
        /// e.g. root "Fx" with child "Glow" and grandchild "Ring" gives "Fx-&gt;Glow-&gt;Ring" for
        /// Ring.
        /// </summary>
        private static string GetFullPath(Transform trans)
        {
            List<string> tempList = new List<string>();
            tempList.Add(trans.name);
            Transform tempTrans = null;
            while ((tempTrans = trans.parent) != null)
            {
                tempList.Add(tempTrans.name);
                trans = tempTrans;
            }
            tempList.Reverse();
            StringBuilder sb = new StringBuilder();
            for (int i = 0, j = tempList.Count; i < j; i++)
            {
                sb.Append(tempList[i]);
                if (i + 1 < j) sb.Append("->");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Starts a full VFX run: closes the lock file, resets PackageManager, sets the language
        /// list to just "CH", and registers the VFX type before starting.
        /// </summary>
        public static void Package(string lan = "CH")
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "CH" });
            PackageManager.AddResource<VFX>();
            PackageManager.Start();
        }

        /// <summary>
        /// Packages one file for a single language; _pkgOne stays true until AfterPackage clears
        /// it. Unlike Package, this method does not call PackageManager.Reset.
        /// </summary>
        public static void PackageOne(string file, string lan)
        {
            _pkgOne = true;
            PackageManager.SetLanguage(new string[] { lan });
            VFX inte = new VFX(file);
            PackageLocker.CloseLockFile(true);

            PackageManager.AddResource(inte);
            PackageManager.Start();
        }

        /// <summary>
        /// Wraps the list constructor for callers that need a VFX instance for a chosen set of
        /// files.
        /// </summary>
        public static VFX CreateIns(List<string> fileList)
        {
            return new VFX(fileList);
        }
    }
}
