/*
 * Scans source files for Chinese text inside quoted literals and feeds each string it finds into
 * the translation tables through LanExcelProcessor. CheckDir walks a folder and calls CheckFile on
 * each file. CheckFile reads the file line by line, asks ParseLine for the literals on each line,
 * logs matching lines to a report file and passes the texts on. ParseLine also builds a chain of
 * nodes with positions and keys, which replaceOldLine can use to rewrite a line so that each
 * literal becomes a lookup by key, while writing text=key lines to a writer.
 */
using System.Collections.Generic;
using System.IO;
using UnityEditor;
using UnityEngine;
using System;
using System.Text;

namespace Telnefen.Package.Tool
{
    public class LanCollectCode
    {
        /// <summary>
        /// One quoted literal on a line. Begin is the index of its opening quote and End the index
        /// just past its closing quote; PreNode and NextNode link it to its neighbours on the same
        /// line.
        /// </summary>
        private class CHSNode
        {
            public CHSNode PreNode = null;
            public CHSNode NextNode = null;
            public int Begin = -1;
            public int End = -1;
            public string Text = "";
            public string Key = "";
            public CHSNode(int begin, int end)
            {
                this.Begin = begin;
                this.End = end;
            }
        }

        public bool CheckDir(string dir, string ext, bool isLauncher)
        {
            Debug.Log("开始提取目录中代码的中文信息... ..." + dir);
            // ext is passed straight to Utils.GetFiles as its filter.
            var files = Utils.GetFiles(dir, ext, SearchOption.AllDirectories);

            EditorUtility.ClearProgressBar();
            var total = files.Count;
            var isHandle = false;
            for (int i = 0; i < total; i++)
            {
                EditorUtility.DisplayProgressBar("检查代码中文", files[i], (float)i / total);
                // |= does not short-circuit, so every file is checked; the result is true if any
                // file had a hit.
                isHandle |= CheckFile(files[i], isLauncher);
            }
            EditorUtility.ClearProgressBar();
            Debug.Log("代码中文信息检查完毕... ..." + dir);
            return isHandle;
        }

        public bool CheckFile(string csfile, bool isLauncher)
        {
            bool result = false;
            // Relative to the working directory; this is the same folder as
            // LanguageDefine.C_CODE_CHECKED_DIR.
            string checkCodeDir = "../CheckCodeCH";
            if (!Directory.Exists(checkCodeDir))
                Directory.CreateDirectory(checkCodeDir);
            StreamWriter writer = null;
            try
            {
                var lines = File.ReadAllLines(csfile);
                var lineIndex = 0;
                var className = Path.GetFileNameWithoutExtension(csfile);
                for (var i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // lineIndex is one-based for the report, while ParseLine gets the zero-based i
                    // for its keys.
                    lineIndex++;

                    var chsNodes = ParseLine(line, className, i);
                    if (chsNodes.Count > 0)
                    {
                        // The report file is created only on the first hit, so a file with no
                        // Chinese literals writes none; StreamWriter replaces an existing report
                        // of that name.
                        if (writer == null)
                            writer = new StreamWriter(checkCodeDir + "/" + Path.GetFileName(csfile));
                        writer.WriteLine(lineIndex + " : " + line);
                        result = true;

                        // Texts are sent per line, so a line with several literals is added in one
                        // batch.
                        AddToExcel(chsNodes,isLauncher);
                    }
                }
            }
            catch (Exception e)
            {
                // A read or parse failure is logged and ends that file; result keeps whatever was
                // found before the failure.
                Debug.LogException(e);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
            return result;
        }

        private bool AddToExcel(List<CHSNode> chList, bool isLauncher)
        {
            bool result = false;
            var valueList = chList.ConvertAll <string> (x => x.Text);
            result = LanExcelProcessor.AddCHValueList(valueList, isLauncher);
            return result;
        }

        /// <summary>
        /// Returns the literals of one line, in order. Example: for the line a = "中文"; the opening
        /// quote at index 4 sets beginIndex, the first Chinese character at 5 switches to isFind,
        /// and the quote at 7 closes a node with Begin 4, End 8, Text 中文 and Key
        /// C_&lt;fileName&gt;_text_&lt;lineIndex&gt;_0. Quotes around literals without Chinese only
        /// move beginIndex, so such literals yield no node.
        /// </summary>
        private List<CHSNode> ParseLine(string line, string fileName, int lineIndex)
        {
            int beginIndex = -1;

            int endIndex = -1;

            var retNode = new List<CHSNode>();
            bool isFind = false;
            char[] chars = line.ToCharArray();
            for (var j = 0; j < chars.Length; j++)
            {
                var c = chars[j];
                if (c == '"'
                    && !isFind)
                {
                    beginIndex = j;
                }

                if (isFind)
                {
                    if (c == '"')
                    {
                        endIndex = j + 1;
                        // The last number is the count of nodes already found on the line, so keys
                        // on one line run _0, _1, _2.
                        var key = string.Format("C_{0}_text_{1}_{2}", fileName, lineIndex, retNode.Count);
                        var node = new CHSNode(beginIndex, endIndex);
                        node.Key = key;
                        node.Text = line.Substring(node.Begin, node.End - node.Begin);
                        // Trim removes the surrounding quotes, along with any other quote
                        // characters at the ends.
                        node.Text = node.Text.Trim(new char[] { '"' });
                        // Linking to the previous node lets replaceOldLine copy the text between
                        // two literals.
                        if (retNode.Count > 0)
                        {
                            var preNode = retNode[retNode.Count - 1];
                            node.PreNode = preNode;
                            preNode.NextNode = node;
                        }
                        retNode.Add(node);
                        isFind = false;
                        beginIndex = -1;
                        endIndex = -1;
                    }
                }
                else if (c >= 0x4E00 && c <= 0x9FBB) //判断是否是中文字符
                {
                    var newl = line;
                    // An empty trim set trims whitespace, so the "#" test sees the first non-blank
                    // character.
                    newl = newl.TrimStart(new char[0]);
                    
                    //排除注释
                    if (newl.Contains(@"/*")
                        || newl.Contains(@"*/")
                        || newl.Contains(@"//")
                        || newl.StartsWith("#")

                        //排除调试输出
                        || newl.Contains("Debug")
                        || newl.Contains("Logger.")
                        || newl.Contains("ActionEvent")
                        || newl.Contains("UpdateLog.")
                        || newl.Contains("@\"")
                        || newl.Contains("UnityEditor.MenuItem")
                        )
                    {
                        // break ends the scan of the whole line, but nodes closed earlier on it
                        // are still returned. The tests look at the entire line, so a comment or
                        // logging call anywhere on it counts, even after the literal.
                        break;
                    }
                    isFind = true;
                }
            }
            return retNode;
        }

        /// <summary>
        /// 返回是否修改了当前行代码
        /// </summary>
        /// <param name="chsNodes"></param>
        /// <param name="cfgwriter"></param>
        /// <param name="oldLine"></param>
        private bool replaceOldLine(List<CHSNode> chsNodes, StreamWriter cfgwriter, ref string oldLine)
        {
            // Example: for x = "中文"; with one node (Begin 4, End 8, key K), oldLine becomes x =
            // Telnefen.Cfg.UpdateData.UpdateCfgData.Get("K"); and the writer gets the line "中文"=K,
            // with the literal written including its quotes.
            if (chsNodes == null || chsNodes.Count == 0)
            {
                return false;
            }

            string leftStr = oldLine;
            if (chsNodes.Count > 0)
            {
                var str = new StringBuilder();
                var index = 0;
                foreach (var node in chsNodes)
                {
                    index++;
                    string leftResStr = "";
                    if (node.PreNode != null)
                    {
                        // Takes the text between the previous literal's closing quote and this
                        // literal's opening quote.
                        leftResStr = leftStr.Substring(node.PreNode.End, node.Begin - node.PreNode.End);
                    }
                    else
                    {
                        leftResStr = leftStr.Substring(0, node.Begin);
                    }

                    string ch = leftStr.Substring(node.Begin, node.End - node.Begin);
                    //升级文件没有往服务器提交，可能存在#n这种类型的字符. 上面的替换##与#n,下面的替换#n为\\n
                    ch = ch.Replace(@"\n", "#n");
                    string rightRes = string.Format("Telnefen.Cfg.UpdateData.UpdateCfgData.Get(\"{0}\")", node.Key);
                    string cfgStr = ch + "=" + node.Key;
                    cfgwriter.WriteLine(cfgStr);
                    string rightStr = "";
                    if (node.NextNode == null)
                    {
                        // Only the last node appends the rest of the line after its closing quote.
                        rightStr = leftStr.Substring(node.End, leftStr.Length - node.End);
                    }
                    str.Append(leftResStr);
                    str.Append(rightRes);
                    str.Append(rightStr);
                }

                oldLine = str.ToString();
                return true;
            }
            return false;
        }
    }
}
