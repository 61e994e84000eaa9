using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Makinedeki lisansin okunmus durumu.
    /// </summary>
    public sealed class LicenseState
    {
        public bool Licensed;
        public LicenseBlob Blob;
        /// <summary>
        /// Either a fixed word ("yok", "baska makine") or a reader reason, or an exception type
        /// name.
        /// </summary>
        public string Reason;                 // lisansli degilken neden
        public int DaysSinceValidation;
        /// <summary>Belgenin omru doldu.</summary>
        public bool Stale;
        /// <summary>Belgenin renewAfter tarihi gecti — taze bir belge istenmeli.</summary>
        public bool NeedsRenewal;
        public bool ClockAnomaly;             // sistem saati epey geri gitmis
        public bool ShouldWarn;               // cok uzun suredir dogrulanmamis
    }

    public static class LicenseStore
    {
        /// <summary>Bu kadar gun sunucuya ugramazsa uyari cubugu cikar — ama kilitlemez.</summary>
        public const int WarnAfterDays = 7;
        /// <summary>Son gorulme tarihi, son dogrulamadan en fazla bu kadar gun ileri gidebilir.</summary>
        public const int StaleAfterDays = 30;

        /// <summary>Test icin; uygulamada degismez.</summary>
        internal static string TestKlasoru;

        /// <summary>
        /// Machine-wide ProgramData, so every user on the machine shares one license.
        /// </summary>
        public static string Klasor => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            LicenseContext.Product.DataFolderName, "license");

        private static string K => TestKlasoru ?? Klasor;
        private static string BP => Path.Combine(K, "license.dat");
        private static string MP => Path.Combine(K, "license.meta");
        public static string BlobPath => BP;

        /// <summary>Ust klasor, lisans klasoru ya da dosyalardan biri yonlendirme (reparse point)
        /// ise ya da okunamiyorsa true — o durumda yazma/silme yapilmaz.</summary>
        private static bool Yonlendirilmis()
        {
            // The parent folder is checked too, so a redirected product folder also blocks writes.
            foreach (string yol in new[] { Path.GetDirectoryName(K), K, BP, MP })
            {
                try
                {
                    if (File.Exists(yol) || Directory.Exists(yol))
                        if ((File.GetAttributes(yol) & FileAttributes.ReparsePoint) != 0) return true;
                }
                catch { return true; }   // okunamayan hedef guvenli tarafta — yazmadan once kac
            }
            return false;
        }

        // ------------------------------------------------------------- okuma

        /// <summary>Diskteki belgeyi okur, imzasini ve cihazini dogrular; son gorulme
        /// tarihini meta dosyasinda gunceller.</summary>
        public static LicenseState Current(DateTime? simdiUtc = null)
        {
            var d = new LicenseState();
            try
            {
                // A missing file is reported as unlicensed rather than thrown.
                if (!File.Exists(BP)) { d.Reason = "yok"; return d; }

                string neden;
                LicenseBlob b = LicenseBlobReader.Read(File.ReadAllText(BP, Encoding.UTF8), out neden);
                if (b == null) { d.Reason = neden; return d; }

                // The fingerprint is compared case-insensitively, so a hex value in either case
                // matches Get().
                if (!string.Equals(b.Fingerprint, MachineFingerprint.Get(), StringComparison.OrdinalIgnoreCase))
                { d.Reason = "baska makine"; return d; }

                var m = MetaOku();
                DateTime simdi = simdiUtc ?? DateTime.UtcNow;

                // Saat geri alinmis — tarihleri son sinirlar. lastSeen, dogrulamadan +30 gun'u
                // gecirmez: dogrulanmamis bir belgeyi saat oyunuyla sonsuza uzatmak olmaz.
                d.ClockAnomaly = simdi < m.LastSeenUtc.AddHours(-26); // DST/dilim payi
                // LastSeen only moves forward, and it is capped at LastValidated + 30 days.
                // Example: validated Jan 1 and now Mar 1 gives last-seen Jan 31.
                if (simdi > m.LastSeenUtc)
                {
                    DateTime sinir = m.LastValidatedUtc.AddDays(StaleAfterDays);
                    m.LastSeenUtc = simdi > sinir ? sinir : simdi;
                    MetaYaz(m);
                }
                // When the clock has jumped back, the remembered last-seen date is used so that
                // expiry checks cannot be rewound.
                DateTime bellegeGore = d.ClockAnomaly ? m.LastSeenUtc : simdi;

                d.Licensed            = true;
                d.Blob                = b;
                d.Stale               = b.ExpiresUtc != DateTime.MinValue && bellegeGore > b.ExpiresUtc;
                d.NeedsRenewal        = b.RenewAfterUtc != DateTime.MinValue && bellegeGore > b.RenewAfterUtc;
                // Offline blobs always report 0 days, so they never warn or trigger revalidation.
                d.DaysSinceValidation = b.Offline ? 0 : (int)Math.Max(0, (bellegeGore - m.LastValidatedUtc).TotalDays);
                d.ShouldWarn          = !b.Offline && d.DaysSinceValidation >= WarnAfterDays;

                return d;
            }
            catch (Exception ex) { d.Reason = ex.GetType().Name; return d; }
        }

        /// <summary>
        /// This reads and checks the file on every access and also updates the meta file.
        /// </summary>
        public static bool IsLicensed => Current().Licensed;

        // ------------------------------------------------------------- yazma

        /// <summary>Once parse + imza + cihaz: dogrulanmayan veri diske DUSMEZ.
        /// Basarisizligin nedeni <paramref name="neden"/> ile doner.</summary>
        public static bool Kaydet(string blobMetni, out string neden)
        {
            // The blob is checked in full before anything touches disk, so an invalid response can
            // never replace a good file.
            LicenseBlob b = LicenseBlobReader.Read(blobMetni, out neden);
            if (b == null) return false;
            if (!string.Equals(b.Fingerprint, MachineFingerprint.Get(), StringComparison.OrdinalIgnoreCase))
            { neden = "baska makine"; return false; }

            try
            {
                if (Yonlendirilmis())
                {
                    neden = "yonlendirilmis klasor";
                    return false;
                }
                // Yerel lisans durumu geriye gidemez: iat eskiyse yazmaz,
                // okunabilir mevcut belgeyi de ezmez.
                if (File.Exists(BP))
                {
                    // An unreadable existing file does not block the write; it is overwritten.
                    LicenseBlob mevcut = LicenseBlobReader.Read(File.ReadAllText(BP, Encoding.UTF8), out _);
                    if (mevcut != null && mevcut.IssuedUtc != DateTime.MinValue && b.IssuedUtc != DateTime.MinValue
                        && b.IssuedUtc < mevcut.IssuedUtc)
                    { neden = "daha eski belge"; return false; }
                }
                // The blob is written before the meta, so if the meta write fails the new blob
                // still stands with the old dates.
                Directory.CreateDirectory(K);
                File.WriteAllText(BP, blobMetni.Trim(), new UTF8Encoding(false));

                var m = MetaOku();
                DateTime simdi = DateTime.UtcNow;
                m.LastValidatedUtc = simdi;
                if (simdi > m.LastSeenUtc) m.LastSeenUtc = simdi;
                MetaYaz(m);
                return true;
            }
            catch (Exception ex) { neden = ex.GetType().Name; return false; }
        }

        /// <summary>Yeni belge alinmadiysa yalniz "dogrulandi" tarihini ilerletir;
        /// mevcut belgeye dokunulmaz.</summary>
        public static void DogrulandiIsaretle()
        {
            try
            {
                var m = MetaOku();
                DateTime simdi = DateTime.UtcNow;
                m.LastValidatedUtc = simdi;
                if (simdi > m.LastSeenUtc) m.LastSeenUtc = simdi;
                MetaYaz(m);
            }
            catch { }
        }

        /// <summary>Belge ve meta dosyasini siler — lisans artik yok.</summary>
        public static void Sil()
        {
            // Yonlendirilmis klasorde silme yapilmaz.
            if (Yonlendirilmis()) return;
            // Each delete is attempted separately, so a failure on the blob does not leave the
            // meta behind.
            try { if (File.Exists(BP)) File.Delete(BP); } catch { }
            try { if (File.Exists(MP)) File.Delete(MP); } catch { }
        }

        // -------------------------------------------------------------- meta

        internal sealed class Meta
        {
            [JsonPropertyName("last_validated_utc")] public DateTime LastValidatedUtc { get; set; }
            [JsonPropertyName("last_seen_utc")]      public DateTime LastSeenUtc { get; set; }
        }

        /// <summary>
        /// A missing, unreadable or zero-date meta is treated as validated just now, which restarts
        /// the validation count.
        /// </summary>
        internal static Meta MetaOku()
        {
            try
            {
                if (File.Exists(MP))
                {
                    var m = JsonSerializer.Deserialize<Meta>(File.ReadAllText(MP, Encoding.UTF8));
                    if (m != null && m.LastValidatedUtc != DateTime.MinValue) return m;
                }
            }
            catch { }
            // Ilk acilis / meta yok: "su an dogrulanmis" sayilir.
            DateTime simdi = DateTime.UtcNow;
            return new Meta { LastValidatedUtc = simdi, LastSeenUtc = simdi };
        }

        private static void MetaYaz(Meta m)
        {
            try
            {
                // MetaYaz checks for redirection itself, so callers that skip the check still
                // cannot write through a reparse point.
                if (Yonlendirilmis()) return;
                Directory.CreateDirectory(K);
                File.WriteAllText(MP, JsonSerializer.Serialize(m), new UTF8Encoding(false));
            }
            catch { /* yazilamadiysa sessizce gecilir */ }
        }
    }
}
