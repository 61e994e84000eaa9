/*
 * Builds the licence dialog and connects its four actions: key activation, key return, saving an
 * offline request file and loading a returned licence file. Every action writes its outcome to the
 * result label through Sonuc and then calls DurumuTazele, so the bold status line always shows
 * what LicenseStore and the trial hold after the action. Construction follows the order
 * DialogStyle requires: Prepare first, then the controls, then Apply last.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NestingExpert.AddIn.Commands;
using NestingExpert.AddIn.Licensing;
using NestingExpert.Core.Localization;
using Calvedor.Licensing;
using Calvedor.Sw.Ui;

namespace NestingExpert.AddIn.UI
{
    /// <summary>Lisans penceresi: durum, anahtarla etkinlestirme ve iade, cevrimdisi istek
    /// dosyasi ve geri gelen lisans dosyasinin yuklenmesi.</summary>
    public sealed class LicenseForm : Form
    {
        private readonly Label _durum = new Label();
        internal readonly TextBox _anahtar = new TextBox { Width = 300 };
        internal readonly Label _sonuc = new Label();

        public LicenseForm()
        {
            // This must come before any control is added, because it suspends layout until Apply
            // at the end of the constructor.
            DialogStyle.Prepare(this);
            Text = Product.WindowTitle(Loc.T("Win_License"));
            ClientSize = new Size(520, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            var icerik = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(28, 22, 20, 10),
                AutoScroll = true
            };
            _durum.AutoSize = true;
            // This caps the width for wrapping: the client width of 520 minus the panel padding of
            // 28 and 20 leaves 472, so 460 fits without horizontal scrolling.
            _durum.MaximumSize = new Size(460, 0);
            _durum.Font = UiFont.Bold;
            _durum.Margin = new Padding(0, 0, 0, 16);
            icerik.Controls.Add(_durum);
            icerik.Controls.Add(new Label { Text = Loc.T("Lic_KeyLabel"), AutoSize = true, Margin = new Padding(0, 0, 0, 4) });
            icerik.Controls.Add(_anahtar);

            var anahtarDugmeleri = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 8, 0, 8) };
            anahtarDugmeleri.Controls.Add(Dugme("Btn_Activate", Etkinlestir));
            anahtarDugmeleri.Controls.Add(Dugme("Btn_Deactivate", IadeEt));
            icerik.Controls.Add(anahtarDugmeleri);

            // Sunucuya ulasilamayan makinede: istek dosyasi gider, lisans dosyasi geri gelir.
            var dosyaDugmeleri = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            dosyaDugmeleri.Controls.Add(Dugme("Btn_OfflineRequest", IstekKaydet));
            dosyaDugmeleri.Controls.Add(Dugme("Btn_LoadLicense", LisansDosyasiSec));
            icerik.Controls.Add(dosyaDugmeleri);

            _sonuc.AutoSize = true;
            _sonuc.MaximumSize = new Size(460, 0);
            _sonuc.UseMnemonic = false;
            icerik.Controls.Add(_sonuc);
            // The Fill panel is added before the bottom bar, so docking places the bar at the
            // bottom and the content takes the space that remains.
            Controls.Add(icerik);

            var alt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 20, 10)
            };
            // Because of DialogResult.OK, a click closes the dialog when it is shown modally,
            // without a handler.
            var kapat = new Button { Text = Loc.T("Btn_Close"), Width = 100, Height = 30, DialogResult = DialogResult.OK };
            alt.Controls.Add(kapat);
            Controls.Add(alt);
            // As the CancelButton, this button is also triggered by Esc.
            CancelButton = kapat;

            // The status text is filled in while layout is still suspended, so the single layout
            // pass in Apply already sizes it.
            DurumuTazele();
            DialogStyle.Apply(this);
        }

        /// <summary>Lisansliysa etkinlestirme kimligi; degilse denemenin kalani ya da bittigi.</summary>
        private void DurumuTazele()
        {
            LicenseState lisans = LicenseStore.Current();
            if (lisans.Licensed)
            {
                _durum.Text = Loc.F("Lic_LicensedId", lisans.Blob.ActivationIdDisplay);
                _durum.ForeColor = UiColor.Ok;
                return;
            }
            TrialState d = Trial.Durum();
            // Outside a licence, only Expired decides between the two texts; otherwise the label
            // shows the remaining outputs against Trial.MaxOutputs.
            _durum.Text = d.Expired ? Loc.T("Lic_TrialOver") : Loc.F("Gate_TrialLeft", d.OutputsLeft, Trial.MaxOutputs);
            _durum.ForeColor = d.Expired ? UiColor.Error : UiColor.Text;
        }

        /// <summary>Anahtarla etkinlestirir; gelen belge ancak depo kabul ederse yazilir.</summary>
        internal void Etkinlestir()
        {
            ActivationResult r;
            // Activate runs synchronously on the UI thread; the using block restores the cursor as
            // soon as the call returns or throws.
            using (new WaitCursor()) r = ActivationClient.Activate(_anahtar.Text);
            // A result the server accepted but LicenseStore.Kaydet refuses is reported in red with
            // the store's reason. Every other case takes LicenseText.For, coloured by r.Ok.
            if (r.Ok && !LicenseStore.Kaydet(r.Blob, out string neden)) Sonuc(Loc.F("Lic_Refused", neden), false);
            else Sonuc(LicenseText.For(r), r.Ok);
            DurumuTazele();
        }

        /// <summary>Anahtari sunucuya iade eder, sonra bu makinedeki belgeyi siler.</summary>
        internal void IadeEt()
        {
            ActivationResult r;
            using (new WaitCursor()) r = ActivationClient.Deactivate(_anahtar.Text);
            if (r.Ok)
            {
                // The local document is deleted only after the server has confirmed the return; on
                // any failure it stays in place.
                LicenseStore.Sil();
                Sonuc(Loc.T("Lic_Deactivated"), true);
            }
            else Sonuc(LicenseText.For(r), false);
            DurumuTazele();
        }

        private void IstekKaydet()
        {
            using (var d = new SaveFileDialog { Filter = Loc.T("Lic_RequestFilter") + " (*.req)|*.req", DefaultExt = ".req",
                                                FileName = Environment.MachineName + ".req" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The request is built from whatever is currently in the key box; a write
                    // error is shown in red by the catch below.
                    File.WriteAllText(d.FileName, OfflineRequest.DosyaMetni(_anahtar.Text));
                    Sonuc(Loc.F("Lic_RequestSaved", d.FileName), true);
                }
                catch (Exception ex) { Sonuc(ex.Message, false); }
            }
        }

        private void LisansDosyasiSec()
        {
            // Two filter entries: licence files (*.lic and *.txt) and all files.
            using (var d = new OpenFileDialog { Filter = Loc.T("Lic_FileFilter") + " (*.lic;*.txt)|*.lic;*.txt|*.*|*.*" })
                if (d.ShowDialog(this) == DialogResult.OK) LisansDosyasiYukle(d.FileName);
        }

        /// <summary>Geri gelen lisans dosyasini depoya verir; reddedilirse nedeni gosterilir.</summary>
        internal void LisansDosyasiYukle(string yol)
        {
            string neden;
            bool tamam;
            // The read, the body extraction and the store call share one try. Any exception
            // becomes a refusal that uses its message as the reason, so a single message line
            // covers every failure.
            try { tamam = LicenseStore.Kaydet(OfflineRequest.GovdeyiAyikla(File.ReadAllText(yol)), out neden); }
            catch (Exception ex) { tamam = false; neden = ex.Message; }
            Sonuc(tamam ? Loc.T("Lic_Loaded") : Loc.F("Lic_Refused", neden), tamam);
            DurumuTazele();
        }

        /// <summary>
        /// This sets only the result line; the status line above is refreshed separately by
        /// DurumuTazele.
        /// </summary>
        private void Sonuc(string metin, bool basarili)
        {
            _sonuc.Text = metin;
            _sonuc.ForeColor = basarili ? UiColor.Ok : UiColor.Error;
        }

        private static Button Dugme(string anahtar, Action islem)
        {
            var b = new Button { Text = Loc.T(anahtar), AutoSize = true, Height = 30, Margin = new Padding(0, 0, 8, 0) };
            // The handler ignores the sender and the event arguments and simply runs the given
            // action.
            b.Click += (s, e) => islem();
            return b;
        }
    }
}
