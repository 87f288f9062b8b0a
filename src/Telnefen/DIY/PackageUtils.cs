/*
 * Editor helpers that turn asset paths into asset bundle files. Each path has its separators
 * normalised and goes through PackageManager.CheckChannelPath, then CheckSkip drops files meant
 * for another platform. GetSavePath maps the source path to a ".unity3d" output path under the
 * target root and creates its folder. BuildPipeline.BuildAssetBundles then builds either one
 * bundle or batches of bundles. Afterwards DeleteManifestFile removes manifest files written next
 * to the bundle. BuildScriptObject first turns a prefab into a temporary asset, bundles that
 * asset, and then deletes it.
 */
using UnityEngine;
using System.IO;
using System;
using System.Collections.Generic;
using UnityEditor;
using Telnefen.Package;

namespace Telnefen.DIY
{
	public static class PackageUtils
	{
		#region Private static
		private const string CN_AB_EXT = ".unity3d";
		private const string CN_RESOURCE_ROOT_PATH = "GameAssets/Resources/";
		private const string CN_EXPORT_RESOURCE_ROOT_PATH = "Assets/GameAssets/ExportResources/";
		private const string CN_PKG_CFG_PATH = "../SubResource/PackageCfg.txt";
		private static  Dictionary<string, string> _originalFileDict = new Dictionary<string, string>();
        public const bool PackWithShader = false;
        #endregion

        /// <summary>
        /// Computes the bundle path without building anything, but GetSavePath still creates the
        /// output folder.
        /// </summary>
        public static string GenBundlePath(string originPath, string targetRootDir)
        {
			return GetSavePath(FormatAssetPath(originPath), targetRootDir);
		}


		/// <summary>
		/// Builds the asset bundle.
		/// </summary>
		/// <param name="originPath">源资源路径，相对路径格式，以Assets为根目录</param>
		/// <param name="targetRootDir">目标根路径，绝对路径格式</param>
		/// <returns><c>true</c> if this instance build asset bundle the specified originPath targetRootDir; otherwise, <c>false</c>.</returns>
		public static bool BuildAssetBundle(string originPath, string targetRootDir, BuildTarget buildType)
		{
			targetRootDir = CheckPathSeparator(targetRootDir);
			originPath = CheckPathSeparator(originPath);

			originPath = PackageManager.CheckChannelPath(originPath);

			// A skipped file is reported as success, so callers do not count platform-specific
			// exclusions as failures.
			if (CheckSkip(originPath)) return true;

			bool succ = false;
			UnityEngine.Object mainAsset = AssetDatabase.LoadMainAssetAtPath(originPath);
			if (mainAsset != null)
			{
				// Example: root "D:/Out" and "Assets/GameAssets/ExportResources/UI/a.prefab" give
				// "D:/Out/GameAssets/Resources/UI/a.unity3d", and the bundle name is that path
				// with the root removed.
				string targetPath = GetSavePath(FormatAssetPath(originPath), targetRootDir);
				Debug.LogError("BuildAssetBundle:" + originPath + ";;" + targetRootDir + ";;" + targetPath);
				succ = (BuildPipeline.BuildAssetBundles(
					targetRootDir,
					new AssetBundleBuild[] { CreateAssetBundleBuild(targetPath.Replace(targetRootDir, ""), originPath) },
					BuildAssetBundleOptions.DeterministicAssetBundle,
					buildType)
							!= null);
				// Drops the reference and unloads unused assets so memory from the loaded asset is
				// freed between single builds.
				mainAsset = null;
				UnityEngine.Resources.UnloadUnusedAssets();
				
				if (!succ)
					Debug.LogError(string.Format("BuildAssetBundleExplicitAssetNames failed! name:{0}, path:{1}", originPath, targetPath));

				DeleteManifestFile(targetPath);
			}
			else
			    Debug.LogError(string.Format("LoadMainAssetAtPath failed! name:{0}", originPath));

			return succ;
		}

	    /// <summary>
	    /// Batch overload: each path is skipped or turned into one AssetBundleBuild, and the list
	    /// is flushed to BatBundle in groups; the result is false if any batch failed.
	    /// </summary>
	    public static bool BuildAssetBundle(List<string> originPathList, string targetRootDir, 
            BuildTarget buildType, int batCount = 200, bool useChunk = true)
	    {
            List<AssetBundleBuild> buildList = new List<AssetBundleBuild>();
		    bool succ = true;
		    bool generateManifest= false;
            
            for (int i = 0; i < originPathList.Count; i++)
            {
			    string originPath = CheckPathSeparator(originPathList[i]);

                originPath = PackageManager.CheckChannelPath(originPath);
                if (CheckSkip(originPath)) continue;

		        targetRootDir = CheckPathSeparator(targetRootDir);
                string targetPath = GetSavePath(FormatAssetPath(originPath), targetRootDir);
                Debug.LogError( "BuildAssetBundle111:" + originPath + ";;" + targetRootDir + ";;" + targetPath);
                AssetBundleBuild buildItems = CreateAssetBundleBuild(targetPath.Replace(targetRootDir, ""), originPath);
			    buildList.Add(buildItems);

			    DeleteManifestFile(targetPath);
			    generateManifest |= originPath.IndexOf("/Scene/") > 0 || originPath.IndexOf("/Base/Atlas") > 0;

                // Flushes when i is a positive multiple of batCount: with 200 and no skips, the
                // first batch holds items 0 to 200 (201 entries) and later batches hold 200.
                if (i > 0 && i % batCount == 0 && buildList.Count > 0)
                {
                    succ &= BatBundle(buildList, targetRootDir, buildType, useChunk);
                    buildList.Clear();
                }
		    }

            // Builds whatever remains after the last full batch.
            if (buildList.Count > 0)
            {
                succ &= BatBundle(buildList, targetRootDir, buildType, useChunk);
            }
            
		    buildList.Clear();
		    return succ;
	    }



        /// <summary>
        /// Makes sure the output folder exists, always builds deterministically, and adds LZ4 chunk
        /// compression when useChunk is set; a null manifest from BuildPipeline counts as failure.
        /// </summary>
        public static bool BatBundle(List<AssetBundleBuild> builds, string outDir, BuildTarget buildType, bool useChunk)
        {
            bool succ = true;
            CheckDir(outDir);

		    BuildAssetBundleOptions options = BuildAssetBundleOptions.DeterministicAssetBundle;

            if (useChunk) options |= BuildAssetBundleOptions.ChunkBasedCompression;
            
            succ &= (BuildPipeline.BuildAssetBundles(outDir, builds.ToArray(), options, buildType) != null);
            if (!succ)
                Debug.LogError("Error: pkg fail >>> ");

            return succ;
        }

        /// <summary>
        /// 从scene打包
        /// </summary>
        /// <param name="originPath"></param>
        /// <param name="targetRootDir"></param>
        /// <param name="buildType"></param>
        /// <returns></returns>
        public static bool BuildSceneBundle(string originPath, string targetRootDir, BuildTarget buildType)
        {
            return BuildAssetBundle( originPath, targetRootDir, buildType);
		}

		/// <summary>
		/// Works only when Register.CreateScriptableObject is set; its result holds the
		/// ScriptableObject at index 0 and a temporary GameObject at index 1.
		/// </summary>
		public static bool BuildScriptObject(string path, string OutPath, BuildTarget target)
		{
			path = PackageManager.CheckChannelPath(path);

			bool succ = false;

			ScriptableObject scriptableObject = null;
			GameObject tempGo = null;
			if(Register.CreateScriptableObject != null)
			{
				GameObject prefab = UnityEditor.AssetDatabase.LoadAssetAtPath(path, typeof(GameObject)) as GameObject;
				if (prefab == null)
				{
					Debug.LogError("加载Prefab失败： " + path);
				}
				else
				{
					object[] valArray = Register.CreateScriptableObject(prefab, false,  BasePkg.GetTempPath(path));
					scriptableObject = valArray[0] as ScriptableObject;
					tempGo = valArray[1] as GameObject;
				}
			}
			if (scriptableObject != null)
			{
				// For "X/hero.prefab" the asset is "X/hero_ScriptableObject.asset"; GetSavePath
				// strips "_ScriptableObject", so the bundle is named after the prefab.
				string assetPath = path.Replace(".prefab", "") + "_ScriptableObject.asset";
				AssetDatabase.CreateAsset(scriptableObject, assetPath); 
				AssetDatabase.SaveAssets();

				succ = BuildAssetBundle(assetPath, OutPath, target);

				// The temporary objects and the saved asset are removed only after the bundle
				// build has returned.
				if (tempGo != null) UnityEngine.Object.DestroyImmediate(tempGo);
				UnityEngine.Object.DestroyImmediate(scriptableObject);
				UnityEditor.AssetDatabase.DeleteAsset(assetPath);
			}
			return succ;
		}

		private static AssetBundleBuild CreateAssetBundleBuild(string assetBundleName, string sourceFile )
		{
			AssetBundleBuild build = new AssetBundleBuild();
			build.assetBundleName = assetBundleName;
			build.assetNames = new string[] { sourceFile };
			return build;
		}

		/// <summary>
		/// For "D:/Out/UI/a.unity3d" this deletes "D:/Out/UI/a.unity3d.manifest", then
		/// "D:/Out/UI/UI" and "D:/Out/UI/UI.manifest", a file named after the bundle's own folder.
		/// </summary>
		private static void DeleteManifestFile(string bundleFilePath)
		{
			string manifestFile = bundleFilePath + ".manifest";
			if (File.Exists(manifestFile))
			{
				File.Delete(manifestFile);
			}

			string subDir = Path.GetDirectoryName(bundleFilePath);

			subDir = CheckPathSeparator(subDir);
			string dirName = subDir;
            // With no slash after the first character, the whole directory string is used as the
            // file name.
            if (subDir.IndexOf("/") > 0)
			    dirName = subDir.Substring(subDir.LastIndexOf("/") + 1);
			string oldSubDirFile = subDir + "/" + dirName;
			string oldSubDirFileManifest = oldSubDirFile + ".manifest";
			if (File.Exists(oldSubDirFile))
			{ 
				File.Delete(oldSubDirFile);
			}
			if (File.Exists(oldSubDirFileManifest))
			{
				File.Delete(oldSubDirFileManifest);
			}
		}

		#region various functions

        /// <summary>
        /// Splits the path into folder and file name, so the path must contain '/'. It picks the
        /// platform folder name from PackageManager.BuildTarget, not from the build argument; any
        /// other target is never skipped.
        /// </summary>
        private static bool CheckSkip(string originPath)
        {
			originPath = PackageManager.CheckChannelPath(originPath);
			string fileDir = originPath.Substring(0, originPath.LastIndexOf('/'));
			string fileName = originPath.Substring(originPath.LastIndexOf("/") + 1);
			bool skip = false;
			switch ( PackageManager.BuildTarget ) {
			case BuildTarget.Android:
					skip = SkipFile(originPath, fileDir, fileName, "Android");
					break;
			case BuildTarget.iOS:
					skip = SkipFile(originPath, fileDir, fileName, "IOS");
					break;
			case BuildTarget.WebGL:
					skip = SkipFile(originPath, fileDir, fileName, "WebPlayer");
					break;
			case BuildTarget.StandaloneWindows:
					skip = SkipFile(originPath, fileDir, fileName, "Windows");
					break;
			}

			return skip;
		}

        /// <summary>
        /// Joins the path onto the root, swaps the extension for ".unity3d", maps export folders to
        /// Resources, removes platform folders and temporary markers, then creates the folder so
        /// the build can write there.
        /// </summary>
        public static string GetSavePath(string originPath, string targetRootDir)
        {
            originPath = CheckPathSeparator(originPath);
            targetRootDir = CheckPathSeparator(targetRootDir);
            
            string outPath = Path.ChangeExtension(CombinePath(targetRootDir, originPath), CN_AB_EXT);
            outPath = ChangePathToResource(outPath);
            outPath = RemoveLanChannelTag(outPath);
            outPath = outPath.Replace("Temp/", ""); //特殊规则 临时文件去掉前尾
			outPath = outPath.Replace("_ScriptableObject", ""); //特殊规则 临时文件去掉前尾
			outPath = outPath.Replace(CN_EXPORT_RESOURCE_ROOT_PATH, CN_RESOURCE_ROOT_PATH);

			string dir = outPath.Substring(0, outPath.LastIndexOf('/'));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return outPath;
        }
  
        /// <summary>
        /// 获得文件的路径名，去除扩展名。
        /// </summary>
        public static string GetFilePathWithOutExt(string fullPath)
        {
            // Only the last '.' after the last '/' starts the extension, so "a/b.c.d" becomes "a/b.c".
            int lastIndex = fullPath.LastIndexOf(".");
            if (lastIndex > fullPath.LastIndexOf("/"))
            {
                return fullPath.Substring(0, lastIndex);
            }
            return fullPath;
        }

        /// <summary>
        /// 获得文件的所在目录。
        /// </summary>
        public static string GetFileDir(string fullPath)
        {
            // "a/b/c.txt" gives "a/b". A path ending in '/' is returned unchanged, and so is a
            // path whose only slash is at index 0 or that has none.
            int lastIndex = fullPath.LastIndexOf("/");
            if (lastIndex > 0)
            {
                if (lastIndex == fullPath.Length - 1)
                {
                    return fullPath;
                }
                return fullPath.Substring(0, lastIndex);
            }
            return fullPath;
        }

        public static bool CheckDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            return true;
        }

        public static string CheckPathSeparator(string path)
        {
            return path.Replace("\\", "/");
        }

        /// <summary>
        /// Appends "/" after every part, removes the final one, then collapses runs of slashes;
        /// "D:/Out/" and "UI" become "D:/Out//UI" and then "D:/Out/UI".
        /// </summary>
        public static string CombinePath(params string[] pathParts)
        {
			System.Text.StringBuilder fullPath = new System.Text.StringBuilder();
            for (int i = 0; i < pathParts.Length; i++)
            {
                fullPath.Append(pathParts[i]);
                fullPath.Append("/");
            }
            fullPath.Remove(fullPath.Length - 1, 1).Replace("///", "/").Replace("//", "/");
            return fullPath.ToString();
        }

		/// <summary>
		/// "…/ExportResources/player/run.unity3d" becomes
		/// "…/Resources/Animation/player/run.unity3d"; the player and mount remapping applies only
		/// to paths that had an export or raw folder.
		/// </summary>
		public static string ChangePathToResource(string path)
		{
			if (path.Contains("ExportResources") || path.Contains("RawResources"))
			{
				path = path.Replace("ExportResources","Resources").Replace("RawResources", "Resources");

				if (path.Contains("/player/"))
				{
					path = path.Replace("/player/", "/Animation/player/");
				}
				if (path.Contains("/mount/"))
				{
					path = path.Replace("/mount/", "/Animation/mount/");
				}
			}
			return path;
		}

        /// <summary>
        /// Strips each of the four platform folder names in turn after normalising separators.
        /// </summary>
        public static string RemoveLanChannelTag(string path)
        {
			path = path.Replace("\\", "/");

            path = RemovePlatformDir(path, "Android");
            path = RemovePlatformDir(path, "IOS");
            path = RemovePlatformDir(path, "Windows");
            path = RemovePlatformDir(path, "WebPlayer");
            return path;
        }
        //SubResource/Android/....
		public static string RemovePlatformDir(string path, string platform)
		{
			if (path.IndexOf("SubResource/" + platform) >= 0)
			{
				if (path.Replace("SubResource/" + platform, "").IndexOf(platform) > 0)
				{
					int pos = path.LastIndexOf(platform);
					path = path.Substring(0, pos) + path.Substring(pos + platform.Length + 1);
				}
			}
			else if (path.IndexOf(platform) >= 0)
				path = path.Replace(platform + "/", "");

			return path;
		}

		/// <summary>
		/// When the platform is listed, a file is skipped if its path contains another listed
		/// platform name past index 0, or if a platform override exists. For example, when building
		/// Android, "Assets/UI/a.png" is skipped if "Assets/UI/Android/a.png" exists.
		/// </summary>
		private static bool SkipFile(string sourceFile, string root, string fileName, string platform)
		{
			int index = PackageManager.PlatformDirList.IndexOf(platform);

			if (index >= 0)
			{ //打包Mac PC 只打包公共文件和 Mac PC
				for (int i = 0; i < PackageManager.PlatformDirList.Count; i++)
				{
					if (i == index) continue;
					if (sourceFile.IndexOf(PackageManager.PlatformDirList[i]) > 0)
						return true;
				}
				if (File.Exists(root + "/" + platform + "/" + fileName))
				{
					return true;
				}
			}
			return false;
        }

        /// <summary>
        /// Each row gives the two characters accepted at that position of the "Assets/" prefix, so
        /// only the first letter may differ in case and the separator may be either slash.
        /// </summary>
        static char[][] CN_ASSETS_HEAD = new char[][]
        {
            new char[]{'A','a' },
            new char[]{'s','s' },
            new char[]{'s','s' },
            new char[]{'e','e' },
            new char[]{'t','t' },
            new char[]{'s','s' },
            new char[]{'/','\\'}
        };
        
        /// <summary>
        /// Strips the 7-character prefix only from longer paths: "Assets/UI/a.prefab" becomes
        /// "UI/a.prefab", while "Assets/" alone is returned unchanged.
        /// </summary>
        public static string FormatAssetPath(string assetPath)
        {
            if (assetPath.Length > CN_ASSETS_HEAD.Length)
            {
                bool hasAssetsHead = true;
                for (int i = 0; i < CN_ASSETS_HEAD.Length; i++)
                {
                    if (assetPath[i] != CN_ASSETS_HEAD[i][0] && assetPath[i] != CN_ASSETS_HEAD[i][1])
                    {
                        hasAssetsHead = false;
                        break;
                    }
                }
                if (hasAssetsHead)
                {
                    assetPath = assetPath.Substring(CN_ASSETS_HEAD.Length);
                }
            }
            return assetPath;
        }

		#endregion 
	}
}
