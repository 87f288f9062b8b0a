/*
 * Packs videos: the constructor takes the video source folder, and PackageBundle queues each next
 * file unchanged, skipping empty names.
 */
using Telnefen.Package;

namespace Telnefen.Package
{
    /// <summary>
    /// 视频打包
    /// </summary>
    public class Video : BasePkg
    {
        public static string videoSourceDir = PkgConstDefine.GetPathByType(ResourceType.Video);

        public Video()
        {
            Init(videoSourceDir, ResourceType.Video);
        }

        public override void PackageBundle()
        {
            string file = GetNeedBundlFile();
            if (!string.IsNullOrEmpty(file))
            {
                _sourceFilesAfterCheck.Add(file);
            }
        }
    }
}
