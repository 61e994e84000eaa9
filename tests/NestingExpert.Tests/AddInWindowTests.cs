/*
 * Drives the add-in's WinForms windows and the trial counter without a user. Each window is shown,
 * its controls are found by type through Ortam.Denetimler, and their texts are compared with Loc
 * strings, which the constructor fixes to English. xUnit builds the class anew for each test, so
 * every test starts after Ortam.Hazirla and a fresh Ortam.YeniSayac. Dispose clears the static
 * test URLs for the version check and activation. TrialTests covers the output gate, the count
 * kept in a local and a common trial.dat, and the takeover of a legacy usage.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calvedor.Licensing;
using NestingExpert.AddIn;
using NestingExpert.AddIn.Licensing;
using NestingExpert.AddIn.Update;
using NestingExpert.AddIn.UI;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Xunit;

namespace NestingExpert.Tests
{
    public class AddInWindowTests : IDisposable
    {
        private readonly LicenseKit _kit = new LicenseKit();

        public AddInWindowTests()
        {
            Ortam.Hazirla();
            Ortam.YeniSayac();
            // Expected texts come from Loc.T and Loc.F, so the language must be set before any
            // window builds its labels.
            Loc.Set(Loc.Lang.English);
        }

        public void Dispose()
        {
            _kit.Dispose();
            VersionChecker.TestUrl = null;
            ActivationClient.TestApiBaseUrl = null;
        }

        [Fact]
        public void SettingsWindowShowsTheSavedSettingsAndSavesThemBack()
        {
            // Saved before the form opens, so SettingsForm must load the margin of 12 from disk.
            var ayar = new NestSettings { Cutting = MachinePresets.For(CuttingMethod.Laser) };
            ayar.Cutting.MarginLeftMm = 12;
            ayar.Save();
            using (var f = new SettingsForm())
            {
                f.Show();
                var panel = Ortam.Denetimler<CuttingPanel>(f).Single();
                Assert.Equal(CuttingMethod.Laser, panel.Value.Method);
                Assert.Equal(12, panel.Value.MarginLeftMm);
                // The language box is the only ComboBox with three items. It shows Auto because no
                // language was set in the saved settings.
                var dil = Ortam.Denetimler<ComboBox>(f).Single(c => c.Items.Count == 3);
                Assert.Equal((int)Loc.Lang.Auto, dil.SelectedIndex);

                // After the plasma preset is put in the panel and Save is clicked, the reload must
                // have no LoadNote, the plasma method and that preset's left margin of 15.
                panel.Value = MachinePresets.For(CuttingMethod.Plasma);
                Ortam.Denetimler<Button>(f).Single(b => b.Text == Loc.T("Btn_Save")).PerformClick();
            }
            var geri = NestSettings.Load();
            Assert.Null(geri.LoadNote);
            Assert.Equal(CuttingMethod.Plasma, geri.Cutting.Method);
            Assert.Equal(15, geri.Cutting.MarginLeftMm);
        }

        [Fact]
        public void AboutWindowShowsVersionTrialAndTheUpdateCheck()
        {
            // Two servers answer the version check, one with a newer version and one with the
            // current one. KapaliAdres adds a failing third case.
            using (var yeni = new YerelSunucu(y => (200, "{\"latest\":\"99.0.0\"}")))
            using (var ayni = new YerelSunucu(y => (200, "{\"latest\":\"" + Product.Version + "\"}")))
            using (var f = new AboutForm())
            {
                f.Show();
                var yazilar = Ortam.Denetimler<Label>(f).Select(l => l.Text).ToList();
                Assert.Contains(Loc.F("Abt_Version", Product.Version), yazilar);
                // Expects the full 5 of 5 because the constructor started a new counter.
                Assert.Contains(Loc.F("Gate_TrialLeft", 5, 5), yazilar);
                Assert.Contains(Loc.F("Abt_Settings", NestSettings.DefaultPath), yazilar);

                // SetSynchronizationContext changes the current thread for any later test that
                // runs on it, so the previous context is put back in finally.
                var onceki = System.Threading.SynchronizationContext.Current;
                System.Threading.SynchronizationContext.SetSynchronizationContext(new PencereBaglami(f));
                try
                {
                    var denetle = Ortam.Denetimler<Button>(f).Single(b => b.Text == Loc.T("Abt_CheckUpdates"));
                    foreach (var (adres, beklenen) in new[] { (yeni.Adres, Loc.F("Abt_UpdateAvailable", "99.0.0")),
                        (ayni.Adres, Loc.T("Abt_UpToDate")), (YerelSunucu.KapaliAdres(), Loc.T("Abt_CheckFailed")) })
                    {
                        VersionChecker.TestUrl = adres;
                        denetle.PerformClick();
                        // Both conditions must hold before Bekle gives up: the button is enabled
                        // again and the expected label is shown. beklenen doubles as the failure
                        // message that names the case.
                        Assert.True(Ortam.Bekle(() => denetle.Enabled && Ortam.Denetimler<Label>(f).Any(l => l.Text == beklenen)), beklenen);
                    }
                }
                finally { System.Threading.SynchronizationContext.SetSynchronizationContext(onceki); }
            }
        }

        /// <summary>Denetimin devamini pencerenin kendi kuyruguna koyar, uygulamadaki UI is parcacigi gibi.
        /// (Mono'nun WindowsFormsSynchronizationContext'i ilk kullanan is parcacigina baglidir; xunit
        /// testleri farkli is parcaciklarinda kosabilir.)</summary>
        private sealed class PencereBaglami : System.Threading.SynchronizationContext
        {
            private readonly Control _pencere;
            public PencereBaglami(Control pencere) { _pencere = pencere; }
            /// <summary>
            /// Only Post is overridden: BeginInvoke queues the callback on the window's message
            /// loop rather than running it on the posting thread.
            /// </summary>
            public override void Post(System.Threading.SendOrPostCallback d, object state) => _pencere.BeginInvoke(d, state);
        }

        [Fact]
        public void NestWindowShowsTheJobAndTheSettings()
        {
            var job = new NestJob
            {
                Name = "deneme",
                Parts =
                {
                    new NestPart { Id = 0, Name = "kapak", Quantity = 4, Material = "DKP", ThicknessMm = 2,
                                   OuterContour = { new Point2(0, 0), new Point2(100, 0), new Point2(100, 50), new Point2(0, 50) } },
                    new NestPart { Id = 1, Name = "ayak", Quantity = 2, Material = "DKP", ThicknessMm = 2,
                                   OuterContour = { new Point2(0, 0), new Point2(30, 0), new Point2(30, 200), new Point2(0, 200) } },
                },
            };
            var ayar = new NestSettings { Cutting = MachinePresets.For(CuttingMethod.Waterjet) };
            using (var d = new NestDialog(job, ayar))
            {
                d.Show();
                // The two grids are told apart by AllowUserToAddRows. The sheets grid has it on,
                // which is also why it has one row more than ayar.Sheets.
                var parcalar = Ortam.Denetimler<DataGridView>(d).Single(g => !g.AllowUserToAddRows);
                Assert.Equal(new object[] { "kapak", "ayak" }, parcalar.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value));
                Assert.Equal(4, parcalar.Rows[0].Cells[2].Value);
                var levhalar = Ortam.Denetimler<DataGridView>(d).Single(g => g.AllowUserToAddRows);
                Assert.Equal("3050x2050", levhalar.Rows[0].Cells[0].Value);
                Assert.Equal(ayar.Sheets.Count + 1, levhalar.Rows.Count);
                Assert.Equal(CuttingMethod.Waterjet, Ortam.Denetimler<CuttingPanel>(d).Single().Value.Method);
                // Nothing has been nested yet, so the status label shows Lbl_NotRun.
                Assert.Contains(Ortam.Denetimler<Label>(d), l => l.Text == Loc.T("Lbl_NotRun"));
            }
        }

        [Fact]
        public void LicenceWindowShowsTheTrialAndTheServersRefusal()
        {
            // Every key is refused with 404, which the form must show as Lic_KeyNotFound.
            using (var sunucu = new YerelSunucu(y => (404, "{\"detail\":\"unknown key\"}")))
            using (var f = new LicenseForm())
            {
                ActivationClient.TestApiBaseUrl = sunucu.Adres;
                f.Show();
                Assert.Contains(Ortam.Denetimler<Label>(f), l => l.Text == Loc.F("Gate_TrialLeft", 5, 5));

                f._anahtar.Text = "abcd-1234-efgh";
                f.Etkinlestir();
                Assert.Equal(Loc.T("Lic_KeyNotFound"), f._sonuc.Text);
                Assert.Equal(new[] { "/activate" }, sunucu.Yollar);

                // A six-character key is rejected as too short before any request, so Yollar still
                // holds only the first /activate.
                f._anahtar.Text = "abc123";
                f.Etkinlestir();
                Assert.Equal(Loc.T("Lic_KeyTooShort"), f._sonuc.Text);
                Assert.Single(sunucu.Yollar);
            }
        }

        [Fact]
        public void LicenceFileIsStoredOnlyWhenItsSignatureHolds()
        {
            string dosya = Path.Combine(Ortam.Hazirla(), "nex.lic");
            using (var f = new LicenseForm())
            {
                // A licence file made of a comment line and a blob from _kit.Sahte must be refused
                // for its signature ("imza"), and nothing may be written to BlobPath.
                File.WriteAllText(dosya, "# Nesting Expert licence\n" + _kit.Sahte() + "\n");
                f.LisansDosyasiYukle(dosya);
                Assert.Equal(Loc.F("Lic_Refused", "imza"), f._sonuc.Text);
                Assert.False(File.Exists(LicenseStore.BlobPath));

                File.WriteAllText(dosya, _kit.Belge());
                f.LisansDosyasiYukle(dosya);
                Assert.Equal(Loc.T("Lic_Loaded"), f._sonuc.Text);
                Assert.Contains(Ortam.Denetimler<Label>(f), l => l.Text == Loc.F("Lic_LicensedId", "ABCD-EFGH-JKLM-NPQR"));
            }
        }
    }

    /// <summary>
    /// Each test gets its own counter from Ortam.YeniSayac; the LicenseKit used for blobs is
    /// disposed afterwards.
    /// </summary>
    public class TrialTests : IDisposable
    {
        private readonly LicenseKit _kit = new LicenseKit();
        public void Dispose() => _kit.Dispose();

        [Fact]
        public void FiveOutputsThenRefusalAndALicensedInstallIsNeverCounted()
        {
            var sayac = Ortam.YeniSayac();
            // Runs Trial.MaxOutputs rounds of check-then-record. The next check must fail with
            // reason "count", and Used must then be 5.
            for (int i = 0; i < Trial.MaxOutputs; i++)
            {
                Assert.True(Gate.CiktiAlabilir(out _));
                Gate.CiktiYazildi();
            }
            Assert.False(Gate.CiktiAlabilir(out var neden));
            Assert.Equal("count", neden);
            Assert.Equal(5, sayac.Used);

            // Once a licence is stored, recording an output must leave a new counter at 0.
            sayac = Ortam.YeniSayac();
            Assert.True(LicenseStore.Kaydet(_kit.Belge(), out _));
            Gate.CiktiYazildi();
            Assert.Equal(0, sayac.Used);
        }

        [Fact]
        public void ADeletedStoreGivesNothingBackAndAnUnreadableOneCountsAsSpent()
        {
            // k is the counter's folder. The second output writes both stores and leaves 2 used
            // and 3 remaining.
            var sayac = Ortam.YeniSayac(out string k);
            sayac.RecordSuccessfulOutput();
            var r = sayac.RecordSuccessfulOutput();
            Assert.True(r.Advanced);
            Assert.Equal(2, r.Used);
            Assert.Equal(2, r.StoresWritten);
            Assert.Equal(3, r.Remaining);

            // Deleting the local copy keeps Used at 2 from the common copy. An unreadable common
            // copy ("used=two") counts as all 5 spent, and Diagnose reports that store as 5.
            File.Delete(Path.Combine(k, "local", "trial.dat"));
            Assert.Equal(2, sayac.Used);
            File.WriteAllText(Path.Combine(k, "common", "trial.dat"), "used=two");
            Assert.Equal(5, sayac.Used);
            Assert.Contains("common/trial.dat: 5", sayac.Diagnose());
        }

        [Fact]
        public void ALegacyCountIsTakenOverAndPurged()
        {
            // usage.json in a fresh folder holds 3 outputs. YeniSayac must take them over as
            // used=3 in local trial.dat and delete the old file, so the next output gives 4, and
            // tani must stay empty.
            string eski = Path.Combine(Ortam.Hazirla(), "legacy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(eski);
            File.WriteAllText(Path.Combine(eski, "usage.json"), "{\"outputs\": 3}");
            var tani = new List<string>();

            var sayac = Ortam.YeniSayac(out string k, eski, tani);
            Assert.False(File.Exists(Path.Combine(eski, "usage.json")));
            Assert.Equal(3, sayac.Used);
            Assert.Equal("used=3", File.ReadAllText(Path.Combine(k, "local", "trial.dat")));
            Assert.Equal(4, sayac.RecordSuccessfulOutput().Used);
            Assert.Empty(tani);
        }
    }
}
