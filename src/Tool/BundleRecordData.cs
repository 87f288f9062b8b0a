/*
 * Records the MD5 state of one packaged source asset and of each of its dependencies, so a
 * packaging step can tell whether a file has changed. CreateRecordData hashes the source file and
 * its .meta file, fills the dependency list through SetReference, and leaves every after-packaging
 * hash empty. ReferenceItem.NeedPackage checks one dependency against the current files and stores
 * the new hashes when it reports a change. The two CompareTo methods compare records field by
 * field.
 */
using System;
using System.Collections.Generic;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// bundle文件变更记录信息
    /// </summary>
    public class BundleRecordData
    {
        public class ReferenceItem
        {
            /// <summary>
            /// 资源地址
            /// </summary>
            public string RefPath { get; set; }
            /// <summary>
            /// 原资源打包前MD5
            /// </summary>
            public string RefBMd5 { get; set; }
            /// <summary>
            /// 原资源打包后MD5
            /// </summary>
            public string RefAMd5 { get; set; }
            /// <summary>
            /// .meta文件打包前MD5
            /// </summary>
            public string MetaBMd5 { get; set; }
            /// <summary>
            /// Backing field for UpdateTime, whose getter turns null into an empty string so
            /// callers never see null.
            /// </summary>
            string _updateTime;

            /// <summary>
            /// .meta文件打包后MD5
            /// </summary>
            public string MetaAMd5 { get; set; }
            /// <summary>
            /// 最后一次更新时间
            /// </summary>
            public string UpdateTime { get { if (_updateTime == null)_updateTime = ""; return _updateTime; } set { _updateTime = value; } }
            /// <summary>
            /// 检测资源是否有更新
            /// 必须保证源文件没有修改,这样打包工具才会略过该源文件,使用上一次的打包文件
            /// 也就意味着,当修改了资源后,如果上一次打包后的文件和本次打包前的文件一致,则认为本次源资源没有修改.比如修改资源 A -> B -> A
            /// </summary>
            /// <returns></returns>
            public bool NeedPackage(string targetPath)
            {
                // A path other than the recorded one is never reported as needing a package.
                if (RefPath != targetPath)
                {
                    return false;
                }

                string metaPath = targetPath + ".meta";
                string bMd5 = Utils.MD5(targetPath);
                string metaBMd5 = Utils.MD5(metaPath);
                // The file counts as unchanged only when its hash matches either the before or the
                // after hash and its .meta hash does likewise; only then is false returned.
                if ((bMd5 == RefBMd5 || bMd5 == RefAMd5) && (MetaBMd5 == metaBMd5 || MetaAMd5 == metaBMd5))
                {
                    return false;
                }
                // On a change, the current hashes are stored as the after values before true is
                // returned, so a second call with the same files returns false.
                RefAMd5 = bMd5;
                MetaAMd5 = metaBMd5;
                return true;
            }

            public static bool CompareTo(BundleRecordData.ReferenceItem a, BundleRecordData.ReferenceItem b, bool ignoreMeta = false)
            {
                bool equal = true;
                // && binds tighter than ||, so with ignoreMeta set both meta comparisons are
                // skipped.
                equal &= (a.RefPath == b.RefPath) && (a.RefAMd5 == b.RefAMd5) && (a.RefBMd5 == b.RefBMd5) && (ignoreMeta || (a.MetaAMd5 == b.MetaAMd5) && (a.MetaBMd5 == b.MetaBMd5));
                return equal;
            }
        }
        public List<BundleRecordData.ReferenceItem> Dependences = new List<BundleRecordData.ReferenceItem>();

        /// <summary>
        /// 源文件路径 
        /// </summary>
		public string SourcePath { get; set; }
        /// <summary>
        /// 原文件打包前MD5
        /// </summary>
		public string SourceBMd5 { get; set; }
        /// <summary>
        /// 原文件打包后MD5
        /// </summary>
		public string SourceAMd5 { get; set; }
        /// <summary>
        /// .meta文件打包前MD5
        /// </summary>
		public string MetaBMd5 { get; set; }
        /// <summary>
        /// Same null-to-empty backing field as in ReferenceItem.
        /// </summary>
        string _updateTime;
        /// <summary>
        /// .meta文件打包后MD5
        /// </summary>
		public string MetaAMd5 { get; set; }
        /// <summary>
        /// 最后一次更新时间
        /// </summary>
        public string UpdateTime { get { if (_updateTime == null)_updateTime = ""; return _updateTime; } set { _updateTime = value; } }
        /// <summary>
        /// 构建一个Bundle文件的MD5信息记录
        /// </summary>
        /// <param name="sourcePath">源资源文件路径 Assets/.../....</param>
        public static BundleRecordData CreateRecordData(string sourcePath)
        {
            string metaPath = sourcePath + ".meta";
            // These are dependency paths from the asset database; SetReference hashes each one
            // together with its .meta file.
            string[] dependences = UnityEditor.AssetDatabase.GetDependencies(new string[] { sourcePath });

            BundleRecordData data = new BundleRecordData();
            data.UpdateTime = RecorderUtils.GetNowTime();
            data.SourcePath = sourcePath;
            data.SourceBMd5 = Utils.MD5(sourcePath);
            data.SourceAMd5 = "";
            data.MetaBMd5 = RecorderUtils.ConvertMetaFileToSpecialMd5(metaPath);
            data.MetaAMd5 = "";
            data.SetReference(dependences);
            return data;
        }

        public static bool CompareTo(BundleRecordData a, BundleRecordData b, bool ignoreMeta = false)
        {
            // Dependencies are compared pairwise in list order, so the same set in another order
            // counts as different. ignoreMeta applies only to the record's own meta hashes,
            // because each item is always compared with its meta hashes.
            if (a.Dependences.Count != b.Dependences.Count)
                return false;
            bool equal = true;
            equal &= ((a.SourcePath == b.SourcePath) && (a.SourceBMd5 == b.SourceBMd5) && (a.SourceAMd5 == b.SourceAMd5));
            if (!ignoreMeta) equal &= ((a.MetaBMd5 == b.MetaBMd5) && (a.MetaAMd5 == b.MetaAMd5));
            for (int i = 0; equal && i < a.Dependences.Count; i++)
            {
                if (!BundleRecordData.ReferenceItem.CompareTo(a.Dependences[i], b.Dependences[i], false))
                {
                    equal = false;
                    break;
                }
            }
            return equal;
        }

        public void SetReference(string[] dependences)
        {
            // A null or empty array leaves any existing Dependences in place; otherwise the list
            // is replaced.
            if (dependences == null || dependences.Length == 0) return;
            Dependences.Clear();
            foreach (var file in dependences)
            {
                var dep = new BundleRecordData.ReferenceItem();
                dep.RefPath = file;
                dep.RefBMd5 = Utils.MD5(file);
                dep.RefAMd5 = "";
                dep.MetaBMd5 = RecorderUtils.ConvertMetaFileToSpecialMd5(file + ".meta");
                dep.MetaAMd5 = "";
                Dependences.Add(dep);
            }
        }
    }
}
