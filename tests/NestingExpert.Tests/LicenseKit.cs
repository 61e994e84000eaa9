/*
 * Gives each test a fresh Ed25519 key pair, points LicenseBlobReader at its public key and
 * LicenseStore at a new temp folder, and signs license documents with the private key. Dispose
 * clears both static overrides and removes the folder. The assembly attribute turns off xunit
 * parallelization, because tests running at the same time would overwrite each other's static
 * overrides.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Calvedor.Licensing;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NestingExpert.Tests
{
    /// <summary>Test icin anahtar cifti, imzali belge ve gecici lisans klasoru. Urun anahtarlari
    /// kullanilmaz: belge yalniz PublicKeyHexOverride ile kabul edilir.</summary>
    internal sealed class LicenseKit : IDisposable
    {
        private readonly Ed25519PrivateKeyParameters _gizli;
        /// <summary>
        /// The N format gives 32 hex digits without hyphens, so each kit gets its own folder.
        /// </summary>
        public readonly string Klasor = Path.Combine(Path.GetTempPath(), "nex-lic-" + Guid.NewGuid().ToString("N"));

        public LicenseKit()
        {
            NestingExpert.AddIn.Licensing.NestingIdentity.Kur();
            var g = new Ed25519KeyPairGenerator();
            g.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var cift = g.GenerateKeyPair();
            _gizli = (Ed25519PrivateKeyParameters)cift.Private;
            // BitConverter writes hyphen-separated hex pairs; removing the hyphens leaves plain
            // uppercase hex.
            LicenseBlobReader.PublicKeyHexOverride =
                BitConverter.ToString(((Ed25519PublicKeyParameters)cift.Public).GetEncoded()).Replace("-", "");
            LicenseStore.TestKlasoru = Klasor;
        }

        /// <summary>Bu makineye ait, gecerli bir cevrimici belge; alanlar degistirilebilir.</summary>
        public string Belge(Action<System.Collections.Generic.Dictionary<string, object>> degistir = null)
        {
            // An iat one minute in the past, an exp 60 days ahead and this machine's fingerprint
            // make an unchanged document current and local.
            var alan = new System.Collections.Generic.Dictionary<string, object>
            {
                ["v"] = 2, ["product"] = "Nesting Expert", ["key_masked"] = "ABCD-****",
                ["activation_id"] = "ABCDEFGHJKLMNPQR", ["fingerprint"] = MachineFingerprint.Get(),
                ["mode"] = "online", ["iat"] = DateTime.UtcNow.AddMinutes(-1).ToString("o"),
                ["exp"] = DateTime.UtcNow.AddDays(60).ToString("o"),
            };
            // Changes are applied before serializing and signing, so an edited document still
            // carries a matching signature.
            degistir?.Invoke(alan);
            byte[] json = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(alan));
            var s = new Ed25519Signer();
            s.Init(true, _gizli);
            s.BlockUpdate(json, 0, json.Length);
            // The result has the form: base64 of the JSON bytes, a dot, then base64 of the
            // signature.
            return Convert.ToBase64String(json) + "." + Convert.ToBase64String(s.GenerateSignature());
        }

        /// <summary>Bir belgenin imzasi baska bir belgenin govdesine takilmis: imza tutmaz.</summary>
        public string Sahte() => Belge(a => a["seats"] = 99).Split('.')[0] + "." + Belge().Split('.')[1];

        public void Dispose()
        {
            LicenseBlobReader.PublicKeyHexOverride = null;
            LicenseStore.TestKlasoru = null;
            // Errors are ignored, for example when the folder was never created.
            try { Directory.Delete(Klasor, true); } catch { }
        }
    }
}
