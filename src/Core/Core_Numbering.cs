using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GARVORIA.Core
{
    /// <summary>Grid mode; the values are stored as the "Mode" setting, so their order must not change.</summary>
    public enum ArrayMode { Rect = 0, Line = 1, Skew = 2 }

    /// <summary>Whether numbering runs along rows first or down columns first.</summary>
    public enum NumberOrder { Row, Column }

    /// <summary>Labels for numbered copies: cell (0,0) keeps the seed's own value and each next cell adds step.</summary>
    public static class Numbering
    {
        private static readonly Regex Template = new Regex(@"\{N(?::([^}]*))?\}");
        // At most 18 digits or 13 letters are counted, so the value always fits in a long; any
        // longer run keeps its head as part of the prefix.
        private static readonly Regex TrailingDigits = new Regex(@"^(.*?)(\d{1,18})$");
        private static readonly Regex TrailingLetters = new Regex(@"^(.*?)([A-Za-z]{1,13})$");

        /// <summary>True for a seed such as P{N:000}, whose {N} or {N:format} is replaced by the number.</summary>
        public static bool IsTemplate(string seed) { return seed != null && Template.IsMatch(seed); }

        public static string Label(string seed, int r, int c, int rows, int cols, NumberOrder order, long step)
        {
            long k = order == NumberOrder.Row ? (long)r * cols + c : (long)c * rows + r;
            long off = k * step;
            // A template counts from 1, since the seed itself carries no number.
            if (IsTemplate(seed))
                return Template.Replace(seed, m => (1 + off).ToString(m.Groups[1].Value, CultureInfo.InvariantCulture));
            var d = TrailingDigits.Match(seed);
            if (d.Success)
            {
                // "D" + width keeps the seed's zero padding: C01 → C02 … C10.
                string digits = d.Groups[2].Value;
                return d.Groups[1].Value + (long.Parse(digits, CultureInfo.InvariantCulture) + off).ToString("D" + digits.Length, CultureInfo.InvariantCulture);
            }
            var l = TrailingLetters.Match(seed);
            if (l.Success)
            {
                // Letters count in bijective base 26 (A = 1 … Z = 26, AA = 27), so Z is followed by AA.
                string letters = l.Groups[2].Value;
                long v = 0;
                foreach (char ch in letters.ToUpperInvariant()) v = v * 26 + (ch - 'A' + 1);
                v += off;
                var sb = new StringBuilder();
                for (; v > 0; v = (v - 1) / 26) sb.Insert(0, (char)('A' + (v - 1) % 26));
                string s = sb.ToString();
                return l.Groups[1].Value + (letters == letters.ToLowerInvariant() ? s.ToLowerInvariant() : s);
            }
            // A seed with nothing to count (e.g. "#") keeps its text on the first cell and gets the
            // number appended on the others.
            return off == 0 ? seed : seed + (1 + off).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Reads the Size answer: "N" (one row of N) or "R,C".</summary>
    public static class SizeParser
    {
        public const int MaxPerAxis = 10000;
        public const long MaxTotal = 1000000;

        /// <summary>
        /// Both forms are read whatever single says: a single-row layout may still take "R,C" (the
        /// caller then lays the rows along the column step's perpendicular). norm is "R,C".
        /// </summary>
        public static bool TryParse(string text, bool single, out int rows, out int cols, out string norm)
        {
            rows = cols = 0; norm = null;
            var parts = (text ?? "").Split(',');
            if (parts.Length > 2 || !Part(parts[0], out int a)) return false;
            int b = 0;
            if (parts.Length == 2 && !Part(parts[1], out b)) return false;
            if (parts.Length == 1) { rows = 1; cols = a; } else { rows = a; cols = b; }
            if ((long)rows * cols > MaxTotal) return false;
            norm = rows + "," + cols;
            return true;
        }

        // Digits only: no sign, decimals or thousands separators, whatever the culture.
        private static bool Part(string s, out int v)
        {
            return int.TryParse(s.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out v) && v >= 1 && v <= MaxPerAxis;
        }
    }
}
