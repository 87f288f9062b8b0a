using System.IO;
using Telnefen.Package.Tool;
using Xunit;

namespace PackageTool.Tests
{
    public class RecorderTests
    {
        [Fact]
        public void SavedRecordMatchesUntilTheFileChanges()
        {
            using (var ws = new Workspace())
            {
                string file = ws.Write("Assets/GameAssets/Resources/Config/a.txt", "one");
                Assert.True(CheckRecorder.IsNeedCheck(file));
                CheckRecorder.SaveRecorder(file);
                Assert.False(CheckRecorder.IsNeedCheck(file));
                File.WriteAllText(file, "two");
                Assert.True(CheckRecorder.IsNeedCheck(file));
            }
        }
    }
}
