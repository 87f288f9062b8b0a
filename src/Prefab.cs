/*
 * Packs prefabs by turning each one into a script object and queuing the object's path instead of
 * the prefab. Every constructor enables script-object packing and chunk compression before
 * choosing its files: the whole prefab folder, one file, or a list. PackageBundle handles one file
 * per call and counts calls for the progress bar. BeforePackage resets that counter and sets
 * stripUnusedMeshComponents to false. A separate tool lists renderers whose shader name lacks
 * "Ares/".
 */
using System.Collections.Generic;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 预制体打包
    /// </summary>
    public class Prefab : BasePkg
    {
        /// <summary>
        /// 当前正在创建的文件到第几个了
        /// </summary>
        int _curCount = 0;
        /// <summary>
        /// Prefab文件夹，以此文件夹为起始，添加各个文件到列表中
        /// </summary>
        public static string PrefabDir = PkgConstDefine.GetPathByType(ResourceType.Prefab);

        public Prefab()
        {
            _pkgScriptObj = true;
            _useChunkCompress = true;
            Init(PrefabDir, ResourceType.Prefab);
        }

        /// <summary>
        /// 单指定文件打包
        /// </summary>
        /// <param name="oneFile"></param>
        public Prefab(string oneFile)
        {
            _pkgScriptObj = true;
            _useChunkCompress = true;
            SetPkgFile(oneFile, ResourceType.Prefab);
        }

        /// <summary>
        /// 多文件选择打包
        /// </summary>
        public Prefab(List<string> files)
        {
            _pkgScriptObj = true;
            _useChunkCompress = true;
            SetPkgFile(files, ResourceType.Prefab);
        }

        /// <summary>
        /// 打包前
        /// </summary>
        public override void BeforePackage()
        {
            base.BeforePackage();
            // Resetting the counter makes a second run in the same session start its progress at
            // zero.
            _curCount = 0;

            UnityEditor.PlayerSettings.stripUnusedMeshComponents = false;
        }

        public override void PackageBundleAfter()
        {
            base.PackageBundleAfter();
        }

        public override void PackageBundle()
        {
            string file = GetNeedBundlFile();
            if (string.IsNullOrEmpty(file)) return;
            try
            {
                file = PackageManager.CheckChannelPath(file);

                // The total is clamped to at least 1 so the progress fraction never divides by
                // zero; with 0 files it shows 0/1.
                int allCount = _allFileCount;
                if (allCount <= 0) allCount = 1;
                EditorUtility.DisplayProgressBar("创建脚本对象", string.Format("CreateScriptObject {0}/{1}", _curCount, allCount), (float)_curCount / allCount);
                // An empty return leaves nothing queued for this file, but the counter still
                // advances.
                var scriptObj = CreateScriptObject(file);
                _curCount++;
                if (!string.IsNullOrEmpty(scriptObj)) _sourceFilesAfterCheck.Add(scriptObj);
            }
            catch (System.Exception ex)
            {
                // Any exception is logged together with the file path and swallowed, so one bad
                // prefab does not stop the rest of the run.
                PkgLogFile.Write(file + "  " + ex.ToString());
            }
        }

        public override void AfterPackage()
        {
            base.AfterPackage();

            UnityEditor.PlayerSettings.stripUnusedMeshComponents = false;
        }

        /// <summary>
        /// 检查使用的Shader，用于替换Shader
        /// </summary>
        public static void CheckRendererWithShader()
        {
            System.Collections.Generic.HashSet<string> shaders = new System.Collections.Generic.HashSet<string>();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            var allFileList = Utils.GetFiles(Telnefen.Package.PkgConstDefine.GetPathByType(ResourceType.Prefab), "*.prefab", System.IO.SearchOption.AllDirectories);
            for (int i = 0; i < allFileList.Count; i++)
            {
                GameObject prefab = AssetDatabase.LoadAssetAtPath(allFileList[i], typeof(GameObject)) as GameObject;
                if (prefab == null) continue;
                var renders = prefab.GetComponentsInChildren<Renderer>();
                if (renders == null || renders.Length == 0) continue;
                for (int j = 0; j < renders.Length; j++)
                {
                    // Only sharedMaterial, the renderer's first material, is checked. Shader names
                    // containing "Ares/" anywhere are left out of the report.
                    Material mat = renders[j].sharedMaterial;
                    if (mat == null) continue;
                    string shaderPath = AssetDatabase.GetAssetPath(mat.shader);
                    string shaderName = mat.shader.name;
                    if (shaderName.IndexOf("Ares/") >= 0) continue;

                    // Each report line reads prefab path ----> renderer name ---->shader name.
                    stringBuilder.AppendLine(allFileList[i] + " ----> " + renders[j].name + " ---->" + shaderName);
                }
            }
            // The report goes to PrefabShaders.txt one folder above the current working directory
            // and overwrites any earlier report.
            string outPath = System.IO.Path.GetFullPath("../PrefabShaders.txt");
            System.IO.File.WriteAllText(outPath, stringBuilder.ToString());
            Debug.Log("Please check :" + outPath);
        }

        /// <summary>
        /// 打包起始位置
        /// </summary>
        public static void Package(string lan = "CH")
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { lan });
            PackageManager.AddResource<Prefab>();
            PackageManager.Start();
        }

        /// <summary>
        /// 打包指定指定
        /// </summary>
        public static void PackageOne(string file, string lan = "CH")
        {
            // Unlike Package, this method does not call PackageManager.Reset before adding the
            // single-file instance.
            PackageManager.SetLanguage(new string[] { lan });
            Prefab pkgcls = new Prefab(file);
            PackageLocker.CloseLockFile(true);
            PackageManager.AddResource(pkgcls);
            PackageManager.Start();
        }


        /// <summary>
        /// Returns an instance built from a file list without starting a run.
        /// </summary>
        public static Prefab CreateIns(List<string> fileList)
        {
            return new Prefab(fileList);
        }
    }
}
