/*
 * Records an asset's state as XML and later compares a fresh record with it to decide whether the
 * asset needs checking again. CheckRecorder maps each asset path to a recorder file under a fixed
 * root and builds a BundleRecordData for the asset. RecorderUtils writes that record as a
 * Root/FileData tree, with md5 and references children, and reads the tree back into
 * BundleRecordData objects. SaveRecorder must have run for an asset before IsNeedCheck can report
 * it unchanged. Without a recorder file the answer is always true.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Security;
using Package.MonoXml;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 资源变动记录(打包流程不会这么用，专门留给外部动态调用检查用的，如ScriptableObject相关)
    /// </summary>
    public class RecorderUtils
    {
        /// <summary>
        /// 将录制的数据保存成Xml
        /// </summary>
        /// <param name="data"></param>
        /// <param name="savePath"></param>
        public static void SaveDataToXml(BundleRecordData data, string savePath)
        {
            // Backslashes become forward slashes so the directory can be cut at the last '/'.
            // savePath must contain at least one separator: otherwise LastIndexOf returns -1 and
            // Substring throws.
            savePath = savePath.Replace("\\", "/");
            string dir = savePath.Substring(0, savePath.LastIndexOf("/"));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            // The single FileData element is wrapped in a Root element, which matches
            // XmlToFileData: it reads each child of the root as one record.
            SecurityElement root = new SecurityElement("Root");
            SecurityElement element = RecorderUtils.ConvertToXml(data);
            root.AddChild(element);
            MonoXmlUtils.SaveXml(savePath, root);
        }

        public static string GetNowTime()
        {
            // Local time as year-month-day, an underscore, then 24-hour hours:minutes:seconds.
            return DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss");
        }

        public static string FixToSourcePath(string tempFile)
        {
            // Only paths containing "_ScriptableObject" change. Every "Temp/" and every
            // "_ScriptableObject" is removed, so "Temp/Assets/Data/Foo_ScriptableObject.asset"
            // becomes "Assets/Data/Foo.asset". Any other path is returned as it is.
            if (tempFile.IndexOf("_ScriptableObject") >= 0)
            {
                tempFile = tempFile.Replace("Temp/","");
                tempFile = tempFile.Replace("_ScriptableObject", "");
            }
            return tempFile;
        }

        /// <summary>
        /// 将meta文件转换为一个特殊MDS值，去掉timeCreated等不参与过程的值
        /// </summary>
        /// <param name="metaFile"></param>
        /// <returns></returns>
        public static string ConvertMetaFileToSpecialMd5(string metaFile)
        {
            // A missing meta file yields an empty string instead of a hash, so two missing files
            // compare as equal.
            if (!File.Exists(metaFile))
                return "";
            StringBuilder builder = new StringBuilder();
            string[] lines = File.ReadAllLines(metaFile);
            // Lines are joined with no separator, and any line mentioning timeCreated is dropped.
            // A meta file that differs only in its creation stamp therefore hashes the same.
            for(int i=0;i<lines.Length;i++)
            {
                if (lines[i].IndexOf("timeCreated") >=0)
                    continue;
                builder.Append(lines[i]);
            }
            return MD5.MD5String(builder.ToString());
        }

        /// <summary>
        /// 通過XML讀取文件比較信息
        /// </summary>
        public static List<BundleRecordData> XmlToFileData(string xmlPath)
        {
            List<BundleRecordData> fileData = new List<BundleRecordData>();
            //通過xml加載文件對象
            SecurityParser parser = MonoXmlUtils.LoadXmlEx(xmlPath);
            SecurityElement root = parser.ToXml();

            // 取得根節點下的所有文件
            ArrayList list = root.Children;
            // Each child of Root becomes one BundleRecordData; a file written by SaveDataToXml
            // holds exactly one.
            foreach (SecurityElement element in list)
            {
                BundleRecordData file = new BundleRecordData();
                file.SourcePath = element.Attribute("name");
                file.UpdateTime = element.Attribute("time");

                //解析文件本身md5
                SecurityElement md5Element = element.SearchForChildByTag("md5");
                file.SourceBMd5 = md5Element.Attribute("before");
                file.SourceAMd5 = md5Element.Attribute("after");
                file.MetaBMd5 = md5Element.Attribute("metaBefore");
                file.MetaAMd5 = md5Element.Attribute("metaAfter");

                //解析依赖项
                SecurityElement referencesElement = element.SearchForChildByTag("references");
                ArrayList references = referencesElement.Children;
                // A references element with no children is logged, and the whole record is left
                // out of the result. This is why ConvertToXml always writes at least one item.
                if (references == null)
                {
                    Debug.LogError("references is null: " + xmlPath);
                    continue;
                }
                foreach (SecurityElement item in references)
                {
                    BundleRecordData.ReferenceItem refItem = new BundleRecordData.ReferenceItem();
                    refItem.RefPath = item.Attribute("name");
                    refItem.UpdateTime = item.Attribute("time");
                    SecurityElement refMD5Element = item.SearchForChildByTag("md5");
                    refItem.RefBMd5 = refMD5Element.Attribute("before");
                    refItem.RefAMd5 = refMD5Element.Attribute("after");
                    refItem.MetaBMd5 = refMD5Element.Attribute("metaBefore");
                    refItem.MetaAMd5 = refMD5Element.Attribute("metaAfter");
                    file.Dependences.Add(refItem);
                }

                fileData.Add(file);
            }

            return fileData;
        }

        /// <summary>
        /// 轉換函數
        /// </summary>
        private static SecurityElement ConvertToXml(BundleRecordData fileData)
        {
            // Any exception while building is logged instead of propagated, and the element is
            // returned as far as it was built. It is null if its own constructor failed.
            SecurityElement element = null;
            try
            {
                element = new SecurityElement("FileData");
                element.AddAttribute("name", fileData.SourcePath);
                element.AddAttribute("time", fileData.UpdateTime);

                // 添加文件MD5
                SecurityElement md5element = new SecurityElement("md5");
                md5element.AddAttribute("before", fileData.SourceBMd5);
                md5element.AddAttribute("after", fileData.SourceAMd5);
                md5element.AddAttribute("metaBefore",fileData.MetaBMd5);
                md5element.AddAttribute("metaAfter",fileData.MetaAMd5);
                element.AddChild(md5element);

                // 添加涉及到的KEY
                SecurityElement refElements = new SecurityElement("references");
                foreach (BundleRecordData.ReferenceItem item in fileData.Dependences)
                {
                    SecurityElement refelement = new SecurityElement("item");
                    refelement.AddAttribute("name", item.RefPath);
                    refelement.AddAttribute("time", item.UpdateTime);
                    SecurityElement refmd5element = new SecurityElement("md5");
                    refmd5element.AddAttribute("before", item.RefBMd5);
                    refmd5element.AddAttribute("after", item.RefAMd5);
                    refmd5element.AddAttribute("metaBefore",item.MetaBMd5);
                    refmd5element.AddAttribute("metaAfter",item.MetaAMd5);
                    refelement.AddChild(refmd5element);

                    refElements.AddChild(refelement);
                }
                // With no dependencies, a placeholder item with empty attributes is written so
                // references is never childless. Reading it back yields one ReferenceItem whose
                // fields are empty strings.
                if (fileData.Dependences.Count == 0)
                {
                    SecurityElement refelement = new SecurityElement("item");
                    refelement.AddAttribute("name", "");
                    refelement.AddAttribute("time", "");
                    SecurityElement refmd5element = new SecurityElement("md5");
                    refmd5element.AddAttribute("before", "");
                    refmd5element.AddAttribute("after", "");
                    refmd5element.AddAttribute("metaBefore","");
                    refmd5element.AddAttribute("metaAfter","");
                    refelement.AddChild(refmd5element);

                    refElements.AddChild(refelement);
                }
                element.AddChild(refElements);
            }
            catch(Exception ex)
            {
                Debug.LogError(ex);
            }
            return element;
        }
    }

    /// <summary>
    /// 检查资源变动记录器
    /// </summary>
    public class CheckRecorder
    {
        /// <summary>
        /// Recorder files are kept in a tree relative to the process's current directory.
        /// </summary>
        protected static string SAVE_ROOT = "../SubResource/Temp/CheckRecorder";
        protected static string RECORDER_EXT = ".CheckRecorder.meta";

        public static bool IsNeedCheck(string file)
        {
            // With no recorder file the asset always needs checking. Otherwise a fresh record is
            // built and compared with the stored one, and a match means no check is needed.
            string path = GetCheckRecorderFilePath(file);
            if (!File.Exists(path))
                return true;
            BundleRecordData recordData = BundleRecordData.CreateRecordData(file);
            BundleRecordData compareData = ParseRecorderFile(path);
            return !BundleRecordData.CompareTo(recordData, compareData, true);
        }

        public static string GetCheckRecorderFilePath(string file)
        {
            // Mirrors the asset path under SAVE_ROOT with RECORDER_EXT appended. For example,
            // "Assets/A.asset" maps to
            // "../SubResource/Temp/CheckRecorder/Assets/A.asset.CheckRecorder.meta".
            return Path.Combine(SAVE_ROOT, file + RECORDER_EXT);
        }

        public static BundleRecordData ParseRecorderFile(string recorderFile)
        {
            List<BundleRecordData> list = RecorderUtils.XmlToFileData(recorderFile);
            // Only the first record in the file is used; a file with no readable record yields
            // null.
            if (list != null && list.Count > 0)
                return list[0];
            return null;
        }

        public static void SaveRecorder(string file)
        {
            // Overwrites any earlier record for the same asset, so a later IsNeedCheck compares
            // against the state taken here.
            BundleRecordData recordData = BundleRecordData.CreateRecordData(file);
            string recordPath = GetCheckRecorderFilePath(file);
            RecorderUtils.SaveDataToXml(recordData, recordPath);
        }

    }
}
