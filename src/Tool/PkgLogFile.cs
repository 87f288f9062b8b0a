using System;
using System.IO;
using Telnefen.Package.UI;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// The build log: each line goes to PackageWindow.LogPath and to the text the service window shows.
    /// </summary>
    public class PkgLogFile
    {
        private static readonly object _lock = new object();

        public static void Start()
        {
            string dir = Path.GetDirectoryName(PackageWindow.LogPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            Write("Log start: " + PackageWindow.LogPath);
        }

        public static void Write(string msg)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg;
            lock (_lock)
            {
                PackageWindow.SvnMsg.AppendLine(line);
                string dir = Path.GetDirectoryName(PackageWindow.LogPath);
                if (string.IsNullOrEmpty(dir) || Directory.Exists(dir))
                    File.AppendAllText(PackageWindow.LogPath, line + "\n");
            }
        }

        public static void Write(string format, params object[] args)
        {
            Write(string.Format(format, args));
        }
    }
}
