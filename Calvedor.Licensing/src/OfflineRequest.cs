/*
 * Builds the offline activation request that a user sends by hand. Olustur serialises the key,
 * fingerprint, host, action and product name to JSON and encodes it as base64. DosyaMetni puts '#'
 * comment lines around it. GovdeyiAyikla reverses this by dropping the comment and blank lines.
 */
using System;
using System.Text;
using System.Text.Json;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Offline etkinlestirme istegi.
    ///
    /// Kapali ortam diye lisans reddedilmemeli; tersine, sunucusuz urunlerde tek yol bu.
    /// </summary>
    public static class OfflineRequest
    {
        public const int Version = 1;

        public static string Olustur(string anahtar, string makineAdi = null)
        {
            var kanonik = new
            {
                v            = Version,
                key          = (anahtar ?? "").Trim().ToUpperInvariant(),
                fingerprint  = MachineFingerprint.Get(),
                hostname     = Kirp(makineAdi ?? Environment.MachineName, 64),
                action       = "activate",
                product      = LicenseContext.Product.Name,
            };
            string json = JsonSerializer.Serialize(kanonik);
            // UTF8Encoding(false) keeps a byte-order mark out of the encoded bytes.
            return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(json));
        }

        /// <summary>Kullanici bunu dosya olarak gonderir.</summary>
        public static string DosyaMetni(string anahtar, string makineAdi = null)
        {
            var s = new StringBuilder();
            // Every header line starts with '#', so GovdeyiAyikla skips it when the file comes
            // back.
            s.AppendLine("# " + LicenseContext.Product.Name + " — offline activation request");
            s.AppendLine("# Send this file to " + LicenseContext.Product.SupportEmail);
            s.AppendLine("# You will receive a licence file to load back into the Licence window.");
            s.AppendLine("#");
            s.AppendLine("# Machine : " + (makineAdi ?? Environment.MachineName));
            // Local time, for the reader only; it is not part of the encoded body.
            s.AppendLine("# Created : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            s.AppendLine();
            s.AppendLine(Olustur(anahtar, makineAdi));
            return s.ToString();
        }

        /// <summary>Dosyadaki govdeyi ayikla: yorum (#) satirlarini at, bosluklari kaldir.</summary>
        public static string GovdeyiAyikla(string dosyaIcerigi)
        {
            if (string.IsNullOrWhiteSpace(dosyaIcerigi)) return "";
            var s = new StringBuilder();
            // Trim also removes '\r', so CRLF files work. The remaining lines are joined with no
            // separator, so a body wrapped over several lines is put back together.
            foreach (var satir in dosyaIcerigi.Split('\n'))
            {
                string t = satir.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                s.Append(t);
            }
            return s.ToString();
        }

        /// <summary>
        /// Null or empty gives ""; anything longer than n is cut to its first n characters.
        /// </summary>
        private static string Kirp(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(0, n) : s);
    }
}
