/*
 * Talks to the activation server with JSON POSTs and turns each reply into an ActivationResult.
 * Activate and Deactivate both go through Cagir, which normalises the key, blocks on the shared
 * HttpClient and maps the HTTP status to an ActivationOutcome. BlobCikar pulls the document out of
 * a successful reply. DogrulamaGerekiyorsaAsync reads LicenseStore.Current, posts to /validate
 * only when enough days have passed, then either saves the new document through
 * LicenseStore.Kaydet or only advances the validation date. The base URL comes from
 * LicenseContext.Product unless TestApiBaseUrl is set, so LicenseContext.Set must run first.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Outcome of one Activate or Deactivate call. Blob is filled only by a successful activate,
    /// and ServerText only by a non-success reply. HttpStatus stays 0 for a short key, timeout,
    /// network failure and successful deactivate.
    /// </summary>
    public sealed class ActivationResult
    {
        public ActivationOutcome Outcome;
        /// <summary>Activate basariliysa imzali belge metni.</summary>
        public string Blob;
        /// <summary>Sunucunun "detail" alanindan gelen acik sebep (varsa).</summary>
        public string ServerText;
        public int HttpStatus;

        /// <summary>
        /// True only for ActivationOutcome.Ok, which includes a successful deactivate that carries
        /// no Blob.
        /// </summary>
        public bool Ok => Outcome == ActivationOutcome.Ok;
    }

    /// <summary>
    /// Sunucuyla konusma: etkinlestir, belge tazele, iade et.
    ///
    /// Anahtar buyuk harfe cevrilir, kirpilir ve 8 karakterden kisaysa hic istek
    /// atilmaz.
    /// </summary>
    public static class ActivationClient
    {
        /// <summary>
        /// A single client shared by every call, built once on first use of the class; its 15
        /// second timeout applies to all requests.
        /// </summary>
        private static readonly HttpClient Http = Kur();

        /// <summary>Windows 7 SP1 + .NET 4.8'de TLS1.2 varsayilan degildir — istemcinin
        /// acmasi gerekir.</summary>
        private static HttpClient Kur()
        {
            // The |= adds TLS 1.2 to the enabled protocols without removing any others; if setting
            // it throws, the client is still built.
            try { System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch { }
            return new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        }

        /// <summary>
        /// Trailing slashes are trimmed so that appending "/activate" never yields a double slash.
        /// </summary>
        private static string Taban =>
            (TestApiBaseUrl ?? LicenseContext.Product.ApiBaseUrl).TrimEnd('/');

        /// <summary>Dogrulamalar arasi en az bu kadar gun.</summary>
        public const int ValidateEveryDays = 3;

        /// <summary>
        /// When non-null, it replaces the product's ApiBaseUrl for every request.
        /// </summary>
        internal static string TestApiBaseUrl;

        // ------------------------------------------------------------------ io

        public static ActivationResult Activate(string key, string hostname = null)
            => Cagir("activate", key, hostname);

        /// <summary>
        /// No hostname is passed here, so Cagir falls back to the machine name.
        /// </summary>
        public static ActivationResult Deactivate(string key)
            => Cagir("deactivate", key, null);

        /// <summary>Acilista arka planda: son dogrulamadan bu yana yeterli gun gecmisse
        /// sunucudan taze bir belge ister. Asla kilit ekrani gostermez ve asla
        /// kullaniciyi bekletmez — ag yoksa sessizce gecilir, offline lisans
        /// normal calismaya devam eder.</summary>
        public static async Task DogrulamaGerekiyorsaAsync()
        {
            // Everything, including a LicenseContext that was never set, is inside the try, so
            // this method never throws to the caller.
            try
            {
                var d = LicenseStore.Current();
                if (!d.Licensed) return;
                if (d.Blob != null && d.Blob.Offline) return;        // offline belge yenilenemez, gerekmez
                // With ValidateEveryDays = 3, two days since validation returns here, while three
                // days goes on to the request.
                if (d.DaysSinceValidation < ValidateEveryDays) return;

                // The stored masked key is sent instead of the full key, and missing document
                // fields are sent as empty strings.
                var istek = new StringContent(
                    JsonSerializer.Serialize(new
                    {
                        key_masked     = d.Blob?.KeyMasked ?? "",
                        fingerprint    = MachineFingerprint.Get(),
                        activation_id  = d.Blob?.ActivationId ?? "",
                    }),
                    new UTF8Encoding(false), "application/json");

                // ConfigureAwait(false) lets the continuations run without the caller's
                // synchronization context.
                var yanit = await Http.PostAsync(Taban + "/validate", istek).ConfigureAwait(false);
                if (yanit.IsSuccessStatusCode)
                {
                    var metin = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Kaydet still checks signature, fingerprint and issue date before writing.
                    // Its result and reason are discarded here.
                    var yeni = BlobCikar(metin);
                    if (!string.IsNullOrEmpty(yeni)) LicenseStore.Kaydet(yeni, out _);
                    else LicenseStore.DogrulandiIsaretle();   // belge gelmediyse yalniz dogrulama tarihi ilerler
                }
                // Basarisiz yanitlar, ag hatalari, zaman asimi: sessizce yoksay.
            }
            catch { /* arka plan; her turlu hata sessizce yutulur — kullaniciya asla sorun gosterme */ }
        }

        // ---------------------------------------------------------------- core

        private static ActivationResult Cagir(string uc, string key, string hostname)
        {
            // Example: " abcd-1234 " becomes "ABCD-1234", nine characters, so it passes. Seven or
            // fewer characters return KeyTooShort without any request.
            key = (key ?? "").Trim().ToUpperInvariant();
            if (key.Length < 8) return new ActivationResult { Outcome = ActivationOutcome.KeyTooShort };

            // The hostname is capped at 64 characters before it is sent.
            string host = hostname ?? Environment.MachineName ?? "";
            if (host.Length > 64) host = host.Substring(0, 64);

            var govde = new { key = key, fingerprint = MachineFingerprint.Get(), hostname = host };

            try
            {
                var istek = new StringContent(
                    JsonSerializer.Serialize(govde),
                    new UTF8Encoding(false), "application/json");

                // Blocking with .Result wraps failures in AggregateException, which is why the
                // first catch below looks at InnerException.
                var yanit = Http.PostAsync(Taban + "/" + uc, istek).Result;
                string metin = yanit.Content.ReadAsStringAsync().Result;
                int kod = (int)yanit.StatusCode;

                if (yanit.IsSuccessStatusCode)
                {
                    // A 2xx deactivate is treated as done without reading the body.
                    if (uc == "deactivate")
                        return new ActivationResult { Outcome = ActivationOutcome.Ok };

                    var blob = BlobCikar(metin);
                    // An activate reply with a 2xx status but no usable "license_blob" becomes
                    // BadResponse, with the status kept.
                    if (string.IsNullOrEmpty(blob))
                        return new ActivationResult { Outcome = ActivationOutcome.BadResponse, HttpStatus = kod };

                    return new ActivationResult { Outcome = ActivationOutcome.Ok, Blob = blob, HttpStatus = kod };
                }

                // For a non-2xx reply, ServerText is the "detail" string, or null when the body is
                // not JSON or has no such field.
                return new ActivationResult
                {
                    Outcome    = KodaGore(kod),
                    ServerText = DetayCikar(metin),
                    HttpStatus = kod,
                };
            }
            catch (AggregateException ae) when (ae.InnerException is TaskCanceledException)
            {
                // An HttpClient timeout arrives as a TaskCanceledException inside the
                // AggregateException. Any other exception, including other AggregateExceptions,
                // falls through to NoNetwork.
                return new ActivationResult { Outcome = ActivationOutcome.Timeout };
            }
            catch (Exception)
            {
                // DNS, baglanti reddi, TLS, kapali ag — hepsi "ag yok"
                return new ActivationResult { Outcome = ActivationOutcome.NoNetwork };
            }
        }

        private static ActivationOutcome KodaGore(int kod)
        {
            // Any status of 500 or above is handled before the switch. For example, 502 gives
            // ServerDown, 403 gives NoSeat, and 400 or 401 give ServerMessage.
            if (kod >= 500) return ActivationOutcome.ServerDown;       // 500/503/504 → sunucu zorlukta
            switch (kod)
            {
                case 403: return ActivationOutcome.NoSeat;
                case 404: return ActivationOutcome.KeyNotFound;
                case 408: return ActivationOutcome.Timeout;
                case 409: return ActivationOutcome.Suspended;
                case 429: return ActivationOutcome.TooMany;
                default:  return ActivationOutcome.ServerMessage;      // 400 gecersiz vb. → sunucunun metni
            }
        }

        /// <summary>
        /// Returns the top-level "license_blob" string. It returns null when the field is absent,
        /// the body is not JSON, the root is not an object, or the value is not a string, because
        /// each of these throws or misses inside the try.
        /// </summary>
        private static string BlobCikar(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement el;
                    return doc.RootElement.TryGetProperty("license_blob", out el) ? el.GetString() : null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Same parsing as BlobCikar, but it reads the "detail" field.
        /// </summary>
        private static string DetayCikar(string json)
        {
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement el;
                    return doc.RootElement.TryGetProperty("detail", out el) ? el.GetString() : null;
                }
            }
            catch { return null; }
        }
    }
}
