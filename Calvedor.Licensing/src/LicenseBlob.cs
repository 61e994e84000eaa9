/*
 * Reads and verifies server-signed licence documents written as base64(json) + "." +
 * base64(signature). Read splits and decodes the text, then checks the Ed25519 signature over the
 * exact JSON bytes before looking at any field. It rejects documents with a newer schema or for
 * another product, and maps the fields into a LicenseBlob, using defaults for missing ones. The
 * signature is tried against the active key, then against the IKeyRotationAware next key. Every
 * failure returns null with a short reason in neden.
 */
using System;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Calvedor.Licensing
{
    /// <summary>
    /// Sunucunun imzaladigi belge. Bicim: base64(json) + "." + base64(imza64).
    /// Imzaya giren baytlar SADECE JSON govdesidir.
    /// </summary>
    public sealed class LicenseBlob
    {
        /// <summary>
        /// Taken from "v"; a document without it counts as version 1.
        /// </summary>
        public int    Version;
        /// <summary>Cekirdegin anladigi belge semasi.</summary>
        public const int ProtocolVersion = 2;
        public string Product;
        public string KeyMasked;
        public string ActivationId;
        public string Fingerprint;
        /// <summary>
        /// Defaults to 1 when "seats" is missing or is not a 32-bit integer.
        /// </summary>
        public int    Seats;
        /// <summary>
        /// True only when "mode" equals "offline", ignoring case; any other or missing mode counts
        /// as online.
        /// </summary>
        public bool   Offline;
        /// <summary>
        /// Each date is DateTime.MinValue when its field is missing or cannot be parsed. Callers
        /// treat MinValue as "not set".
        /// </summary>
        public DateTime IssuedUtc;
        public DateTime NotBeforeUtc;
        public DateTime ExpiresUtc;
        /// <summary>Bu tarih gectiyse istemci taze belge istemelidir.</summary>
        public DateTime RenewAfterUtc;
        public string Jti;

        /// <summary>"ABCDEFGHJKLMNPQR" → "ABCD-EFGH-JKLM-NPQR".</summary>
        public string ActivationIdDisplay
        {
            get
            {
                // Only an id of exactly 16 characters is grouped; any other length is returned as
                // is, and null becomes "".
                string h = ActivationId ?? "";
                return h.Length == 16 ? h.Substring(0,4)+"-"+h.Substring(4,4)+"-"+h.Substring(8,4)+"-"+h.Substring(12,4)
                                      : h;
            }
        }
    }

    /// <summary>
    /// Belge okuyucu. Okunamayan belgede null doner ve nedeni yazar.
    /// </summary>
    public static class LicenseBlobReader
    {
        /// <summary>
        /// Documents with a "v" above this are rejected, while lower versions are read.
        /// </summary>
        public const int SupportedVersion = 2;
        /// <summary>
        /// When set, this key replaces the product's key, and the rotation key is no longer tried.
        /// </summary>
        internal static string PublicKeyHexOverride;
        private static string PublicKeyHex => PublicKeyHexOverride ?? LicenseContext.Product.ServerPublicKeyHex;

        /// <returns>Okunabildiyse belge, degilse null (neden icinde).</returns>
        public static LicenseBlob Read(string blob, out string neden)
        {
            neden = null;
            if (string.IsNullOrWhiteSpace(blob)) { neden = "bos"; return null; }
            // The text is trimmed first and must contain exactly one '.'. For example, "a.b.c"
            // splits into three parts and is rejected with "bicim".
            string[] p = blob.Trim().Split('.');
            if (p.Length != 2) { neden = "bicim"; return null; }

            try
            {
                // Invalid base64 in either half throws FormatException, which the catch below
                // turns into the reason "FormatException".
                byte[] json  = Convert.FromBase64String(p[0]);
                byte[] imza  = Convert.FromBase64String(p[1]);

                // The signature is checked before JSON parsing, so field values of an unsigned
                // body are never read.
                if (!ImzaGecerli(json, imza)) { neden = "imza"; return null; }

                using (var doc = JsonDocument.Parse(json))
                {
                    JsonElement r = doc.RootElement;
                    int surum = Int(r, "v", 1);
                    if (surum > SupportedVersion) { neden = "surum"; return null; } // daha yeni belge — hatta tutma
                    string urun = Str(r, "product");
                    // The product name is compared ordinally, so case matters; an empty or missing
                    // "product" skips the check.
                    if (!string.IsNullOrEmpty(urun) && !string.Equals(urun, LicenseContext.Product.Name, StringComparison.Ordinal))
                    { neden = "urun"; return null; } // alani tasimayan eski belgelerde bu kontrol atlanir

                    return new LicenseBlob
                    {
                        Version        = surum,
                        Product        = urun,
                        KeyMasked      = Str(r, "key_masked"),
                        ActivationId   = Str(r, "activation_id"),
                        Fingerprint    = Str(r, "fingerprint"),
                        Seats          = Int(r, "seats", 1),
                        Offline        = string.Equals(Str(r, "mode"), "offline", StringComparison.OrdinalIgnoreCase),
                        IssuedUtc      = Tarih(r, "iat"),
                        NotBeforeUtc   = Tarih(r, "nbf"),
                        ExpiresUtc     = Tarih(r, "exp"),
                        RenewAfterUtc  = Tarih(r, "renew_after"),
                        Jti            = Str(r, "jti"),
                    };
                }
            }
            catch (Exception ex)
            {
                neden = ex.GetType().Name;   // FormatException, JsonException... — sebep taniyabilmek icin kaybolmasin
                return null;
            }
        }

        // Imza once aktif anahtarla denenir; tutmazsa (test anahtari yoksa) donerli anahtar denenir.
        private static bool ImzaGecerli(byte[] json, byte[] imza)
        {
            // The active key is tried first. The next key is used only when no override is set and
            // the product implements IKeyRotationAware with a non-blank key.
            if (TekAnahtarlaDogrula(json, imza, PublicKeyHex)) return true;
            if (PublicKeyHexOverride != null) return false;
            string nextHex = (LicenseContext.Product as IKeyRotationAware)?.ServerPublicKeyHexNext;
            if (string.IsNullOrWhiteSpace(nextHex)) return false;
            return TekAnahtarlaDogrula(json, imza, nextHex);
        }

        private static bool TekAnahtarlaDogrula(byte[] json, byte[] imza, string publicKeyHex)
        {
            // 64 hex characters give the 32-byte Ed25519 public key. Any exception here goes to
            // the catch in Read.
            var anahtar = new Ed25519PublicKeyParameters(HexToBytes(publicKeyHex), 0);
            var dogrulayici = new Ed25519Signer();
            dogrulayici.Init(false, anahtar);
            dogrulayici.BlockUpdate(json, 0, json.Length);
            return dogrulayici.VerifySignature(imza);   // hatali imza false, istisna degil
        }

        private static string Str(JsonElement r, string ad)
        {
            JsonElement el;
            // Returns "" instead of null for a missing or non-string field, so callers can compare
            // without null checks.
            return r.TryGetProperty(ad, out el) && el.ValueKind == JsonValueKind.String ? el.GetString() : "";
        }

        private static int Int(JsonElement r, string ad, int varsayilan)
        {
            JsonElement el;
            int v;
            // A fraction or an out-of-range number gives the default; for example, "seats": 2.5
            // gives 1.
            return r.TryGetProperty(ad, out el) && el.TryGetInt32(out v) ? v : varsayilan;
        }

        private static DateTime Tarih(JsonElement r, string ad)
        {
            string s = Str(r, ad);
            if (string.IsNullOrEmpty(s)) return DateTime.MinValue;
            DateTime t;
            // AssumeUniversal treats a value without an offset as UTC, and AdjustToUniversal
            // converts one with an offset. For example, a time ending in +03:00 is shifted back
            // three hours.
            return DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out t) ? t : DateTime.MinValue;
        }

        internal static byte[] HexToBytes(string hex)
        {
            // Two hex digits make each byte, with either case accepted; for example, "0aFF" gives
            // 0x0A, 0xFF.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
            return b;
        }
    }
}
