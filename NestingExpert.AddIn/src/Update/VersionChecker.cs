/*
 * Fetches the public version announcement as JSON, reads its latest, downloadUrl and notes fields,
 * and compares the announced version with the running one. Any network, timeout or parse failure
 * gives null instead of an exception. UpdateState keeps the time of the last check in the per-user
 * registry, and SwAddin reads it to limit checks to one per 24 hours.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace NestingExpert.AddIn.Update
{
    /// <summary>
    /// Sürüm duyurusundan okunan bilgi.
    /// </summary>
    public sealed class UpdateInfo
    {
        /// <summary>Duyurulan sürüm, ör. "0.2.0".</summary>
        public string Latest { get; set; }
        /// <summary>İndirme sayfası adresi.</summary>
        public string DownloadUrl { get; set; }
        public string Notes { get; set; }
        /// <summary>Duyurulan sürüm çalışan sürümden yeni mi.</summary>
        public bool IsNewerThanCurrent { get; set; }
    }

    public static class VersionChecker
    {
        /// <summary>Testler için — doluysa sürüm adresinin yerine kullanılır.</summary>
        internal static string TestUrl;

        /// <summary>
        /// Kamuya açık sürüm duyurusunu okur; hatalarda null döner.
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync()
        {
            try
            {
                // TLS 1.2'yi açıkça etkinleştir
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // When the 10-second timeout passes, GetStringAsync throws, and the catch returns
                // null.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd(Product.Name + "/" + Product.Version);
                    var url = string.IsNullOrEmpty(TestUrl) ? Product.VersionCheckUrl : TestUrl;
                    var body = await http.GetStringAsync(url).ConfigureAwait(false);
                    using (var doc = JsonDocument.Parse(body))
                    {
                        var root = doc.RootElement;
                        var info = new UpdateInfo
                        {
                            Latest = Str(root, "latest"),
                            DownloadUrl = Str(root, "downloadUrl"),
                            Notes = Str(root, "notes")
                        };
                        // Without a string "latest" field there is nothing to compare, so the
                        // result is null, not an UpdateInfo.
                        if (string.IsNullOrEmpty(info.Latest)) return null;

                        Version latest, current;
                        info.IsNewerThanCurrent = Coz(info.Latest, out latest)
                            && Coz(Product.Version, out current)
                            && latest > current;
                        return info;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static string Str(JsonElement root, string ad)
        {
            JsonElement el;
            // A missing property or a non-string value such as a number gives null.
            if (!root.TryGetProperty(ad, out el) || el.ValueKind != JsonValueKind.String) return null;
            return el.GetString();
        }

        /// <summary>Sürüm dizgesini çözer; "-" sonrası ek (ör. "0.2.0-beta") yok sayılır.</summary>
        private static bool Coz(string s, out Version v)
        {
            // With "0.2.0-beta", i is 5 and the string becomes "0.2.0". A leading "-" (i = 0) is
            // not cut, and null stays null, so TryParse fails.
            int i = s?.IndexOf('-') ?? -1;
            if (i > 0) s = s.Substring(0, i);
            return Version.TryParse(s, out v);
        }
    }

    /// <summary>
    /// Son denetim anı (UTC, ISO-8601) — kullanıcı başına Registry'de tutulur.
    /// </summary>
    internal static class UpdateState
    {
        private const string Deger = "LastUpdateCheck";

        public static DateTime LastCheckUtc
        {
            get
            {
                try
                {
                    using (var key = Registry.CurrentUser.OpenSubKey(NestingExpert.AddIn.Product.RegistryPath))
                    {
                        var deger = key?.GetValue(Deger) as string;
                        DateTime ts;
                        // The value is read as UTC, so it can be subtracted directly from
                        // DateTime.UtcNow.
                        if (deger != null && DateTime.TryParse(deger, CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ts))
                            return ts;
                    }
                }
                catch { }
                // A missing, unparseable or unreadable value returns MinValue, which makes the
                // next check due at once.
                return DateTime.MinValue;
            }
            set
            {
                try
                {
                    // The "o" round-trip format keeps the UTC marker and full precision. A failed
                    // write is ignored.
                    using (var key = Registry.CurrentUser.CreateSubKey(NestingExpert.AddIn.Product.RegistryPath))
                        key?.SetValue(Deger, value.ToString("o"));
                }
                catch { }
            }
        }
    }
}
