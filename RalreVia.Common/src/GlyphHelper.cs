/*
 * Small string helpers: one turns a Unicode code point into a string, the other adds an English
 * ordinal suffix to an integer.
 */
namespace RalreVia.Common
{
    public static class GlyphHelper
    {
        /// <summary>
        /// Returns the string for a glyph's code point.
        /// </summary>
        public static string StringFromGlyphAsChar(int glyphChar)
        {
            return char.ConvertFromUtf32(glyphChar);
        }

        public static string OrdinalString(int n)
        {
            int nAbs = Math.Abs(n);
            int nMod10 = nAbs % 10;
            int nMod100 = nAbs % 100;

            // 11 through 13 take "th" whatever their last digit, so 112 gives "112th" but 102
            // gives "102nd"; Abs lets -1 read "-1st".
            if (nMod100 >= 11 && nMod100 <= 13)
                return $"{n}th";

            return nMod10 switch
            {
                1 => $"{n}st",
                2 => $"{n}nd",
                3 => $"{n}rd",
                _ => $"{n}th"
            };
        }
    }
}
