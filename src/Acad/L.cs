/*
 * Picks Vietnamese or English strings for the UI. Vi reads the "Lang" setting once and caches the
 * answer. "VI" or "EN" forces a choice, and any other value follows whether the UI culture or the
 * current culture has the language code "vi". SetMode saves a new mode and clears the cache so the
 * next read re-evaluates.
 */
namespace GARVORIA.Acad
{
    /// <summary>UI language: the saved setting, else the current culture.</summary>
    internal static class L
    {
        /// <summary>
        /// Null means the choice has not been resolved yet.
        /// </summary>
        private static bool? vi;
        public static bool Vi
        {
            get
            {
                if (vi.HasValue) return vi.Value;
                string mode = GarvoriaSettings.Garvoria.Get("Lang", "AUTO").ToUpperInvariant();
                vi = mode == "VI" ? true : mode == "EN" ? false
                    : System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi"
                      || System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "vi";
                return vi.Value;
            }
        }
        /// <summary>Persist the language mode and reset the cached choice.</summary>
        public static void SetMode(string mode) { GarvoriaSettings.Garvoria.Set("Lang", mode); vi = null; }
        /// <summary>
        /// Both strings come from the caller, and only the one for the current language is
        /// returned.
        /// </summary>
        public static string T(string vietnamese, string english) { return Vi ? vietnamese : english; }
    }
}
