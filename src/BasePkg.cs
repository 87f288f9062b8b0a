/*
 * Base for packaging jobs that PackageManager.Update drives one step per editor update.
 * BeforePackage fills _resList from the directory or list given to Init; if neither was set, files
 * from SetPkgFile stay. Each PackageBundle then takes one file through GetNeedBundlFile and keeps
 * accepted ones. Once the list is empty, IsFinished is true and AfterPackage names those files'
 * asset bundles and builds them into OutPath. Errors go through SetFail, whose IsFail and Error
 * the manager reads to abort the queue.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Telnefen.Package.Tool;
using Telnefen.DIY;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 打包基类
    /// </summary>
    public abstract class BasePkg
    {
        public static bool USE_AUTO_BUILD = false;
        /// <summary>
        /// Evaluated once, when the class is first initialized, so it uses
        /// PackageManager.BuildTarget at that moment: NoTarget falls to the default branch and
        /// gives "../SubResource/Android/ResAll/", while iOS gives "../SubResource/IOS/ResAll/".
        /// </summary>
        public static string OutPath = "../SubResource/" + PackageManager.GetSubResPlatformDir() + "/ResAll/";
        public static string RESOURCE_PATH = "Assets/GameAssets/Resources/";
        public static string EXPORT_RESOURCE_PATH = "Assets/GameAssets/ExportResources/";

        /// <summary>
        /// Pending source paths, consumed from the front by PopOneSource; null and empty both count
        /// as finished.
        /// </summary>
        private List<string> _resList;
        private ResourceType _packageType;
        protected int _allFileCount;
        protected bool _useChunkCompress = false;
        protected bool _needSetAssetBundleName = false;
        private string _resourcePath = "";
        private List<string> _resourcePathList = null;
        protected List<string> _sourceFilesAfterCheck = new List<string>();
        public bool IsFail = false;
        public StringBuilder Error = new StringBuilder();
        /// <summary>
        /// When set, GetNeedBundlFile restores each file from its .temp sibling and accepts it
        /// without the platform and NeedPkg checks.
        /// </summary>
        protected bool _pkgScriptObj = false;

        /// <summary>
        /// PackageManager.Update calls BeforePackage on every update while this is false;
        /// PackageBundle and PopOneSource set it, so the listing runs once per job.
        /// </summary>
        public bool Building { get; set; }

        public bool IsFinished()
        {
            return _resList == null || _resList.Count == 0;
        }

        public void Init(string dir, ResourceType type)
        {
            _resourcePath = dir;
            _packageType = type;
        }

        public void Init(List<string> pathList, ResourceType type)
        {
            _packageType = type;
            _resourcePathList = pathList;
        }

        /// <summary>
        /// Appends and resets the total to the new count; if Init also set a path, BeforePackage
        /// later replaces this list.
        /// </summary>
        public void SetPkgFile(string file, ResourceType type)
        {
            if (_resList == null)
                _resList = new List<string>();
            _resList.Add(file);
            _packageType = type;
            _allFileCount = _resList.Count;
        }

        public void SetPkgFile(List<string> files, ResourceType type)
        {
            if (_resList == null)
                _resList = new List<string>();
            _resList.AddRange(files);
            _packageType = type;
            _allFileCount = _resList.Count;
        }

        /// <summary>
        /// The message is logged and sent to the service with the Message state name as prefix;
        /// once IsFail is true, PackageManager.Update closes the lock file, clears the queue and
        /// sets the Error state.
        /// </summary>
        public void SetFail(string errorMsg)
        {
            IsFail = true;
            Error.AppendLine(errorMsg);
            Debug.LogError(errorMsg);
            Service.Service.Send(PackageState.Message.ToString() + ":" + errorMsg);
        }

        public string GetProgress()
        {
            // Shows remaining over total, not done over total: with 10 files listed and 7 bundled,
            // the result is "3/10".
            return string.Format("{0}/{1}", _resList == null ? 0 : _resList.Count, _allFileCount);
        }

        public List<string> GetAllResList()
        {
            return _resList;
        }

        public virtual void BeforePackage()
        {
            // Scans every listed directory through all subdirectories with the same filter
            // arguments as the single-directory branch, and takes the total only after all are
            // added.
            if (_resourcePathList != null && _resourcePathList.Count > 0)
            {
                _resList = new List<string>();
                foreach (string dir in _resourcePathList)
                {
                    _resList.AddRange(Utils.GetFiles(dir, "*", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/Temp"));
                }
                _allFileCount = _resList.Count;
            }
            else if (!string.IsNullOrEmpty(_resourcePath))
            {
                _resList = Utils.GetFiles(_resourcePath, "*", SearchOption.AllDirectories, ".svn|.DStore|.DS_Store|.meta|.cs", "/Temp");
                _allFileCount = _resList.Count;
            }
            _sourceFilesAfterCheck.Clear();
        }

        public virtual void PackageBundleBefore()
        {
        }

        /// <summary>
        /// Handles one file per call, since PackageManager.Update calls it once per editor update;
        /// a null or empty result means the file was skipped.
        /// </summary>
        public virtual void PackageBundle()
        {
            Building = true;
            string file = GetNeedBundlFile(null, true);
            if (string.IsNullOrEmpty(file))
                return;
            _sourceFilesAfterCheck.Add(file);
        }

        public virtual void PackageBundleAfter()
        {
        }

        public virtual void AfterPackage()
        {
            if (!PackageOption.JustScanMD5)
            {
                AssetDatabase.StartAssetEditing();
                for (int i = 0; i < _sourceFilesAfterCheck.Count; i++)
                {
                    SetAssetBundleNameAndVaraint(_sourceFilesAfterCheck[i]);
                }
                AssetDatabase.StopAssetEditing();
                if (!PackageUtils.BuildAssetBundle(_sourceFilesAfterCheck, OutPath, PackageManager.BuildTarget, 200, _useChunkCompress))
                    SetFail("打包失败：BuildAssetBundle失败");
            }
        }

        /// <summary>
        /// Turns a prefab into a ScriptableObject asset through the Register.CreateScriptableObject
        /// hook, which must return the asset at index 0 and a temporary GameObject at index 1.
        /// "A/B/Foo.prefab" is saved as "A/B/Temp/Foo_ScriptableObject.asset" and that path is
        /// returned. Null comes back if the prefab does not load, the hook is unset or no asset
        /// results.
        /// </summary>
        public string CreateScriptObject(string path, GameObject go = null)
        {
            string ret = null;
            path = PackageManager.CheckChannelPath(path);
            ScriptableObject scriptObj = null;
            GameObject tempGo = null;
            if (go == null)
                go = AssetDatabase.LoadAssetAtPath(path, typeof(GameObject)) as GameObject;
            if (go == null)
            {
                Debug.LogError("加载Prefab失败： " + path);
                return ret;
            }

            if (Register.CreateScriptableObject != null)
            {
                object[] result = Register.CreateScriptableObject(go, false, GetTempPath(path));
                scriptObj = result[0] as ScriptableObject;
                tempGo = result[1] as GameObject;
            }
            if (scriptObj != null)
            {
                string assetPath = path.Replace(".prefab", "") + "_ScriptableObject.asset";
                assetPath = GetTempPath(assetPath);
                AssetDatabase.CreateAsset(scriptObj, assetPath);
                AssetDatabase.ImportAsset(assetPath);
                if (tempGo != null)
                {
                    Object.DestroyImmediate(tempGo);
                }
                ret = assetPath;
                scriptObj = null;
                Resources.UnloadUnusedAssets();
            }
            return ret;
        }

        /// <summary>
        /// With no checkFile, pops the next source. It rejects .DS_Store files, files outside
        /// /Android/ and /IOS/ when NeedPkg is false, and two font prefabs when the first language
        /// is TW.
        /// </summary>
        public string GetNeedBundlFile(string checkFile = null, bool checkBundleExist = true)
        {
            string file = checkFile;
            if (string.IsNullOrEmpty(file))
                file = PopOneSource();
            Debug.Log("PackageBundle: " + file);
            string bundlePath = PackageUtils.GenBundlePath(file, OutPath);
            if (file.EndsWith(".DS_Store"))
                return null;

            if (_pkgScriptObj)
            {
                // A .temp sibling overwrites the file before it is accepted; under MD5 scanning
                // the restore still happens but nothing is accepted.
                string tempFile = file + ".temp";
                if (File.Exists(tempFile))
                {
                    File.Copy(tempFile, file, true);
                }
                if (PackageOption.JustScanMD5)
                    return null;
                return file;
            }

            if (file.IndexOf("/Android/") == -1 && file.IndexOf("/IOS/") == -1 && !NeedPkg(file, bundlePath))
                return null;

            if (PackageManager.LanguageList[0] == "TW")
            {
                if (file.IndexOf("UIButtonFont.prefab") >= 0 || file.IndexOf("UIFightFont.prefab") >= 0)
                {
                    return null;
                }
            }
            return file;
        }

        public string GetBuildingPathBeforeBuild()
        {
            string path = (_resList != null && _resList.Count != 0) ? _resList[0] : "";
            if (!string.IsNullOrEmpty(path))
                path = PackageManager.CheckChannelPath(path);
            return path;
        }

        public string PopOneSource()
        {
            if (_resList == null || _resList.Count == 0)
                return null;

            Building = true;
            string file = null;
            // Skips entries that are already copies under /Temp and exist on disk, stopping at the
            // first usable one or at an empty or null entry; if all are skipped an empty path is
            // returned.
            while (_resList.Count > 0)
            {
                file = _resList[0].Replace("\\", "/");
                _resList.RemoveAt(0);
                //跳过Temp目录下已存在的文件
                if (string.IsNullOrEmpty(file) || file.IndexOf("/Temp") == -1 || !File.Exists(file))
                    break;
                // Cleared so that when every entry is skipped the result is empty, not the last
                // Temp file: ["a/Temp/x.prefab" (exists), "a/y.prefab"] yields "a/y.prefab", while
                // the first entry alone yields "".
                file = "";
            }
            return PackageManager.CheckChannelPath(file);
        }

        public bool NeedPkg(string path, string bundlePath)
        {
            if (PackageOption.JustScanMD5)
                return false;
            return true;
        }

        /// <summary>
        /// Copies a file into the Temp folder beside it, overwriting any earlier copy, and returns
        /// the copy's path; .DS_Store files come back unchanged. The copy is imported only when it
        /// has no .meta yet.
        /// </summary>
        public static string CopyToTempDir(string file, BasePkg bp = null)
        {
            string ret = file;
            if (file.EndsWith(".DS_Store"))
                return ret;

            string tempPath = GetTempPath(file);
            File.Copy(file, tempPath, true);
            if (!File.Exists(tempPath + ".meta"))
                AssetDatabase.ImportAsset(tempPath);
            ret = tempPath;
            return ret;
        }

        public static string GetTempPath(string source)
        {
            // Example: "Assets/UI/a.prefab" gives "Assets/UI/Temp/a.prefab"; the Temp folder is
            // created as a side effect.
            string dir = Path.GetDirectoryName(source);
            string fileName = Path.GetFileName(source);
            string tempDir = dir + "/Temp";
            string tempPath = Path.Combine(tempDir, fileName).Replace("\\", "/");
            if (!Directory.Exists(tempDir))
                Directory.CreateDirectory(tempDir);
            return tempPath;
        }

        /// <summary>
        /// Acts only when the job enables it and the asset has no bundle name yet, and the path
        /// must contain one of the two resource roots. Example:
        /// "Assets/GameAssets/ExportResources/UI/Temp/Foo_ScriptableObject.asset" is moved onto the
        /// Resources root and stripped of "_ScriptableObject", "/Temp" and the extension. That
        /// gives "Assets/GameAssets/Resources/UI/Foo" with variant "unity3d".
        /// </summary>
        public void SetAssetBundleNameAndVaraint(string file)
        {
            if (!_needSetAssetBundleName)
                return;
            AssetImporter importer = AssetImporter.GetAtPath(file);
            if (string.IsNullOrEmpty(importer.assetBundleName))
            {
                string bundleName = file;
                if (file.IndexOf("ExportResource") > 0)
                {
                    bundleName = file.Substring(file.IndexOf(EXPORT_RESOURCE_PATH));
                    bundleName = bundleName.Replace(EXPORT_RESOURCE_PATH, RESOURCE_PATH);
                }
                else
                    bundleName = file.Substring(file.IndexOf(RESOURCE_PATH));
                bundleName = bundleName.Replace("_ScriptableObject", "");
                bundleName = bundleName.Replace("/Temp", "");
                bundleName = bundleName.Substring(0, bundleName.LastIndexOf("."));
                importer.assetBundleName = bundleName;
                importer.assetBundleVariant = "unity3d";
                importer.SaveAndReimport();
            }
        }
    }
}
