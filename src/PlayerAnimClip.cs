/*
 * Optimizes player animation clips and writes the results into the packaged resource tree. The
 * constructors only collect raw .anim paths, either by scanning numbered player folders or by
 * filtering a caller's list, and they give Init an empty list. AfterPackage then copies,
 * compresses or trims each clip depending on the build target and the skip list. It saves each
 * clip under a name prefixed by its player folder and queues the saved paths before the base step
 * runs. The static entry points reset the package manager, use language CH and start a run.
 */
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;
using Telnefen.Package;
using Telnefen.Package.Tool;
using System.IO;
using System;

namespace Telnefen.Package
{
    /// <summary>
    /// 玩家动作
    /// </summary>
    public class PlayerAnimClip : BasePkg
    {
        /// <summary>
        /// 这些文件不要进行额外检查
        /// </summary>
        static List<string> _skipCheckAnims;
        /// <summary>
        /// 这些文件不要进行额外检查
        /// </summary>
        static List<string> SkipCheckAnims
        {
            get
            {
                // The list is built on first access and then kept in the static field. It holds 14
                // raw paths, seven under player_0 and the same seven file names under player_1.
                if (_skipCheckAnims == null)
                {
                    _skipCheckAnims = new List<string>();
                    // Lookups use List.Contains, which is an exact, case-sensitive match, so a
                    // path written with backslashes or different casing is not found.
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie05.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie06.anim");
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie07.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie08.anim");
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie09.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie10.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_0/animation/dujie11.anim");
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie05.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie06.anim");
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie07.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie08.anim");
                    _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie09.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie10.anim"); _skipCheckAnims.Add("Assets/GameAssets/RawResources/player/player_1/animation/dujie11.anim");
                }
                return _skipCheckAnims;
            }
        }

        List<string> _pkgAnimList = null;
        public PlayerAnimClip()
        {
            // Folders are probed as player_0, player_1 and so on, and the scan stops at the first
            // missing one: with player_0 and player_2 present but no player_1, only player_0 is
            // read. Only .anim files directly inside each animation folder are taken.
            int i = 0;
            _pkgAnimList = new List<string>(300);
            while (true)
            {
                string pathName = string.Format("{0}{1}{2}", "Assets/GameAssets/RawResources/player", "/player_", i);
                pathName = string.Format("{0}{1}", pathName, "/animation");
                if (!Directory.Exists(pathName)) break;

                {
                    List<string> airList = Utils.GetFiles(pathName, "*.anim", SearchOption.TopDirectoryOnly);
                    for (int j = 0; j < airList.Count; j++)
                    {
                        _pkgAnimList.Add(airList[j]);
                    }
                }
                i++;
            }
            // The base gets an empty list, so clips reach packaging only through the saved paths
            // that AfterPackage adds.
            Init(new List<string>(), ResourceType.Animation);
        }
        /// <summary>
        /// 单指定文件打包
        /// </summary>
        public PlayerAnimClip(List<string> files)
        {
            // Each input must end with .anim and lie directly in an animation folder of a player_N
            // tree. Anything else is logged as an error and dropped, and the loop continues with
            // the next file.
            _pkgAnimList = new List<string>();
            for(int i=0; i<files.Count; i++)
            {
                var oneAnim = files[i];
                if (oneAnim.EndsWith(".anim"))
                {
                    if (oneAnim.Contains("Assets/GameAssets/RawResources/player/player_"))
                    {
                        string dir = oneAnim.Substring(0, oneAnim.LastIndexOf("/"));
                        if (dir.EndsWith("/animation"))
                        {
                            _pkgAnimList.Add(oneAnim);
                        }
                        else Debug.LogErrorFormat("动作文件路径不合法，不能进行打包 {0}", oneAnim);
                    }
                    else if (oneAnim.Contains("Assets/GameAssets/Resources/Animation/player/player_"))
                    {
                        oneAnim = oneAnim.Replace("Assets/GameAssets/Resources/Animation/player/player_", "Assets/GameAssets/RawResources/player/player_");
                        // The saved clip carries its folder's name in front ("player_0_run"); the source is "run".
                        oneAnim = System.Text.RegularExpressions.Regex.Replace(oneAnim, @"/(player_\d+)/animation/\1_([^/]+)$", "/$1/animation/$2");
                        string dir = oneAnim.Substring(0, oneAnim.LastIndexOf("/"));
                        if (dir.EndsWith("/animation"))
                        {
                            _pkgAnimList.Add(oneAnim);
                        }
                        else Debug.LogErrorFormat("动作文件路径不合法，不能进行打包 {0}", oneAnim);
                    }
                    else Debug.LogErrorFormat("当前文件不是玩家动作，不能进行打包 {0}", oneAnim);
                }
                else Debug.LogErrorFormat("当前文件不是动作文件，不能进行打包 {0}", oneAnim);
            }

            Init(new List<string>(), ResourceType.Animation);
        }

        public override void AfterPackage()
        {
            // The list is cleared first so that it ends up holding only the optimized copies saved
            // below.
            _sourceFilesAfterCheck.Clear();

            if (_pkgAnimList == null) return;
            int max = _pkgAnimList.Count;
            for (int i = 0; i < max; i++)
            {
                var oneAnimPath = _pkgAnimList[i];
                if (!oneAnimPath.Contains("Assets/GameAssets/RawResources/player/player_")) continue;

                var anim = AssetDatabase.LoadAssetAtPath<AnimationClip>(oneAnimPath);
                if (anim == null) continue;

                EditorUtility.DisplayProgressBar("优化动作", string.Format("{0} {1}/{2}", anim.name, i, max), i / (float)max);

                AnimationClip newAnim = null;
                // Windows standalone builds get an unmodified copy. Other targets send skip-list
                // clips through CompressAnimationClip and all other clips through
                // TrimAnimationClip.
                if (PackageManager.BuildTarget == BuildTarget.StandaloneWindows)
                {
                    newAnim = GameObject.Instantiate(anim);
                }
                else
                {
                    if (SkipCheckAnims.Contains(oneAnimPath))
                    {
                        newAnim = AnimEventTool.CompressAnimationClip(anim);
                    }
                    else
                    {
                        newAnim = AnimEventTool.TrimAnimationClip(anim, false);
                    }
                }
                
                // A null or zero-length result is written to the package log, and that clip is
                // neither saved nor queued.
                if (newAnim == null || newAnim.length == 0)
                {
                    PkgLogFile.Write("玩家动作优化失败 {0}", anim.name);
                    continue;
                }
                newAnim.legacy = false;

                // The player folder name becomes a prefix.
                // Assets/GameAssets/RawResources/player/player_0/animation/run.anim gives job_name
                // player_0, and a clip named run becomes player_0_run, saved as
                // Assets/GameAssets/Resources/Animation/player/player_0/animation/player_0_run.anim.
                string job_name = oneAnimPath.Replace("Assets/GameAssets/RawResources/player/", "");
                int find = job_name.IndexOf("/");
                job_name = job_name.Substring(0, find);
                string animName = string.Format("{0}_{1}", job_name, anim.name);

                newAnim.name = animName;
                string animSavePath = string.Format("Assets/GameAssets/Resources/Animation/player/{0}/animation/{1}.anim", job_name, animName);
                string dir = animSavePath.Substring(0, animSavePath.LastIndexOf("/"));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                AnimEventTool.SaveAnim(newAnim, animSavePath);

                _sourceFilesAfterCheck.Add(animSavePath);
            }
            // The refresh comes before base.AfterPackage so the newly written clips are imported
            // by then.
            AssetDatabase.Refresh(ImportAssetOptions.ForceUpdate);
            base.AfterPackage();
        }

        public static void Package()
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "CH" });
            PackageManager.AddResource<PlayerAnimClip>();
            PackageManager.Start();
        }

        /// <summary>
        /// 打包指定文件
        /// </summary>
        public static void Package(List<string> files)
        {
            PackageLocker.CloseLockFile(true);
            PackageManager.Reset();
            PackageManager.SetLanguage(new string[] { "CH" });
            PlayerAnimClip pkg = new PlayerAnimClip(files);
            PackageManager.AddResource(pkg);
            PackageManager.Start();
        }

        /// <summary>
        /// Returns an instance built from a file list without starting a run.
        /// </summary>
        public static PlayerAnimClip CreateIns(List<string> files)
        {
            return new PlayerAnimClip(files);
        }
    }
}
