/*
 * Packs sound files: the constructor takes the whole sound folder, and PackageBundle queues each
 * next file unchanged, skipping empty names.
 */
using Telnefen.Package;
using UnityEngine;

namespace Telnefen.Package
{
    /// <summary>
    /// 声音打包
    /// </summary>
    public class Sound : BasePkg
    {
        public static string SoundDir = PkgConstDefine.GetPathByType(ResourceType.Sound);

        public Sound()
        {
            Init(SoundDir, ResourceType.Sound);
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
