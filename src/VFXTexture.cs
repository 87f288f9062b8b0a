/*
 * Builds VFX textures straight into asset bundles instead of queuing files. It produces
 * vfx.unity3d for the shared files and one vfx_<language>.unity3d per language from the local
 * subfolder. Collection happens in BeforePackage, and the empty overrides drop the base steps
 * before and after bundling.
 */
using System.Collections.Generic;
using Telnefen.Package;
using Telnefen.Package.Tool;
using UnityEditor;
using System.IO;
using Telnefen.DIY;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 图片纹理打包
    /// </summary>
    public class VFXTexture : BasePkg
    {
        List<string> baseList = new List<string>();
        Dictionary<string, List<string>> localDict = new Dictionary<string, List<string>>();
        public VFXTexture()
        {
            _needSetAssetBundleName = false;
        }

        void DoCollect(List<string> lans)
        {
            var tdir = PkgConstDefine.GetPathByType(ResourceType.VFXTexure);
            baseList = Utils.GetFiles(tdir, "*", System.IO.SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/local");
            localDict.Clear();
            var tdir2 = tdir + "/local";
            for (int i = 0; i < lans.Count; ++i)
            {
                // Languages are lowercased for both the folder and the bundle name; CH reads
                // local/ch and builds vfx_ch.unity3d.
                var temp = lans[i].ToLower();
                localDict[temp] = Utils.GetFiles(tdir2 + "/" + temp, "*", System.IO.SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", null);
                Debug.LogError("采集语言的路ing:" + tdir2 + "/" + temp + ";;;;" + localDict[temp].Count.ToString());
            }
            // Registers one entry. PackageBundle pops one source and then builds all bundles in a
            // single BatBundle call.
            SetPkgFile("VFXTextrue", ResourceType.VFXTexure);
        }
        public override void BeforePackage()
        {
            // Building is set before the base step runs.
            Building = true;
            base.BeforePackage();

            DoCollect(PackageManager.LanguageList);   
        }
        public override void PackageBundleBefore()
        {
        }
        public override void PackageBundle()
        {
            Debug.Log("开始打包特效纹理.....");

            PopOneSource();
            var outPath = BasePkg.OutPath + "GameAssets/Resources/Texture/VFX";
            var list = new List<AssetBundleBuild>();
            list.Add(new AssetBundleBuild() { assetBundleName = "vfx.unity3d", assetNames = baseList.ToArray() });

            foreach (var key in localDict.Keys)
            {
                list.Add(new AssetBundleBuild() { assetBundleName = "vfx_" + key + ".unity3d", assetNames = localDict[key].ToArray() });
            }
            
            // The bundles go to OutPath plus GameAssets/Resources/Texture/VFX. A false result
            // marks the package as failed.
            var succ = PackageUtils.BatBundle(list, outPath, PackageManager.BuildTarget, _useChunkCompress);
            if (!succ) SetFail("特效纹理打包失败!");
        }
        public override void PackageBundleAfter()
        {
        }

        public override void AfterPackage()
        {
        }

        public static void TestTexture(string lan)
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(lan);
            PackageManager.AddResource<VFXTexture>();
            PackageManager.Start();
        }
    }
}
