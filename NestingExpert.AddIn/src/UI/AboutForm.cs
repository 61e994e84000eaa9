/*
 * Builds the About dialog in code. A scrolling column holds labels for name, tagline, version,
 * build, solver path and settings path, then two links, a license status row and an update status
 * line. A fixed bottom bar holds Close and a check-for-updates button. The license row reads
 * LicenseStore and Trial and is re-read after the license dialog closes. The update check runs
 * asynchronously and reports failure as text, and a link that cannot be opened raises a warning
 * box.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using NestingExpert.AddIn.Licensing;
using NestingExpert.AddIn.Update;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Calvedor.Licensing;
using Calvedor.Sw.Ui;

namespace NestingExpert.AddIn.UI
{
    /// <summary>Baglanti ve surum denetimi sorunlari metinde acikca bildirilir.</summary>
    public sealed class AboutForm : Form
    {
        private readonly Label _surumDurum = new Label();
        private readonly Button _denetle = new Button();
        private readonly LicenseStatusRow _lisans = new LicenseStatusRow();

        public AboutForm()
        {
            // Prepare is the constructor's first step and Apply its last, once every control is in
            // place; keep new controls between the two.
            DialogStyle.Prepare(this);
            Text = Product.WindowTitle(Loc.T("Win_About"));
            ClientSize = new Size(520, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            // Dikey akan satirlar; govde sigmazsa AutoScroll devreye girer, alt buton paneli
            // her zaman gorunur kalir.
            var icerik = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(28, 22, 20, 10),
                AutoScroll = true
            };
            // The last two Yazi arguments are top and bottom margins. Bottom values of 2 inside a
            // group and 16 or 18 between groups produce the visual grouping.
            icerik.Controls.Add(Yazi(Product.Name, UiFont.Hero, UiColor.Text, 0, 2));
            icerik.Controls.Add(Yazi(Product.Tagline,
                UiFont.Base, UiColor.Muted, 0, 16));
            icerik.Controls.Add(Yazi(Loc.F("Abt_Version", Product.Version), UiFont.Bold, UiColor.Text, 0, 2));
            icerik.Controls.Add(Yazi(Loc.F("Abt_Build", Product.BuildId), UiFont.Small, UiColor.Muted, 0, 16));
            // A null path from FindSolver shows the missing-solver text in bold error colour
            // instead of the path in small muted type.
            string yol = NestingExpert.Core.SolverProcess.FindSolver();
            icerik.Controls.Add(Yazi(Loc.F("Abt_Solver", yol ?? Loc.T("Abt_SolverMissing")),
                yol == null ? UiFont.Bold : UiFont.Small, yol == null ? UiColor.Error : UiColor.Muted, 0, 2));
            icerik.Controls.Add(Yazi(Loc.F("Abt_Settings", NestSettings.DefaultPath),
                UiFont.Small, UiColor.Muted, 0, 18));
            icerik.Controls.Add(Baglanti("https://www.cutplan.example", "https://www.cutplan.example"));
            icerik.Controls.Add(Baglanti("support@cutplan.example", "mailto:support@cutplan.example"));
            // Lisans satiri: durum cumlesi altinda Yonet, tiklaninca LicenseForm.
            _lisans.Margin = new Padding(0, 16, 0, 0);
            _lisans.StatusMaxWidth = 320;
            // After the modal license dialog closes, the row is re-read so that an activation or a
            // changed trial count shows at once.
            _lisans.ActionClicked += (s, e) =>
            {
                using (var f = new LicenseForm()) f.ShowDialog(this);
                LisansiTazele();
            };
            icerik.Controls.Add(_lisans);
            // First fill of the license row, before the form is shown.
            LisansiTazele();
            _surumDurum.AutoSize = true;
            _surumDurum.MaximumSize = new Size(460, 0);
            _surumDurum.ForeColor = UiColor.Muted;
            _surumDurum.Margin = new Padding(0, 14, 0, 0);
            _surumDurum.UseMnemonic = false;
            icerik.Controls.Add(_surumDurum);
            // The Fill panel is added before the Bottom panel, so WinForms docking lays out the
            // bottom bar first and the body takes only the remaining space; the reverse order
            // would let the body run under the buttons.
            Controls.Add(icerik);

            // The right-to-left flow puts the first added button, Close, at the right edge, with
            // the update button to its left.
            var alt = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 20, 10)
            };
            var kapat = new Button { Text = Loc.T("Btn_Close"), Width = 100, Height = 30, DialogResult = DialogResult.OK };
            alt.Controls.Add(kapat);
            _denetle.Text = Loc.T("Abt_CheckUpdates");
            _denetle.Width = 150;
            _denetle.Height = 30;
            // The handler awaits the check, so the UI thread stays responsive while the request
            // runs.
            _denetle.Click += async (s, e) => await SurumDenetle();
            alt.Controls.Add(_denetle);
            Controls.Add(alt);
            // Enter triggers Close, which ends the dialog with DialogResult.OK.
            AcceptButton = kapat;
            DialogStyle.Apply(this);
        }

        /// <summary>Lisans satirini yeniden okur: durum, dugme metni ve denemenin kalani.</summary>
        private void LisansiTazele()
        {
            // A licensed state wins, and the trial count is read only when the product is
            // unlicensed.
            if (LicenseStore.Current().Licensed)
            {
                _lisans.StatusText = Loc.T("Lic_Licensed");
                _lisans.StatusColor = UiColor.Ok;
                _lisans.ButtonText = Loc.T("Abt_ManageLicense");
                return;
            }
            TrialState d = Trial.Durum();
            if (d.Expired)
            {
                _lisans.StatusText = Loc.T("Lic_TrialOver");
                _lisans.StatusColor = UiColor.Error;
            }
            else
            {
                // Example: with 2 outputs used, the text is formatted with OutputsLeft 3 and
                // Trial.MaxOutputs 5.
                _lisans.StatusText = Loc.F("Gate_TrialLeft", d.OutputsLeft, Trial.MaxOutputs);
                _lisans.StatusColor = UiColor.Text;
            }
            _lisans.ButtonText = Loc.T("Abt_EnterLicense");
        }

        private static Label Yazi(string metin, Font font, Color renk, int ustBosluk, int altBosluk)
        {
            return new Label { Text = metin, Font = font, ForeColor = renk, AutoSize = true,
                MaximumSize = new Size(460, 0), UseMnemonic = false,
                Margin = new Padding(0, ustBosluk, 0, altBosluk) };
        }

        private async Task SurumDenetle()
        {
            // The button stays disabled while a check is pending, so clicks cannot start
            // overlapping checks. The finally block re-enables it even when the check throws.
            _denetle.Enabled = false;
            _surumDurum.ForeColor = UiColor.Muted;
            _surumDurum.Text = Loc.T("Abt_Checking");
            try
            {
                UpdateInfo info = await VersionChecker.CheckAsync();
                // A null result counts as a failed check and is shown in the warning colour.
                if (info == null)
                {
                    _surumDurum.ForeColor = UiColor.Warn;
                    _surumDurum.Text = Loc.T("Abt_CheckFailed");
                    return;
                }
                if (info.IsNewerThanCurrent)
                {
                    _surumDurum.ForeColor = UiColor.Ok;
                    _surumDurum.Text = Loc.F("Abt_UpdateAvailable", info.Latest);
                }
                else
                {
                    // The up-to-date text keeps the muted colour set at the start of the check.
                    _surumDurum.Text = Loc.T("Abt_UpToDate");
                }
            }
            finally
            {
                _denetle.Enabled = true;
            }
        }

        private static LinkLabel Baglanti(string metin, string url)
        {
            var bag = new LinkLabel { Text = metin, AutoSize = true, UseMnemonic = false,
                LinkColor = UiColor.Link, Margin = new Padding(0, 0, 0, 6) };
            bag.LinkClicked += (s, e) =>
            {
                // Start hands the web address or mailto target to the system. Any exception
                // becomes a warning that names the target and the error message.
                try { System.Diagnostics.Process.Start(url); }
                catch (Exception ex)
                {
                    // Acilamayan baglanti sessiz kalmaz, kullaniciya bildirilir.
                    MessageBox.Show(Loc.F("Msg_LinkFailed", url, ex.Message), Product.Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            return bag;
        }
    }
}
