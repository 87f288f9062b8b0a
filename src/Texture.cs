/*
 * Packs textures without setting asset bundle names here. The default constructor lists each
 * subfolder of the texture folder as one entry and splits the UI folder into one entry per
 * language. PackageBundle queues files one at a time but drops anything under Texture/VFX.
 */
using System.Collections.Generic;
using System;
using UnityEditor;
using UnityEngine;
using System.IO;
using Telnefen.Package;
using Telnefen.Package.Tool;

namespace Telnefen.Package
{
    /// <summary>
    /// 图片纹理打包
    /// </summary>
    public class Texture : BasePkg
    {
        public static string TextureDir = PkgConstDefine.GetPathByType(ResourceType.Texture);

        public Texture()
        {
            _needSetAssetBundleName = false;
            List<string> files = new List<string>();
            string[] directoryPaths = Directory.GetDirectories(TextureDir);
            //添加各个文件夹
            for (int i = 0; i < directoryPaths.Length; i++)
            {
                // Backslashes become slashes so the "/UI" test also matches Windows paths. With
                // languages CH and EN, which are read from LanguageList when the instance is
                // built, the UI folder becomes .../UI/CH and .../UI/EN.
                string dir = directoryPaths[i].Replace('\\', '/');
                if (dir.EndsWith("/UI"))
                {
                    foreach (var ss in PackageManager.LanguageList)
                    {
                        files.Add(dir + "/" + ss);
                    }
                }
                else files.Add(dir);
            }

            Init(files, ResourceType.Texture);
        }

        public Texture(List<string> fileList)
        {
            _needSetAssetBundleName = false;
            SetPkgFile(fileList, ResourceType.Texture);
        }

        public override void PackageBundle()
        {
            string path = GetBuildingPathBeforeBuild();
            
            // A path containing Texture/VFX after its first character is popped and not queued.
            if (path.IndexOf("Texture/VFX") > 0)
            {
                PopOneSource();
            }
            else
            {
                string file = GetNeedBundlFile();
                if (!string.IsNullOrEmpty(file))
                {
                    // The hook is optional; when it is registered, it sees each file before that
                    // file is queued.
                    if (Register.NewCheckUITexture != null)
                    {
                        Register.NewCheckUITexture(file);
                    }
                    _sourceFilesAfterCheck.Add(file);
                }
            }
        }

        /// <summary>
        /// Inserts a folder just before the file name: "a/b/c.png" with "Android" gives
        /// "a/b/Android/c.png".
        /// </summary>
        private string CombinePlatformDir(string sourcePath, string platformDir)
        {
            int nIndex = sourcePath.LastIndexOf("/");
            string strPath = sourcePath.Substring(nIndex + 1);
            string beforPath = sourcePath.Substring(0, nIndex);
            string targetPath = beforPath + "/" + platformDir + "/" + strPath;
            return targetPath;
        }

        public static void TestTexture(string lan)
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(lan);
            PackageManager.AddResource<Texture>();
            PackageManager.Start();
        }

        public static Texture CreateIns(List<string> fileList)
        {
            return new Texture(fileList);
        }
    }
}
