/*
 * Checks LicenseBlobReader and LicenseStore against documents signed by LicenseKit. Every test
 * opens its own kit, so the key and the store folder are fresh and are removed at the end.
 * Refusals are checked by their reason strings, and Current is given explicit times to test its
 * day counting.
 */
using System;
using System.IO;
using Calvedor.Licensing;
using Xunit;

namespace NestingExpert.Tests
{
    public class LicenseBlobTests
    {
        [Fact]
        public void ReadsSignedBlobAndRefusesForgedOtherProductOrNewerVersion()
        {
            using (var kit = new LicenseKit())
            {
                var b = LicenseBlobReader.Read(kit.Belge(), out var neden);
                Assert.Null(neden);
                // The 16-character activation id is shown as four groups of four joined by
                // hyphens.
                Assert.Equal("ABCD-EFGH-JKLM-NPQR", b.ActivationIdDisplay);

                Assert.Null(LicenseBlobReader.Read(kit.Sahte(), out neden));
                Assert.Equal("imza", neden);

                Assert.Null(LicenseBlobReader.Read(kit.Belge(a => a["product"] = "GLB Expert"), out neden));
                Assert.Equal("urun", neden);
                Assert.Null(LicenseBlobReader.Read(kit.Belge(a => a["v"] = 3), out neden));
                Assert.Equal("surum", neden);
                // The string abc has no dot separating a body from a signature.
                Assert.Null(LicenseBlobReader.Read("abc", out neden));
                Assert.Equal("bicim", neden);
            }
        }
    }

    public class LicenseStoreTests
    {
        [Fact]
        public void StoresOnlyBlobsForThisMachineAndNeverAnOlderOne()
        {
            using (var kit = new LicenseKit())
            {
                Assert.False(LicenseStore.Kaydet(kit.Belge(a => a["fingerprint"] = "0000000000000000"), out var neden));
                Assert.Equal("baska makine", neden);
                // A refused document writes nothing to BlobPath.
                Assert.False(File.Exists(LicenseStore.BlobPath));

                Assert.True(LicenseStore.Kaydet(kit.Belge(), out neden), neden);
                Assert.True(LicenseStore.Current().Licensed);
                // A document whose iat is five days earlier than the stored one's is refused.
                Assert.False(LicenseStore.Kaydet(kit.Belge(a => a["iat"] = DateTime.UtcNow.AddDays(-5).ToString("o")), out neden));
                Assert.Equal("daha eski belge", neden);

                LicenseStore.Sil();
                Assert.Equal("yok", LicenseStore.Current().Reason);
            }
        }

        [Fact]
        public void ClockRollbackAndStalenessUseTheRememberedDates()
        {
            using (var kit = new LicenseKit())
            {
                Assert.True(LicenseStore.Kaydet(kit.Belge(a => a["exp"] = DateTime.UtcNow.AddDays(20).ToString("o")), out _));
                var simdi = DateTime.UtcNow;

                // 10 gun sonra: dogrulamasiz gun sayilir, uyari (7 gun) baslar.
                var d = LicenseStore.Current(simdi.AddDays(10));
                Assert.Equal(10, d.DaysSinceValidation);
                Assert.True(d.ShouldWarn);
                Assert.False(d.Stale);

                // Saat geri alindi: son gorulen tarih (10. gun) esas alinir.
                d = LicenseStore.Current(simdi.AddDays(1));
                Assert.True(d.ClockAnomaly);
                Assert.Equal(10, d.DaysSinceValidation);

                // 90 gun sonra: belge suresi gecti; son gorulen en fazla dogrulama + 30 gun ilerler.
                d = LicenseStore.Current(simdi.AddDays(90));
                Assert.True(d.Stale);
                Assert.Equal(90, d.DaysSinceValidation);
                // Rounding to whole days absorbs the small gap between simdi and the stored
                // validation moment.
                Assert.Equal(LicenseStore.StaleAfterDays, (int)Math.Round((LicenseStore.MetaOku().LastSeenUtc - simdi).TotalDays));
            }
        }
    }
}
