using System;
using System.IO;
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
