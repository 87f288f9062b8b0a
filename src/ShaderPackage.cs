/*
 * Packs shader prefabs. The default constructor takes every .prefab directly inside the
 * Resources/Shader folder, and PackageBundle queues each file unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// Shader打包
    /// </summary>
    public class ShaderPackage : BasePkg
    {
        const string CN_SHADER_DIR = "Assets/GameAssets/Resources/Shader/";

        static bool _pkgOne = false;

        /// <summary>
        /// 只打包某个文件
        /// </summary>
        /// <param name="oneFile"></param>
        public ShaderPackage(string oneFile)
        {
            SetPkgFile(oneFile, ResourceType.Shader);
        }

        /// <summary>
        /// Shader目前只加载国内的，没有国外的Shader
        /// </summary>
        public ShaderPackage()
        {
            // Subfolders are not searched, and the list is copied before being handed to
            // SetPkgFile.
            List<string> fileList = Utils.GetFiles(CN_SHADER_DIR, "*.prefab", SearchOption.TopDirectoryOnly, null, null);
            SetPkgFile(new List<string>(fileList), ResourceType.Shader);
        }

        public override void PackageBundle()
        {
            // An empty file name leaves nothing queued for that call.
            string file = GetNeedBundlFile();
            if (!string.IsNullOrEmpty(file))
            {
                _sourceFilesAfterCheck.Add(file);
            }
        }
        
        /// <summary>
        /// 打包起始位置
        /// </summary>
        /// <param name="lan"></param>
        public static void Package(string lan = "CH")
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "CH" });
            PackageManager.AddResource<ShaderPackage>();
            PackageManager.Start();
        }

        /// <summary>
        /// Packs one shader file under the given language without resetting the package manager
        /// first.
        /// </summary>
        public static void PackageOne(string file, string lan)
        {
            _pkgOne = true;
            PackageManager.SetLanguage(new string[] { lan });
            ShaderPackage pkgcls = new ShaderPackage(file);
            PackageLocker.CloseLockFile(true);
            PackageManager.AddResource(pkgcls);

            PackageManager.Start();
        }
    }
}
