// Stand-in for the outside framework's language table (UnityEngine.Gonbest.MagicCube.FLanguage):
// only the call the packaging tool makes.
namespace UnityEngine.Gonbest.MagicCube
{
    public class FLanguage
    {
        private static readonly string[] _codes = { "CH", "TW", "EN", "KR", "VIE", "TH", "JP" };

        /// <summary>
        /// The column of that language in the translation sheets; an unknown code gives 0.
        /// </summary>
        public static int CastToIndex(string lan)
        {
            int index = System.Array.IndexOf(_codes, lan);
            return index < 0 ? 0 : index;
        }
    }
}
