/*
 * Keeps per-app values in the current user's registry, with one static instance per app name.
 * Value names are upper-cased on both read and write. Doubles are stored as invariant round-trip
 * strings, bools and ints as DWORD values, and anything else as an invariant string. Each typed
 * Get accepts either stored form and returns the caller's default when the value is missing or
 * unparseable. Registry errors are swallowed on both read and write.
 */
using System;
using System.Globalization;

namespace GARVORIA.Acad
{
    /// <summary>Persistent settings in the current user's registry, one key per app.</summary>
    internal sealed class GarvoriaSettings
    {
        /// <summary>
        /// GARVORIA and RAR each get their own subkey under this root in HKCU.
        /// </summary>
        private const string Root = @"SOFTWARE\Velrirel\ObjectARX\Common\Array\";
        public static readonly GarvoriaSettings Garvoria = new GarvoriaSettings("GARVORIA"), Rar = new GarvoriaSettings("RAR");
        private readonly string key;
        private GarvoriaSettings(string app) { key = Root + app; }

        private object Raw(string name)
        {
            // A missing key or any exception yields null, which every Get turns into the default.
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(key)) return k == null ? null : k.GetValue(name.ToUpperInvariant()); }
            catch { return null; }
        }
        public void Set(string name, object value)
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
                {
                    // The "R" format lets the value read back as the same double.
                    if (value is double dv) k.SetValue(name.ToUpperInvariant(), dv.ToString("R", CultureInfo.InvariantCulture));
                    else if (value is bool bv) k.SetValue(name.ToUpperInvariant(), bv ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                    else if (value is int iv) k.SetValue(name.ToUpperInvariant(), iv, Microsoft.Win32.RegistryValueKind.DWord);
                    else k.SetValue(name.ToUpperInvariant(), value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }
        public double Get(string name, double def)
        {
            object raw = Raw(name);
            if (raw == null) return def;
            // DWORD values come back from the registry as int.
            if (raw is int) return (int)raw;
            string s = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
            // Example: "2.5" parses here. "2,5" parses on the next line under a comma-decimal
            // culture, or on the line after that by becoming "2.5".
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && !s.Contains(",")) return d;   // locale-free value first
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out d)) return d;                                // native-locale value
            if (double.TryParse(s.Replace(',', '.'), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;             // comma decimal
            return def;
        }
        public int Get(string name, int def)
        {
            object raw = Raw(name);
            if (raw == null) return def;
            if (raw is int) return (int)raw;
            // A non-numeric string falls back to the default.
            return int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        }
        public bool Get(string name, bool def)
        {
            object raw = Raw(name);
            if (raw == null) return def;
            if (raw is int) return (int)raw != 0;
            string s = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim().ToUpperInvariant();
            // Only these tokens are recognised, case-insensitively; anything else returns the
            // default.
            return s == "1" || s == "TRUE" || s == "YES" || s == "Y" ? true : s == "0" || s == "FALSE" || s == "NO" || s == "N" ? false : def;
        }
        public string Get(string name, string def)
        {
            object raw = Raw(name);
            return raw == null ? def : Convert.ToString(raw, CultureInfo.InvariantCulture);
        }
    }
}
