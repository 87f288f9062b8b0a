/*
 * Copies configuration, scene config, default assets, launcher UI, shaders, map info, video,
 * textures, the UIRoot prefab, standard assets and proto files from this project into the
 * SubResource output tree and into a sibling Launcher project, as one packaging step. Work and
 * Test both run StartBuild. StartBuild skips the whole sequence when PackageLocker reports the
 * step as packaged, and marks it done only after every copy has run. PackageManager.LanguageList
 * drives the language config conversion and the per-language launcher UI and ImgShow copies.
 * PackageManager.BuildTarget decides the destinations and file types for WebGL, StandaloneWindows
 * and iOS.
 */
using UnityEngine;
using UnityEditor;
using System.Collections.Generic;
using Telnefen.Package.Tool;
using System.IO;

namespace Telnefen.Package
{
    public class DefaultAndConfigFiles : NoBundleBase
    {

        /// <summary>
        /// Source directories are resolved once, in the static initializer, from PkgConstDefine by
        /// resource type. The Cinematic, Video and Texture paths are instead looked up inside their
        /// methods on each call.
        /// </summary>
        public static string ConfigDir = PkgConstDefine.GetPathByType(ResourceType.Config);
        public static string DefaultDir = PkgConstDefine.GetPathByType(ResourceType.Default);

        public static string MapInfoDir = PkgConstDefine.GetPathByType(ResourceType.MapInfo);
        public static string SceneConfigDir = PkgConstDefine.GetPathByType(ResourceType.SceneConfig);
        public static string ProtoDir = PkgConstDefine.GetPathByType(ResourceType.ProTo);

        /// <summary>
        /// Runs the copy sequence outside the packaging flow for a single language, "CH" by
        /// default. The lock file is closed with true both before and after the build.
        /// </summary>
        public static void Test(string lan = "CH")
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.SetLanguage(new string[] { lan });
            StartBuild();
            PackageLocker.CloseLockFile(true);
        }

        /// <summary>
        /// Packaging-flow entry: base.Work runs first, then the full copy sequence, then End.
        /// </summary>
        public override void Work()
        {
            base.Work();
            StartBuild();
            End();
        }

        public static void StartBuild()
        {
            // Guard for the whole step: when this type is already recorded as packaged, nothing
            // below runs, including the language conversion.
            if (PackageLocker.IsPackaged<DefaultAndConfigFiles>()) return;
            // Language conversion runs before any copy step.
            GenerateLanConfig();
            //Step2	拷贝Config
            CopyConfigFiles();
            //拷贝场景Config
            CopySceneConfigFiles();
            //Step3 拷贝Default		
            CopyDefaultFiles();
            //Step4	拷贝LauncherUI	
            CopyLauncherUI();
            //Step5	拷贝shader文本到Launcher的资源目录
            CopyShaderSrc();
            //Step6 拷贝MapInfo
            CopyMapInfoFiles();
            //Step7 拷贝Video
            CopyVideo();
            //Step8 拷贝默认背景图(在平台资源中自动选择)
            CopyDefaultTexture();
            //Step9 拷贝UIRoot到LauncherUI/Default/System/UIRoot.prefab
            CopyUIRoot();
            //Step10 拷贝standardAssets到Launcher
            CopyStrandAssets();
            //Step11 拷贝proto
            CopyProtoFiles();
            // Reached only if every copy above returns normally. An exception in any step
            // propagates and leaves the step unmarked.
            PackageLocker.WritePkgProgress<DefaultAndConfigFiles>();
        }


        /// <summary>
        /// Converts each language in LanguageList except "CH", then converts "CH" last, even when
        /// it is not in the list. For example, {"EN","CH"} converts EN and then CH once, while
        /// {"EN"} converts EN and then CH.
        /// </summary>
        public static void GenerateLanConfig()
        {
            for (int i = 0; i < PackageManager.LanguageList.Count; i++)
            {
                if (PackageManager.LanguageList[i] == "CH") continue;
                LanConvertProcessor.ConvertLanConfig(PackageManager.LanguageList[i]);
            }
            LanConvertProcessor.ConvertLanConfig("CH");
        }

        /// <summary>
        /// 拷贝配置文件
        /// </summary>
        public static void CopyConfigFiles()
        {
            string dst = PackageManager.GetSubResourceResAllPath();
            // The pipe-separated string is handed to Utils.CopyFile as its name filter. Here it
            // lists version-control, Finder, .meta and .cs entries.
            Utils.CopyFile(ConfigDir, dst, ".svn|.DStore|.DS_Store|.meta|.cs");
        }
        /// <summary>
        /// 拷贝场景配置文件
        /// </summary>
        public static void CopySceneConfigFiles()
        {
            string dst = PackageManager.GetSubResourceResAllPath();
            Utils.CopyFile(SceneConfigDir, dst, ".svn|.DStore|.DS_Store|.meta|.cs");
        }
        /// <summary>
        /// 拷贝默认资源
        /// </summary>
        public static void CopyDefaultFiles()
        {
            //Launcher资源下Default目录
            string path1 = Utils.GetLauncherResourcePath("Default");
            // Default assets are copied twice: into the Launcher's Default resource folder and
            // into the SubResource output.
            Utils.CopyFile(DefaultDir, path1, ".svn|.DStore|.DS_Store |.unity");
            //SubResource资源下的Default目录
            string dst = PackageManager.GetSubResourceResAllPath();
            Utils.CopyFile(DefaultDir, dst, ".svn|.DStore|.DS_Store|.unity");
        }

        /// <summary>
        /// 拷贝mapInfo文件
        /// </summary>
        public static void CopyMapInfoFiles()
        {
            //SubResource资源下的MapInfo目录
            string path2 = PackageManager.GetSubResourceResAllPath();

            // On WebGL, map info goes only into the Launcher's MapInfo resources. Other targets
            // copy into SubResource with .xml added to the filter, then copy the single minimap
            // XML explicitly.
            if (PackageManager.BuildTarget == BuildTarget.WebGL)
            {
                string path1 = Utils.GetLauncherResourcePath("MapInfo");
                Utils.CopyFile(MapInfoDir, path1, ".svn|.DStore|.DS_Store|.meta|.cs");
            }
            else
            {
                Utils.CopyFile(MapInfoDir, path2, ".svn|.DStore|.DS_Store|.meta|.cs|.xml");

                //拷贝微缩世界地图配置信息到*的资源包Resources，每个渠道实际上有自己对应的资源包放在GameAssets目录下
                string strmiddleworldminimap = "Assets/GameAssets/Resources/MapInfo/Minimap/MiniMapInWorldMapInfo.xml";
                string strmiddleworldminimapout = path2 + "/GameAssets/Resources/MapInfo/Minimap/MiniMapInWorldMapInfo.xml";
                // Cuts at the last '/' to get the containing folder, which is created if missing.
                // File.Copy does not create directories, and true lets it overwrite an existing
                // file.
                string strmiddleworldminimappath = strmiddleworldminimapout.Substring(0, strmiddleworldminimapout.LastIndexOf("/"));
                if (!System.IO.Directory.Exists(strmiddleworldminimappath))
                    System.IO.Directory.CreateDirectory(strmiddleworldminimappath);
                System.IO.File.Copy(strmiddleworldminimap, strmiddleworldminimapout, true);
            }
        }

        /// <summary>
        /// 拷贝proto文件
        /// </summary>
        public static void CopyProtoFiles()
        {
            //SubResource资源下的Proto目录
            string dst = PackageManager.GetSubResourceResAllPath();
            Utils.CopyFile(ProtoDir, dst, ".svn|.DStore|.DS_Store|.meta");
        }

        /// <summary>
        /// 拷贝cinematic文件
        /// </summary>
        public static void CopyCinematicFiles()
        {
            // The source path is resolved on each call. WebGL copies into the Launcher's
            // Cinematics resources and logs the destination; other targets copy into SubResource.
            string Cine_CH_Dir = PkgConstDefine.GetPathByType(ResourceType.Cinematic);

            if (PackageManager.BuildTarget == BuildTarget.WebGL)
            {
                string path1 = Utils.GetLauncherResourcePath("Cinematics");
                Utils.CopyFile(Cine_CH_Dir, path1, ".svn|.DStore|.DS_Store|.meta|.cs");
                Debug.Log("WebPlayer: 拷贝Cinematics文件到Resource/Config目录 --> " + path1);
            }
            else
            {
                string path2 = PackageManager.GetSubResourceResAllPath();
                Utils.CopyFile(Cine_CH_Dir, path2, ".svn|.DStore|.DS_Store|.meta|.cs");
            }
        }
        /// <summary>
        /// 拷贝LauncherUI
        /// </summary>
        public static void CopyLauncherUI()
        {
            //Assets/LauncherUI/Form的资源按语言转换
            LanConvertProcessor.ConvertLauncherUI(PackageManager.LanguageList);
            //拷贝Form资源到Launcher项目
            string srcPath = "Assets/Launcher/Resources/LauncherUI/Form";
            string dstPath = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Form";
            // Paths starting with ../Launcher are relative to the process working directory, which
            // in the Unity editor is the project root.
            Utils.CopyDir(srcPath, dstPath);
            //Assets/LauncherUI/Base/下的资源拷贝
            string srcFormat = "Assets/Launcher/Resources/LauncherUI/Base/{0}";
            string dstFormat = "../Launcher/Assets/GameAssets/Resources/LauncherUI/Base/{0}";
            //先清空Launcher已有图集资源
            Utils.DeleteFileOrDir("../Launcher/Assets/GameAssets/Resources/LauncherUI/Base");
            for (int i = 0; i < PackageManager.LanguageList.Count; i++)
            {
                string srcPatha = string.Format(srcFormat, PackageManager.LanguageList[i]);
                string dstPatha = string.Format(dstFormat, PackageManager.LanguageList[i]);
                Utils.CopyDir(srcPatha, dstPatha);
            }
        }

        private static void CopyLuncherScene()
        {
            //必须先清空目标目录，否则会导致编辑器先加载原来文件（如luncher 开场画面）
            Utils.DeleteFileOrDir("../Launcher/Assets/GameAssets/RawResources/Scene/");
            Utils.CopyDir("Assets/Launcher/Scene/", "../Launcher/Assets/GameAssets/RawResources/Scene/");
        }

        /// <summary>
        /// 拷贝shader源码到Launcher
        /// </summary>
        private static void CopyShaderSrc()
        {
            // Copies every file matching "*.*" from the shader folder into the Launcher's shader
            // folder.
            FileCopyer.CopyDir("./Assets/GameAssets/RawResources/shader", "../Launcher/Assets/GameAssets/RawResources/shader", "*.*", null, "Coping...");
        }
        /// <summary>
		/// 拷贝Video
		/// </summary>
        public static void CopyVideo()
        {
            // Uses the default video path when it exists, otherwise the path resolved explicitly
            // for "CH".
            string Svideo_CH_Dir = PkgConstDefine.GetPathByType(ResourceType.Video);
            if (!Directory.Exists(Svideo_CH_Dir))
            {
                Svideo_CH_Dir = PkgConstDefine.GetPathByType(ResourceType.Video, "CH");
            }
            //SubResource下的CH目录
            string dst = PackageManager.GetSubResourceResAllPath();
            string[] vedioFilePath = null;
            // WebGL and StandaloneWindows take .ogv files, and every other target takes .mp4. Only
            // top-level files are searched.
            if (PackageManager.BuildTarget == BuildTarget.WebGL || PackageManager.BuildTarget == BuildTarget.StandaloneWindows)
            {
                vedioFilePath = Directory.GetFiles(Svideo_CH_Dir, "*.ogv", SearchOption.TopDirectoryOnly);
            }
            else
                vedioFilePath = Directory.GetFiles(Svideo_CH_Dir, "*.mp4", SearchOption.TopDirectoryOnly);
            string target_Svideo_CH_Dir = Path.Combine(dst, "GameAssets/Resources/Video");
            // The target Video folder is deleted recursively before copying, so videos from an
            // earlier run or another format do not remain.
            if (Directory.Exists(target_Svideo_CH_Dir))
            {
                Directory.Delete(target_Svideo_CH_Dir, true);
            }
            for (int i = 0; i < vedioFilePath.Length; i++)
            {
                if (!vedioFilePath[i].EndsWith(".meta"))
                {
                    // The path returned by CheckChannelPath replaces the listed path and is the
                    // one copied.
                    vedioFilePath[i] = PackageManager.CheckChannelPath(vedioFilePath[i]);
                    Utils.CopyFileToDir(vedioFilePath[i], target_Svideo_CH_Dir);
                }
            }
        }
        /// <summary>
        /// 拷贝默认登陆界面背景图
        /// </summary>
        public static void CopyDefaultTexture()
        {
            string CH_RresourceDir = PkgConstDefine.GetPathByType(ResourceType.Texture);
            string path = "";
            // iOS reads from the IOS folder and every other target from Android. The language is
            // LanguageList[0], so the list needs at least one entry. For example, iOS with "CH"
            // first gives {TextureDir}/UI/CH/IOS/tex_logininback.jpg.
            if (PackageManager.BuildTarget == BuildTarget.iOS)
            {
                path = string.Format("{0}/UI/{1}/IOS/{2}", CH_RresourceDir, PackageManager.LanguageList[0], "tex_logininback.jpg");
            }
            else
                path = string.Format("{0}/UI/{1}/Android/{2}", CH_RresourceDir, PackageManager.LanguageList[0], "tex_logininback.jpg");
            if (!File.Exists(path))
                path = path.Replace("tex_update", "tex_logininback");
            path = PackageManager.CheckChannelPath(path);

            // The chosen background goes through CopyDefaultTex, followed by the StreamingAssets
            // resources and the ImgShow images.
            CopyDefaultTex(path);
            CopyStreamingAssetsRes();
            CopyImgShow();
        }

        /// <summary>
        /// Rebuilds SubResource/{platform}/Default/Texture/UI from StreamingAssets, then overlays
        /// the given image as tex_launcher.jpg together with its .meta file.
        /// </summary>
        private static void CopyDefaultTex(string source)
        {
            string src_dir = "Assets/StreamingAssets/Default/Texture/UI";
            string tex_dir = string.Format("../SubResource/{0}/Default/Texture/UI", PackageManager.GetSubResPlatformDir());
            string target = tex_dir + "/tex_launcher.jpg";
            if (!Directory.Exists(tex_dir))
                Directory.CreateDirectory(tex_dir);
            // Clears the folder before CopyDir so files from an earlier run do not remain.
            Utils.DeleteFileOrDir(tex_dir);
            Utils.CopyDir(src_dir, tex_dir);
            // The overlay happens only when both the image and its .meta exist. Otherwise the
            // folder holds just the StreamingAssets copy. Copy errors are logged, not rethrown.
            if (File.Exists(source) && File.Exists(source + ".meta"))
            {
                try
                {
                    File.Copy(source, target, true);
                    File.Copy(source + ".meta", target + ".meta", true);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static void CopyStreamingAssetsRes()
        {
            //拷贝默认的StreamingAssets资源
            string ResourcesPath = "Assets/StreamingAssets/GameAssets/Resources";
            // Target is SubResource/{platform}/ResAll/GameAssets/Resources, created first if
            // missing. Nothing is cleared before the copy.
            string LRTextureDefaultPath = string.Format("../SubResource/{0}/ResAll/GameAssets/Resources", PackageManager.GetSubResPlatformDir());
            if (!Directory.Exists(LRTextureDefaultPath))
            {
                Directory.CreateDirectory(LRTextureDefaultPath);
            }
            Utils.CopyDir(ResourcesPath, LRTextureDefaultPath);
        }

        private static void CopyImgShow()
        {
            // The whole ImgShow output is removed first. Then, for each language, images come from
            // the Android subfolder regardless of build target. For example, "EN" copies
            // Assets/StreamingAssets/ImgShow/EN/Android into ../SubResource/{platform}/ImgShow/EN.
            // Languages without that source folder are skipped.
            Utils.DeleteFileOrDir(string.Format("../SubResource/{0}/ImgShow", PackageManager.GetSubResPlatformDir()));
            //拷贝ImgShow图片
            for (int i = 0; i < PackageManager.LanguageList.Count; i++)
            {
                string sourceDir = string.Format("Assets/StreamingAssets/ImgShow/{0}/{1}", PackageManager.LanguageList[i], "Android");
                if (Directory.Exists(sourceDir))
                {
                    List<string> fileTexture = Utils.GetFiles(sourceDir, "*", SearchOption.TopDirectoryOnly);
                    string texSub = string.Format("ImgShow/{0}", PackageManager.LanguageList[i]);
                    string dir = string.Format("../SubResource/{0}/{1}", PackageManager.GetSubResPlatformDir(), texSub);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    for (int J = 0; J < fileTexture.Count; J++)
                    {
                        fileTexture[J] = PackageManager.CheckChannelPath(fileTexture[J]);
                        // The target file name comes from the path returned by CheckChannelPath,
                        // not the listed one.
                        string target = dir + "/" + Path.GetFileName(fileTexture[J]);
                        File.Copy(fileTexture[J], target, true);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites the Launcher's UIRoot prefab. The Launcher's Default/System folder is not
        /// created here, so File.Copy throws DirectoryNotFoundException if it is missing.
        /// </summary>
        private static void CopyUIRoot()
        {
            //UIRoot
            File.Copy("Assets/GameAssets/Resources/Default/System/UIRoot.prefab", "../Launcher/Assets/GameAssets/Resources/Default/System/UIRoot.prefab", true);
        }

        /// <summary>
        /// 拷贝standardAssets到Launcher
        /// </summary>
        private static void CopyStrandAssets()
        {
            // The Launcher's Standard Assets folder is replaced entirely rather than merged.
            Utils.DeleteFileOrDir("../Launcher/Assets/Standard Assets");
            Utils.CopyDir("Assets/Standard Assets", "../Launcher/Assets/Standard Assets");
        }
    }
}
