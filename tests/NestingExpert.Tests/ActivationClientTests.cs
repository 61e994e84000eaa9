/*
 * Tests how ActivationClient turns server replies into outcomes and when its revalidation step
 * calls the server. Each test points the static TestApiBaseUrl at a YerelSunucu, whose lambda
 * gives a status and body for each request path y. The assertions expect Yollar to list the paths
 * that were requested. Licence blobs come from LicenseKit, and Dispose undoes both the address and
 * the kit.
 */
using System;
using System.IO;
using Calvedor.Licensing;
using Xunit;

namespace NestingExpert.Tests
{
    public class ActivationClientTests : IDisposable
    {
        private readonly LicenseKit _kit = new LicenseKit();

        public void Dispose()
        {
            // TestApiBaseUrl is static and shared with every other test class that sets it, so it
            // is cleared after each test.
            ActivationClient.TestApiBaseUrl = null;
            _kit.Dispose();
        }

        /// <summary>
        /// Each row gives the HTTP status, the reply body, the expected outcome and the expected
        /// ServerText. Only the two rows whose body has a detail field expect that text back. A 200
        /// whose body has no license_blob must count as BadResponse.
        /// </summary>
        [Theory]
        [InlineData(403, "{}", ActivationOutcome.NoSeat, null)]
        [InlineData(404, "{\"detail\":\"unknown\"}", ActivationOutcome.KeyNotFound, "unknown")]
        [InlineData(409, "{}", ActivationOutcome.Suspended, null)]
        [InlineData(429, "{}", ActivationOutcome.TooMany, null)]
        [InlineData(503, "bad gateway", ActivationOutcome.ServerDown, null)]
        [InlineData(400, "{\"detail\":\"key has a typo\"}", ActivationOutcome.ServerMessage, "key has a typo")]
        [InlineData(200, "{\"status\":\"ok\"}", ActivationOutcome.BadResponse, null)]
        public void StatusesMapToOutcomes(int durum, string govde, ActivationOutcome sonuc, string? metin)
        {
            using (var sunucu = new YerelSunucu(y => (durum, govde)))
            {
                ActivationClient.TestApiBaseUrl = sunucu.Adres;
                // The key is padded with spaces, yet the call must still reach /activate exactly
                // once, and HttpStatus must echo the server's status.
                var r = ActivationClient.Activate(" abcd-1234 ");
                Assert.Equal(sonuc, r.Outcome);
                Assert.Equal(metin, r.ServerText);
                Assert.Equal(durum, r.HttpStatus);
                Assert.Equal(new[] { "/activate" }, sunucu.Yollar);
            }
        }

        [Fact]
        public void ActivationReturnsTheBlobAndDeactivationNeedsOnlyASuccess()
        {
            string belge = _kit.Belge();
            // /activate gets the blob and any other path gets an empty 200 body, so Deactivate
            // passing shows that it needs nothing but a success status.
            using (var sunucu = new YerelSunucu(y => (200, y == "/activate" ? "{\"license_blob\":\"" + belge + "\"}" : "")))
            {
                ActivationClient.TestApiBaseUrl = sunucu.Adres;
                var r = ActivationClient.Activate("ABCD1234");
                Assert.True(r.Ok);
                Assert.Equal(belge, r.Blob);
                Assert.True(ActivationClient.Deactivate("ABCD1234").Ok);
            }
            // KapaliAdres is used after the server is gone; that address must map to NoNetwork
            // rather than to a server outcome.
            ActivationClient.TestApiBaseUrl = YerelSunucu.KapaliAdres();
            Assert.Equal(ActivationOutcome.NoNetwork, ActivationClient.Activate("ABCD1234").Outcome);
        }

        /// <summary>
        /// Rewrites license.meta beside LicenseStore.BlobPath so that the last validation looks
        /// gunOnce days old, while last_seen is now.
        /// </summary>
        static void DogrulamaTarihi(int gunOnce) =>
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(LicenseStore.BlobPath), "license.meta"),
                "{\"last_validated_utc\":\"" + DateTime.UtcNow.AddDays(-gunOnce).ToString("o") + "\",\"last_seen_utc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");

        [Fact]
        public async System.Threading.Tasks.Task RevalidationWaitsThreeDaysSkipsOfflineAndStoresAFreshBlob()
        {
            string taze = _kit.Belge(a => a["jti"] = "taze");
            using (var sunucu = new YerelSunucu(y => (200, "{\"license_blob\":\"" + taze + "\"}")))
            {
                ActivationClient.TestApiBaseUrl = sunucu.Adres;
                string eski = _kit.Belge(a => a["iat"] = DateTime.UtcNow.AddDays(-4).ToString("o"));
                Assert.True(LicenseStore.Kaydet(eski, out _));

                // At two days since validation, no request is expected.
                DogrulamaTarihi(2);
                await ActivationClient.DogrulamaGerekiyorsaAsync();
                Assert.Empty(sunucu.Yollar);

                // At four days, exactly one /validate is expected, and the reply's blob (jti
                // "taze") replaces the stored one with its validation age reset to 0.
                DogrulamaTarihi(4);
                await ActivationClient.DogrulamaGerekiyorsaAsync();
                Assert.Equal(new[] { "/validate" }, sunucu.Yollar);
                Assert.Equal("taze", LicenseStore.Current().Blob.Jti);
                Assert.Equal(0, LicenseStore.Current().DaysSinceValidation);

                LicenseStore.Sil();
                // A blob in offline mode is not revalidated even at 30 days, so Yollar keeps only
                // the earlier /validate.
                Assert.True(LicenseStore.Kaydet(_kit.Belge(a => { a["mode"] = "offline"; a["iat"] = DateTime.UtcNow.ToString("o"); }), out _));
                DogrulamaTarihi(30);
                await ActivationClient.DogrulamaGerekiyorsaAsync();
                Assert.Single(sunucu.Yollar);
            }
        }
    }
}
