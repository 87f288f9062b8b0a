/*
 * Produces MD5 digests as 32-character lowercase hex strings, from a file's bytes or from a
 * string's UTF-8 bytes, and returns "" instead of throwing. FileRecorder relies on that "" for
 * missing files when it compares hashes.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;

namespace Telnefen.Package.Tool
{

    public class MD5
    {

        public static string MD5File(string filePath)
        {
            // A missing file and a file that fails to read both yield "", so callers cannot tell
            // them apart.
            if (!File.Exists(filePath))
                return "";

            try
            {
                // The using declaration closes the stream also when ComputeHash throws.
                using FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(fs);
                fs.Close();

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits, 0x0A as "0a", giving 32
                    // characters for the 16-byte digest.
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (System.Exception)
            {
            }
            return "";
        }

        public static string MD5String(string text)
        {
            // Null or empty text returns "" without hashing.
            if (string.IsNullOrEmpty(text))
                return "";

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                System.Security.Cryptography.MD5 md5 = new MD5CryptoServiceProvider();
                byte[] retVal = md5.ComputeHash(bytes);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    sb.Append(retVal[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (System.Exception)
            {
            }
            return "";
        }

    }

}
