using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace Telnefen.Package.Tool
{
    /// <summary>
    /// Packs the game's Lua for one language into GameAssets/Resources/Lua_&lt;lan&gt;.zip, with the
    /// string table translated for that language.
    /// </summary>
    public class LuaToZip
    {
        public static void BetterLua(string lan)
        {
            LanConvertProcessor.ConvertCode(lan);
            string translated = LanguageDefine.STRING_DEFINE_PATH + "." + lan;
            string root = Path.GetFullPath(LanguageDefine.CLIENT_CODE_LUA);
            string zipPath = PackageManager.GetSubResourceResAllPath() + "/GameAssets/Resources/Lua_" + lan + ".zip";
            Directory.CreateDirectory(Path.GetDirectoryName(zipPath));
            using (ZipOutputStream zos = new ZipOutputStream(File.Create(zipPath)))
            {
                foreach (string file in Directory.GetFiles(root, "*.lua", SearchOption.AllDirectories))
                {
                    if (!file.EndsWith(".lua"))
                        continue;
                    string entryName = Path.GetRelativePath(root, file).Replace("\\", "/");
                    bool isStringDefine = entryName == "Config/Data/StringDefines.lua";
                    byte[] bytes = isStringDefine && File.Exists(translated)
                        ? new UTF8Encoding(false).GetBytes(File.ReadAllText(translated)) : File.ReadAllBytes(file);
                    zos.PutNextEntry(new ZipEntry(entryName));
                    zos.Write(bytes, 0, bytes.Length);
                }
            }
            UnityEngine.Debug.Log("Lua packed: " + zipPath);
        }
    }
}
