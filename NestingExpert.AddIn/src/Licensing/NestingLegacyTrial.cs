/*
 * Reads the count of trial outputs recorded by an older scheme from two places: a usage.json file
 * in the data folder and a registry value under the current user. When both exist it reports the
 * larger. Data that is present but malformed yields 5, which equals Trial.MaxOutputs, so a damaged
 * record counts as a spent trial. Absent data, and file I/O or access errors, yield null. Purge
 * deletes both records and ignores errors. The internal constructor lets tests point at another
 * folder and switch the registry off.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Calvedor.Licensing;

namespace NestingExpert.AddIn.Licensing
{
    /// <summary>Eski deneme sayacini okur: AppData altindaki usage.json ve HKCU
    /// Software\NestingExpert altindaki Outputs degeri; ikisi de varsa buyugu.</summary>
    public sealed class NestingLegacyTrial : ILegacyTrialSource
    {
        internal const string RegValue = "Outputs";

        private readonly string _klasor;
        private readonly bool _kayitDefteri;

        public NestingLegacyTrial()
            : this(Path.Combine(Environment.GetFolderPath(
                       Environment.SpecialFolder.ApplicationData), "NestingExpert"), true)
        {
        }

        internal NestingLegacyTrial(string klasor, bool kayitDefteri)
        {
            _klasor = klasor;
            _kayitDefteri = kayitDefteri;
        }

        private string DosyaYolu { get { return Path.Combine(_klasor, "usage.json"); } }

        /// <summary>
        /// A null from one source defers to the other. Example: file 2 and registry 4 gives 4, file
        /// 3 and no registry value gives 3, and both null gives null.
        /// </summary>
        public int? ReadUsed()
        {
            int? d = DosyadanOku();
            // With the registry switched off, only the file counts.
            int? k = _kayitDefteri ? KayitDefterindenOku() : null;
            if (d == null) return k;
            if (k == null) return d;
            return Math.Max(d.Value, k.Value);
        }

        public void Purge()
        {
            // The file error is swallowed so that a failed delete does not stop the registry value
            // from being removed.
            try { if (File.Exists(DosyaYolu)) File.Delete(DosyaYolu); }
            catch { }
            if (!_kayitDefteri) return;
            try
            {
                // The key is opened writable. A missing key is skipped, and DeleteValue with false
                // does not throw when the value is already gone.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                           "Software\\NestingExpert", true))
                    if (k != null) k.DeleteValue(RegValue, false);
            }
            catch { }
        }

        // Okunamayan ya da negatif deger tukenmis deneme sayilir.
        private int? DosyadanOku()
        {
            try
            {
                if (!File.Exists(DosyaYolu)) return null;
                using (JsonDocument doc = JsonDocument.Parse(
                           File.ReadAllText(DosyaYolu, Encoding.UTF8)))
                {
                    if (!doc.RootElement.TryGetProperty("outputs", out JsonElement e)) return null;
                    // A missing "outputs" property counts as no record. A non-integer or negative
                    // value, such as -1 or 3.5, counts as 5 uses.
                    return e.TryGetInt32(out int n) && n >= 0 ? n : 5;
                }
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch { return 5; }
        }

        private static int? KayitDefterindenOku()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\NestingExpert"))
                {
                    string ham = k != null ? k.GetValue(RegValue) as string : null;
                    if (ham == null) return null;
                    // The value must have exactly two '|'-separated parts, and only the second is
                    // read. NumberStyles.None rejects signs, spaces and group separators. So "a|3"
                    // gives 3, while "a|-2" or "a|3|4" gives 5.
                    string[] p = ham.Split('|');
                    int n;
                    return p.Length == 2 &&
                        int.TryParse(p[1], NumberStyles.None,
                            CultureInfo.InvariantCulture, out n) ? n : 5;
                }
            }
            catch { return null; }
        }
    }
}
