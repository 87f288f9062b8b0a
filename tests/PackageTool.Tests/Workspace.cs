using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Telnefen.DIY;
using Telnefen.Package;
using UnityEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PackageTool.Tests
{
    /// <summary>
    /// A temporary run workspace: Root/Main is the Unity project and the current directory while the test runs.
    /// </summary>
    public sealed class Workspace : IDisposable
    {
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();

        public string Root { get; }
        public string Project { get; }

        public Workspace()
        {
            Root = Path.Combine(Path.GetTempPath(), "pkgtool-" + Guid.NewGuid().ToString("N"));
            Project = Path.Combine(Root, "Client", "Main");
            Directory.CreateDirectory(Path.Combine(Project, "Assets"));
            Directory.SetCurrentDirectory(Project);
        }

        /// <summary>Writes a file at a path relative to the project folder and returns that path.</summary>
        public string Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(relativePath)));
            File.WriteAllText(relativePath, text);
            return relativePath;
        }

        /// <summary>Invokes the tool's [MenuItem] method with that path, as the editor does.</summary>
        public static void Menu(string path)
        {
            typeof(PackageManager).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Single(m => m.GetCustomAttributes<MenuItem>().Any(a => a.menuItem == path)).Invoke(null, null);
        }

        /// <summary>Ticks the editor update loop until nothing is subscribed to it.</summary>
        public static void Run()
        {
            for (int i = 0; i < 500 && EditorApplication.update != null; i++)
                EditorApplication.update();
            Assert.Null(EditorApplication.update);
        }

        /// <summary>What the action printed (the stand-in's log).</summary>
        public static string Captured(Action action)
        {
            var old = Console.Out;
            var text = new StringWriter();
            Console.SetOut(text);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(old);
            }
            return text.ToString();
        }

        /// <summary>The bundle the asset leaves (PackageUtils.GetSavePath) and the assets it holds, or null when there is none.</summary>
        public static string[] Bundle(string asset)
        {
            string path = PackageUtils.GetSavePath(PackageUtils.FormatAssetPath(asset), BasePkg.OutPath);
            if (!File.Exists(path))
                return null;
            using (var zip = ZipFile.OpenRead(path))
                return zip.Entries.Select(e => e.FullName).ToArray();
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDirectory);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
