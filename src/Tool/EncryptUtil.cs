/*
 * Encodes and decodes byte files for packaging and rewrites zip archives such as an apk. The
 * encoded form is a fixed 32-byte header that starts with the marker text Encrypt, followed by the
 * payload with every byte shifted down by 123. Decrypt(byte[]) recognises the marker, strips the
 * header and shifts the bytes back. The Encrypt overload refuses input that already carries the
 * marker, so encoding twice changes nothing. The folder-level Encrypt and Decrypt rewrite .bytes
 * files in place, while the zip methods pass entries through the same byte routines or copy them
 * with the 1024-byte block helpers at the end of the class.
 */
using UnityEngine;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Collections.Generic;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// 加解密类
    /// </summary>
    public class EncryptUtil
    {
        private const string KEY = "";

        /// <summary>
        /// 文件加密
        ///  脚本加密：在加密文件buffer头部写入“Encrypt”文件头(Encrypt：关键字识别标记)，进行一次加密处理
        ///  脚本解密：开始处理前检测文件头是否合法：是否为加密后的脚本，解密后dll是否正确
        /// </summary>
        /// <param name="dllPath"></param>
        public static void Encrypt(string dllPath)
        {
            Debug.Log("Encrypt dll: " + dllPath);
            // The parameter names a folder, not a single dll; every .bytes file under it, in every
            // subfolder, is processed.
            string floderPath = dllPath;

            // A missing folder ends the call quietly, with nothing logged after the line above.
            if (!Directory.Exists(floderPath))
                return;

            string[] files = Directory.GetFiles(floderPath, "*.bytes", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                // Each file is read whole into memory before the Encrypt overload looks at its
                // first 32 bytes.
                FileStream read = new FileStream(files[i], FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[read.Length];
                read.Read(buffer, 0, buffer.Length);
                read.Close();

                byte[] encryptBuffer;
                // false means the file already starts with the marker; it is left untouched and
                // the loop moves on to the next file.
                if (!Encrypt(buffer, out encryptBuffer))
                {
                    Debug.LogError(string.Format("已经加过密了：" + files[i], i));
                    continue;
                }

                // OpenOrCreate does not truncate, but the encoded data is always 32 bytes longer
                // than what was read, so every old byte is overwritten.
                FileStream write = new FileStream(files[i], FileMode.OpenOrCreate, FileAccess.Write);
                write.Write(encryptBuffer, 0, encryptBuffer.Length);
                write.Flush();
                write.Close();

                Debug.LogError(string.Format("加密成功：" + files[i], i));
            }
        }

        /// <summary>
        /// Returns true with encryptBuffer holding the header plus the encoded payload, or false
        /// with encryptBuffer set to the very array that was passed in. On the true path the
        /// caller's buffer is shifted in place by doEncrypt, so it no longer holds the original
        /// bytes. Example: a 100-byte file comes back as 132 bytes.
        /// </summary>
        public static bool Encrypt(byte[] buffer, out byte[] encryptBuffer)
        {
            // Set first so that the out parameter holds the input on the early false return.
            encryptBuffer = buffer;

            //加密头关键字检测
            byte[] head = new byte[32];
            // Input shorter than 32 bytes, an empty file too, leaves the rest of the header zero.
            System.Buffer.BlockCopy(buffer, 0, head, 0, System.Math.Min(buffer.Length, head.Length));
            string keyHead = "Encrypt";

            //脚本文件已经加密
            string currentHead = System.Text.Encoding.Default.GetString(head).Trim();
            // The header is decoded with the platform default encoding and trimmed of whitespace,
            // so leading whitespace before the marker still matches. Any input whose own first
            // bytes spell Encrypt is treated as already encoded.
            if (currentHead.StartsWith(keyHead))
            {
                return false;
            }

            //写入文件加密头
            byte[] byteKeyHead = System.Text.Encoding.Default.GetBytes(keyHead);
            // Only the marker's bytes (seven for this ASCII text) overwrite the header. The rest
            // of the header keeps a copy of the input's bytes at those positions as they were
            // before encoding, and Decrypt skips all 32 bytes without reading them.
            System.Buffer.BlockCopy(byteKeyHead, 0, head, 0, byteKeyHead.Length);

            //加密处理
            doEncrypt(buffer);

            //写入文件头和文件
            encryptBuffer = new byte[buffer.Length + head.Length];
            System.Buffer.BlockCopy(head, 0, encryptBuffer, 0, head.Length);
            // The header sits at offset 0 and the encoded payload follows at offset 32, which is
            // where Decrypt starts copying.
            System.Buffer.BlockCopy(buffer, 0, encryptBuffer, head.Length, buffer.Length);
            return true;
        }

        /// <summary>
        /// 文件解密
        ///  脚本加密：在加密文件buffer头部写入“Encrypt”文件头(Encrypt：关键字识别标记)，进行一次加密处理
        ///  脚本解密：开始处理前检测文件头是否合法：是否为加密后的脚本，解密后dll是否正确
        /// </summary>
        /// <param name="dllPath"></param>
        public static void Decrypt(string dllPath)
        {
            // Unlike the Encrypt folder method there is no existence check, so a missing folder
            // makes Directory.GetFiles throw.
            string floderPath = dllPath;
            string[] files = Directory.GetFiles(floderPath, "*.bytes", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                FileStream read = new FileStream(files[i], FileMode.Open, FileAccess.Read);
                // Empty files are rejected here; any other file shorter than 32 bytes has no
                // header and is left as it is by Decrypt(byte[]).
                if (read.Length == 0)
                {
                    Debug.LogError("文件损坏，大小为0： " + files[i]);
                    read.Close();
                    continue;
                }
                byte[] buffer = new byte[read.Length];
                read.Read(buffer, 0, buffer.Length);
                read.Flush();
                read.Close();

                byte[] decryptBuffer;
                // false covers files under 32 bytes and files whose header lacks the marker; both
                // are logged and left as they are.
                if (!Decrypt(buffer, out decryptBuffer))
                {
                    Debug.LogError(string.Format("没有加过密，不做解密操作：" + files[i], i));
                    continue;
                }

                // FileMode.Create truncates the file, which is needed here because the decoded
                // data is 32 bytes shorter than the file.
                FileStream write = new FileStream(files[i], FileMode.Create, FileAccess.Write);
                write.Write(decryptBuffer, 0, decryptBuffer.Length);
                write.Flush();
                write.Close();

                Debug.LogError(string.Format("解密成功：" + files[i], i));
            }
        }

        /// <summary>
        /// Unlike the Encrypt overload, this leaves the input array untouched: the payload is
        /// copied into a new array of length buffer.Length - 32 and decoded there. Example: a
        /// 132-byte encoded file yields 100 bytes, and exactly 32 bytes carrying the marker yields
        /// an empty array.
        /// </summary>
        public static bool Decrypt(byte[] buffer, out byte[] decryptBuffer)
        {
            decryptBuffer = buffer;

            //加密头关键字检测
            byte[] head = new byte[32];
            // Shorter input cannot hold a header, so it is reported as not encoded.
            if (buffer.Length < head.Length)
            {
                return false;
            }
            System.Buffer.BlockCopy(buffer, 0, head, 0, 32);
            string keyHead = "Encrypt";

            //脚本文件没有加密
            string currentHead = System.Text.Encoding.Default.GetString(head).Trim();
            if (!currentHead.StartsWith(keyHead))
            {
                return false;
            }

            byte[] tmpBuffer = new byte[buffer.Length - head.Length];
            System.Buffer.BlockCopy(buffer, head.Length, tmpBuffer, 0, tmpBuffer.Length);

            //解密处理
            doDecrypt(tmpBuffer);
            decryptBuffer = tmpBuffer;
            return true;
        }

        /// <summary>
        /// 压缩文件夹下所有文件
        /// </summary>
        /// <param name="dir"></param>
        public static void ZipDir(string dir)
        {
            // Every file under dir, at any depth, becomes one entry; empty subfolders get no
            // entry.
            string[] filenames = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            // Full paths are used on both sides so that the prefix removal below matches however
            // dir was written.
            string dirPath = Path.GetFullPath(dir);

            // The archive is created beside the folder as dir + ".zip", e.g. "Build/Data" gives
            // "Build/Data.zip", so it is not among the files listed above.
            FileStream fileStream = File.Create(dir + ".zip");
            ZipOutputStream zos = new ZipOutputStream(fileStream); ;

            for (int i = 0; i < filenames.Length; i++)
            {
                string itemPath = Path.GetFullPath(filenames[i]);
                // The relative name keeps its leading path separator; ZipOutputStream's name
                // transform drops it and turns backslashes into '/'.
                string entryName = itemPath.Replace(dirPath, "");
                ZipEntry entry = new ZipEntry(entryName);
                zos.PutNextEntry(entry);
                // Copies the file's bytes into the current entry; the next PutNextEntry ends that
                // entry.
                Write(itemPath, zos);
            }

            zos.Close();
            fileStream.Close();
        }

        /// <summary>
        /// 压缩apk下指定文件(避免到处解压缩仅需要压缩指定文件)
        /// </summary>
        /// <param name="apk"></param>
        /// <param name="path"></param>
        public static void EncryptFileInZip(string apk, string path)
        {
            // The rewritten archive is built in apk + ".temp" beside the original and then copied
            // over it.
            string tempDir = apk + ".temp";

            FileStream fs = new FileStream(tempDir, FileMode.Create);
            ZipOutputStream zos = new ZipOutputStream(fs);
            FileStream zFile = File.OpenRead(apk);
            ZipInputStream zips = new ZipInputStream(zFile);

            ZipEntry ze = null;
            // Every entry is copied in its stored order. Only the entry whose full name equals
            // path exactly, with the same case and separators, is passed through Encrypt.
            while ((ze = zips.GetNextEntry()) != null)
            {
                string entryName = ze.Name;
                string name = Path.GetFileName(entryName);

                // The new entry takes only the name from the source entry; its other settings come
                // from ZipEntry defaults, and the data is compressed again.
                ZipEntry entry = new ZipEntry(entryName);
                zos.PutNextEntry(entry);
                if (entryName == path)
                {
                    // The entry is read whole into memory and given the header; if it already
                    // starts with the marker, it is copied unchanged.
                    Write(zos, Encrypt(zips));
                }
                else
                {
                    Write(zos, zips);
                }
            }

            zips.Close();        //先关闭输入，不然删除文件会报错
            // Finish writes the archive's central directory before the streams are closed.
            zos.Finish();
            zos.Close();
            fs.Close();

            //用临时文件替换原来apk
            File.Delete(apk);
            File.Copy(tempDir, apk, true);
            File.Delete(tempDir);
        }

        /// <summary>
        /// 压缩apk下指定文件(避免到处解压缩仅需要压缩指定文件)
        /// </summary>
        /// <param name="apk"></param>
        /// <param name="encryptList"></param>
        /// <param name="replaceDict"></param>
        public static void EncryptFileInZip2(string apk, List<string> encryptList, Dictionary<string, string> replaceDict)
        {
            //临时文件
            string tempDir = apk.Substring(0, apk.LastIndexOf(".")) + "_temp";
            // Scratch names come from the apk path without its extension, e.g. "out/game.apk"
            // gives "out/game_temp0", "out/game_temp1" and so on. A path with no dot makes
            // Substring throw before the archive is opened.
            using (ZipFile file = new ZipFile(apk))
            {
                file.BeginUpdate(); //设置更新模式（是否直接操作当前文件）

                //文件加密
                for (int i = 0; i < encryptList.Count; i++)
                {
                    // Names are matched ignoring case; names missing from the archive are skipped.
                    int entryIndex = file.FindEntry(encryptList[i], true);
                    if (entryIndex < 0)
                        continue;

                    Stream data = file.GetInputStream(entryIndex);
                    // The entry is read whole and given the header; an entry that already carries
                    // the marker comes back unchanged but is still added again.
                    byte[] buffer = Encrypt(data);
                    // Each encoded entry gets its own scratch file, since Add reads it only at
                    // CommitUpdate; they are not deleted afterwards.
                    File.WriteAllBytes(tempDir + i, buffer);

                    // Adding under an existing name replaces that entry when the update is
                    // committed.
                    file.Add(tempDir + i, encryptList[i]);
                }

                //其他文件替换
                foreach (KeyValuePair<string, string> item in replaceDict)
                {
                    // Each key is an entry name and each value is a file on disk whose contents
                    // replace that entry. Keys with no matching entry are ignored, so this loop
                    // never adds new entries.
                    int entryIndex = file.FindEntry(item.Key, true);
                    if (entryIndex < 0)
                        continue;

                    // The disk file is read only at CommitUpdate, so it has to exist until then.
                    file.Add(item.Value, item.Key);
                }

                //执行命令，否则上面的成功处理按照设置的模式不能够立即被操作生效
                file.CommitUpdate();
            }
        }

        /// <summary>
        /// 解压缩apk
        /// </summary>
        /// <param name="apk"></param>
        public static void UnzipApk(string apk)
        {
            // Backslashes become '/' so that the folder split here and in WriteFile works on
            // Windows paths.
            apk = apk.Replace("\\", "/");
            // Entries are extracted into a folder named after the apk without its extension, e.g.
            // "out/game.apk" into "out/game".
            string tempDir = apk.Substring(0, apk.LastIndexOf("."));

            FileStream zFile = File.OpenRead(apk);
            ZipInputStream zips = new ZipInputStream(zFile);
            ZipFile zipf = new ZipFile(apk);

            ZipEntry entry = null;
            while ((entry = zips.GetNextEntry()) != null)
            {
                string entryName = entry.Name;
                string name = Path.GetFileName(entryName);
                // Directory entries only create their folder.
                if (entry.IsDirectory)
                    Directory.CreateDirectory(tempDir + "/" + entryName);
                else
                    WriteFile(tempDir + "/" + entryName, zips);
            }

            zFile.Close();
            zips.Close();
            zipf.Close();
        }

        /// <summary>
        /// Copies from zInput to zOut in 1024-byte blocks until Read returns 0; neither stream is
        /// closed. The output comes first here but second in the file overload below.
        /// </summary>
        protected static void Write(Stream zOut, Stream zInput)
        {
            int blockSize = 1024;
            byte[] read = new byte[blockSize];
            int n = 0;
            while ((n = zInput.Read(read, 0, blockSize)) > 0)
            {
                zOut.Write(read, 0, n);
            }
        }

        /// <summary>
        /// Streams the named file into zOut and closes only the file.
        /// </summary>
        protected static void Write(string file, Stream zOut)
        {
            FileStream read = File.OpenRead(file);
            int blockSize = 1024;
            byte[] buffer = new byte[blockSize];
            int n = 0;
            while ((n = read.Read(buffer, 0, blockSize)) > 0)
            {
                zOut.Write(buffer, 0, n);
            }
            read.Close();
        }

        static void Write(Stream zOut, byte[] data)
        {
            zOut.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Copies the rest of read into filePath in 1024-byte blocks; read itself stays open.
        /// </summary>
        static void SaveFile(Stream read, string filePath)
        {
            FileStream write = File.OpenWrite(filePath);
            int blockSize = 1024;
            byte[] buffer = new byte[blockSize];
            int n = 0;
            while ((n = read.Read(buffer, 0, blockSize)) > 0)
            {
                write.Write(buffer, 0, n);
            }
            write.Close();
        }

        /// <summary>
        /// The folder is everything before the last '/', so path needs at least one '/'. Missing
        /// folders are created and an existing file is overwritten. Given "out/game/lib/a.so", the
        /// folder "out/game/lib" is created if absent.
        /// </summary>
        public static void WriteFile(string path, Stream zInput)
        {
            string folder = path.Substring(0, path.LastIndexOf("/"));
            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            FileStream write = File.Create(path);
            byte[] buffer = new byte[1024];
            int size = 0;
            while ((size = zInput.Read(buffer, 0, 1024)) > 0)
            {
                write.Write(buffer, 0, size);
            }
            write.Close();
        }

        /// <summary>
        /// Reads the rest of zIn into memory. Returns the header plus encoded bytes, or the same
        /// bytes if they already start with the marker.
        /// </summary>
        static byte[] Encrypt(Stream zIn)
        {
            MemoryStream stream = new MemoryStream();
            Write(stream, zIn);
            return Encrypt(stream.ToArray());
        }

        /// <summary>
        /// The bool result is dropped, so callers cannot tell an encoded result from an unchanged
        /// input.
        /// </summary>
        static byte[] Encrypt(byte[] data)
        {
            byte[] encryptBuffer;
            EncryptUtil.Encrypt(data, out encryptBuffer);
            return encryptBuffer;
        }

        /// <summary>
        /// Decoding works the same way: data without the marker is returned as read.
        /// </summary>
        static byte[] Decrypt(Stream zIn)
        {
            MemoryStream stream = new MemoryStream();
            Write(stream, zIn);
            return Decrypt(stream.ToArray());
        }

        static byte[] Decrypt(byte[] data)
        {
            byte[] decryptBuffer;
            EncryptUtil.Decrypt(data, out decryptBuffer);
            return decryptBuffer;
        }

        /// <summary>
        /// Byte arithmetic wraps modulo 256: 5 becomes 138 (5 - 123 + 256), and 200 becomes 77.
        /// </summary>
        private static void doEncrypt(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] -= 123;
            }
        }


        /// <summary>
        /// This is the inverse shift: 138 + 123 = 261 wraps to 5, so doDecrypt after doEncrypt
        /// restores every byte.
        /// </summary>
        private static void doDecrypt(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] += 123;
            }
        }
    }
}
