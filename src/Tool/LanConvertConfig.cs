/*
 * Writes one language's key/value table from LanExcelProcessor into a binary .bytes file, and
 * reads such a file back into a dictionary. The layout is a 4-byte entry count, then for each
 * entry a 4-byte byte length and the UTF-16 bytes of the key, then the same for the value.
 * Integers go through BitConverter, so they use the machine's byte order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telnefen.DIY;
using UnityEditor;
using UnityEngine;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 合并语言配置文件
    /// </summary>
    public class LanConvertConfig
    {
        /// <summary>
        /// {0} takes the language string, so each language gets its own file, and Do and
        /// ReadLanConfig build the same path from it.
        /// </summary>
        static string SAVE_PATH_FORMAT = "Assets/GameAssets/Resources/Config/Lan_{0}.bytes";


        public void Do(string lan)
        {
            var dic = LanExcelProcessor.GetAllLanguage(LanguageDefine.GetLanguageId(lan), false);
            string savePath = string.Format(SAVE_PATH_FORMAT, lan);
            // FileMode.Create replaces any existing file for this language.
            using var stream = new FileStream(savePath, FileMode.Create);
            WriteInt(stream, dic.Count);

            foreach (var kv in dic)
            {
                int keyLength = kv.Key.Length;
                int valueLength = kv.Value.Length;

                var keyBytes = GetBytes(kv.Key);
                var valueBytes = GetBytes(kv.Value);

                // The prefix counts bytes, not characters: a key "ab" writes a length of 4
                // followed by 4 bytes.
                WriteInt(stream, keyBytes.Length);
                WriteBytes(stream, keyBytes);

                WriteInt(stream, valueBytes.Length);
                WriteBytes(stream, valueBytes);
            }

            stream.Flush();
            stream.Close();
        }

        public Dictionary<string, string> ReadLanConfig(string lan)
        {
            string savePath = string.Format(SAVE_PATH_FORMAT, lan);
            using var stream = new FileStream(savePath, FileMode.Open);
            var blength = new byte[4];
            stream.Read(blength, 0, 4);
            // The count only presizes the dictionary; the loop below reads pairs until the end of
            // the stream, whatever the count says.
            int dicLength = BitConverter.ToInt32(blength, 0);

            Dictionary<string, string> lanDic = new Dictionary<string, string>(dicLength);

            while (stream.Position < stream.Length)
            {
                string key = ParseString(stream);
                string value = ParseString(stream);
                // Add throws if the file holds the same key twice.
                lanDic.Add(key, value);
            }
            stream.Close();
            return lanDic;
        }

        private string ParseString(FileStream fs)
        {
            byte[] lengthBytes = new byte[4];
            fs.Read(lengthBytes, 0, 4);
            int length = BitConverter.ToInt32(lengthBytes, 0);
            byte[] bytes = new byte[length];
            fs.Read(bytes, 0, length);
            // Encoding.Unicode is UTF-16 little-endian, matching the encoding the writer uses.
            return Encoding.Unicode.GetString(bytes);
        }

        private byte[] GetBytes(string value)
        {
            return Encoding.Unicode.GetBytes(value);
        }

        private byte[] GetBytes(int value)
        {
            return BitConverter.GetBytes(value);
        }

        private void WriteInt(FileStream fs, int value)
        {
            byte[] valueBytes = BitConverter.GetBytes(value);
            fs.Write(valueBytes, 0, valueBytes.Length);
        }

        private void WriteString(FileStream fs, string value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(value);
            fs.Write(bytes, 0, bytes.Length);
        }

        private void WriteBytes(FileStream fs, byte[] bytes)
        {
            fs.Write(bytes, 0, bytes.Length);
        }
    }
}
