/*
 * Settings dialog that loads NestSettings once, edits cutting parameters in a CuttingPanel and the
 * interface language in a drop-down, and writes both back on Save. A reset button replaces the
 * cutting values with the machine preset for the method currently selected in the panel. If saving
 * fails, the language change is undone in memory, the error is shown and the dialog stays open. If
 * it succeeds, a changed language is passed to Loc.Set and the user is told to restart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Calvedor.Sw.Ui;

namespace NestingExpert.AddIn.UI
{
    public sealed class SettingsForm : Form
    {
        private readonly NestSettings _ayar;
        private readonly CuttingPanel _kesim = new CuttingPanel { Dock = DockStyle.Fill };
        private readonly ComboBox _dil = new ComboBox
        { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };

        public SettingsForm()
        {
            DialogStyle.Prepare(this);
            _ayar = NestSettings.Load();
            Text = Product.WindowTitle(Loc.T("Win_Settings"));
            Size = new Size(700, 800);
            MinimumSize = new Size(660, 580);
            BackColor = Color.White;

            _kesim.Value = _ayar.Cutting;
            // The Fill panel is added before the Top and Bottom bars, so docking places the bars
            // first and the panel takes the remaining space.
            Controls.Add(_kesim);

            // Items are added as Auto, English, Turkish so that casting the stored language to an
            // index selects the matching item. This relies on those members being 0, 1 and 2; any
            // other value makes the SelectedIndex assignment throw.
            _dil.Items.AddRange(new object[] {
                new DilOge(Loc.Lang.Auto, Loc.T("Lang_Auto")),
                new DilOge(Loc.Lang.English, Loc.T("Lang_En")),
                new DilOge(Loc.Lang.Turkish, Loc.T("Lang_Tr")) });
            _dil.SelectedIndex = (int)_ayar.Language;
            var satirDil = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40,
                WrapContents = false, Padding = new Padding(12, 8, 0, 0),
                BackColor = Color.FromArgb(250, 249, 246) };
            satirDil.Controls.Add(new Label { Text = Loc.T("Fld_Language"), AutoSize = true,
                Margin = new Padding(0, 6, 8, 0) });
            satirDil.Controls.Add(_dil);
            Controls.Add(satirDil);

            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52,
                FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 10, 12, 10) };
            var kaydet = new Button { Text = Loc.T("Btn_Save"), Width = 110, Height = 30,
                DialogResult = DialogResult.OK };
            var iptal = new Button { Text = Loc.T("Btn_Cancel"), Width = 90, Height = 30,
                DialogResult = DialogResult.Cancel };
            var presetSifirla = new Button { Text = Loc.T("Btn_ResetPreset"),
                Width = 200, Height = 30, AutoSize = true };
            // In the right-to-left flow, Save sits at the right edge, Cancel to its left, and the
            // reset button furthest left.
            alt.Controls.Add(kaydet);
            alt.Controls.Add(iptal);
            alt.Controls.Add(presetSifirla);
            Controls.Add(alt);
            AcceptButton = kaydet;
            // Enter maps to Save and Escape to Cancel.
            CancelButton = iptal;

            presetSifirla.Click += (s, e) =>
            {
                // Only the panel changes here; the settings object is untouched until Save.
                _kesim.Value = MachinePresets.For(_kesim.Value.Method);
            };

            kaydet.Click += (s, e) =>
            {
                // Cutting is copied into the settings before Save and is not restored if Save
                // throws, so the edited values stay in the in-memory object.
                _ayar.Cutting = _kesim.Value;
                Loc.Lang yeni = ((DilOge)_dil.SelectedItem).Deger;
                bool degisti = yeni != _ayar.Language;
                Loc.Lang eski = _ayar.Language;
                _ayar.Language = yeni;
                try { _ayar.Save(); }
                catch (Exception ex)
                {
                    // The old language goes back, so that a later Save still sees the change.
                    _ayar.Language = eski;
                    MessageBox.Show(Loc.F("Msg_SettingsSaveFailed", ex.Message), Product.Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Setting DialogResult to None cancels the close that the button's OK result
                    // would cause, leaving the form open for a retry.
                    DialogResult = DialogResult.None;
                    return;
                }
                if (degisti)
                {
                    // Statik sozluk yalniz acilista secilir — anlik gecis yok, uyar.
                    Loc.Set(yeni);
                    MessageBox.Show(Loc.T("Msg_LangRestart"), Product.Caption,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };

            // Called after the size and minimum are set, so both are clipped to the working area
            // of the current screen.
            WindowFit.Resizable(this);
            DialogStyle.Apply(this);
        }

        private sealed class DilOge
        {
            public readonly Loc.Lang Deger;
            private readonly string _ad;
            public DilOge(Loc.Lang d, string ad) { Deger = d; _ad = ad; }
            public override string ToString() { return _ad; }
        }
    }
}
