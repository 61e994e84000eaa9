/*
 * Edits a CuttingSettings in a WinForms control. It has grouped rows of numeric boxes, a method
 * combo and rotation and bridge checkboxes inside a scrollable content panel, with a fixed issues
 * strip docked at the bottom. The Value setter writes the controls while _yukleniyor suppresses
 * change handling, then runs Denetle. User edits go through Dokun, which re-validates and raises
 * Changed. Denetle reads the settings twice, validates one copy, highlights numeric boxes whose
 * value validation would alter, and lists the validation notes in the strip. Mouse wheel over
 * numeric and combo boxes scrolls the content instead of changing values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Calvedor.Sw.Ui;

namespace NestingExpert.AddIn.UI
{
    /// <summary>
    /// Kesim ayarları paneli: yöntem, boşluklar, kenar payları, dönüşler ve köprüler.
    /// Doğrulamanın değiştireceği alanlar işaretlenir, sorunlar alttaki şeritte listelenir.
    /// </summary>
    public sealed class CuttingPanel : UserControl
    {
        // Alttaki sorunlar şeridinin adı.
        public const string SeritAdi = "SeritDenetim";
        /// <summary>
        /// Raised only for user edits, never while the Value setter is loading; it fires after
        /// Denetle has refreshed the markings and notes.
        /// </summary>
        public event EventHandler? Changed;

        /// <summary>
        /// True while the Value setter writes controls; Dokun and MethodChanged check it so those
        /// writes neither validate per field, raise Changed nor ask about a preset.
        /// </summary>
        private bool _yukleniyor;
        private static readonly Color Uyari = UiColor.WarnFill;
        private readonly ComboBox _method = new();
        private readonly Label _methodInfo = new();
        /// <summary>
        /// Num gives one decimal place when the step is below 1, so tool and gap boxes show values
        /// like 2.5 while margins and bridge count show whole numbers.
        /// </summary>
        private readonly NumericUpDown _tool = Num(0, 50, 0.1m);
        private readonly NumericUpDown _gapX = Num(0, 200, 0.5m);
        private readonly NumericUpDown _gapY = Num(0, 200, 0.5m);
        private readonly NumericUpDown _mL = Num(0, 300, 1), _mR = Num(0, 300, 1),
                                       _mB = Num(0, 300, 1), _mT = Num(0, 300, 1);
        private readonly CheckBox _rot90 = new() { Text = "90°", AutoSize = true };
        private readonly CheckBox _rot180 = new() { Text = "180°", AutoSize = true };
        private readonly CheckBox _bridges = new() { Text = Loc.T("Fld_Bridges"), AutoSize = true  };
        private readonly NumericUpDown _bridgeW = Num(0.5m, 50, 0.5m);
        private readonly NumericUpDown _bridgeN = Num(1, 12, 1);
        /// <summary>
        /// Fixed-size label filling the strip, so a long note list stays inside the 72-pixel strip
        /// instead of resizing it.
        /// </summary>
        private readonly Label _notes = new() { AutoSize = false  };
        /// <summary>
        /// Hosts every group; Kaydir scrolls it by moving its AutoScrollPosition.
        /// </summary>
        private readonly Panel _icerik = new() { Dock = DockStyle.Fill, AutoScroll = true  };

        public CuttingPanel()
        {
            Padding = new Padding(12);
            AutoScroll = false;   // şerit (SeritAdi) aşağıda sabit durur
            BackColor = Color.White;
            Font = UiFont.Base;
            ForeColor = UiColor.Text;

            var root = new TableLayoutPanel
            {
                // DockStyle.Top: Fill olsaydı içerik paneli hiç kaydırmazdı.
                Dock = DockStyle.Top, ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0, 0, 0, 16)
            };

            foreach (CuttingMethod m in Enum.GetValues(typeof(CuttingMethod))) _method.Items.Add(m);
            _method.DropDownStyle = ComboBoxStyle.DropDownList;
            _method.Width = 200;
            // The items are the enum values themselves, so SelectedItem casts straight back to
            // CuttingMethod; no selection is made here, so the first selection normally comes from
            // the Value setter with _yukleniyor set.
            _method.SelectedIndexChanged += MethodChanged;
            _methodInfo.AutoSize = true;
            _methodInfo.MaximumSize = new Size(560, 0);
            _methodInfo.ForeColor = UiColor.Muted;

            root.Controls.Add(Group(Loc.T("Grp_Machine"), Rows(
                Row(Loc.T("Fld_Method"), _method), Only(_methodInfo))));

            root.Controls.Add(Group(Loc.T("Grp_Gaps"), Rows(
                Row(Loc.T("Fld_Tool"), _tool),
                Row(Loc.T("Rep_GapX"), _gapX),
                Row(Loc.T("Rep_GapY"), _gapY),
                Only(Hint(Loc.T("Hint_Gaps"))))));

            var paylar = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            foreach (var (ad, n) in new[]
            { (Loc.T("Fld_Left"), _mL), (Loc.T("Fld_Right"), _mR),
              (Loc.T("Fld_Bottom"), _mB), (Loc.T("Fld_Top"), _mT) })
            {
                paylar.Controls.Add(new Label { Text = ad, AutoSize = true,
                    Margin = new Padding(6, 7, 2, 0) });
                paylar.Controls.Add(n);
            }
            root.Controls.Add(Group(Loc.T("Grp_Margins"), Rows(Only(paylar),
                Only(Hint(Loc.T("Hint_Margins"))))));

            // There is no 0° checkbox: the Value getter always includes 0, so this label only
            // states that.
            var r = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            r.Controls.Add(new Label { Text = Loc.T("Fld_Rot0"), AutoSize = true, Margin = new Padding(0, 4, 12, 0) });
            r.Controls.Add(_rot90);
            r.Controls.Add(_rot180);
            root.Controls.Add(Group(Loc.T("Grp_Rotation"), Rows(Only(r), Only(Hint(Loc.T("Hint_Rotation"))))));

            var brow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            brow.Controls.Add(new Label { Text = Loc.T("Fld_BridgeWidth"), AutoSize = true, Margin = new Padding(0, 7, 2, 0) });
            brow.Controls.Add(_bridgeW);
            brow.Controls.Add(new Label { Text = Loc.T("Fld_BridgeCount"), AutoSize = true, Margin = new Padding(12, 7, 2, 0) });
            brow.Controls.Add(_bridgeN);
            root.Controls.Add(Group(Loc.T("Grp_Bridges"), Rows(Only(_bridges), Only(brow),
                Only(Hint(Loc.T("Hint_Bridges"))))));

            _icerik.Controls.Add(root);

            // Sorunlar şeridi: altta sabit durur.
            _notes.Dock = DockStyle.Fill;
            _notes.Padding = new Padding(10, 6, 6, 6);
            var notesPanel = new Panel
            {
                Name = SeritAdi,
                Dock = DockStyle.Bottom, Height = 72, BackColor = Color.FromArgb(250, 249, 246),
                Padding = new Padding(2)
            };
            notesPanel.Controls.Add(_notes);
            // Thin divider line; added after _notes, it docks first at the top and _notes fills
            // what remains.
            notesPanel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 2, BackColor = Color.FromArgb(226, 226, 222), Text = "" });

            // İçerik üstte, şerit altta. Şerit son eklenir ki önce yerleşsin, içerik kalanı doldursun.
            Controls.Add(_icerik);
            Controls.Add(notesPanel);

            // Each numeric box and checkbox goes through Dokun; the method combo goes through
            // MethodChanged instead.
            foreach (NumericUpDown c in new[] { _tool, _gapX, _gapY, _mL, _mR, _mB, _mT, _bridgeW, _bridgeN })
                c.ValueChanged += (_, _) => Dokun();
            foreach (CheckBox c in new[] { _rot90, _rot180, _bridges })
                c.CheckedChanged += (_, _) => Dokun();

            // Tekerlek değer ve liste kutularında değeri değiştirmez, içeriği kaydırır.
            TekerlegiBagla(_icerik);
        }

        // Alt denetimlerin tekerlek olayını içerik panelinin kaydırmasına yönlendirir.
        private void TekerlegiBagla(Control kok)
        {
            // Recurses through all descendants, so boxes nested in groups and flow panels are
            // reached; it runs once in the constructor, so controls added later get no handler.
            foreach (Control c in kok.Controls)
            {
                if (c is NumericUpDown || c is ComboBox)
                {
                    // Bu kutular tekerleği yutar: değer değişmez, yalnızca içerik kayar.
                    c.MouseWheel += (_, e) =>
                    {
                        // Marking the event handled stops the box from changing its own value or
                        // selection; the content scrolls instead.
                        if (e is HandledMouseEventArgs h) h.Handled = true;
                        Kaydir(e.Delta);
                    };
                }
                else if (c.CanFocus)
                {
                    // Other focusable controls only scroll; labels and panels that cannot take
                    // focus get no handler.
                    c.MouseWheel += (_, e) => Kaydir(e.Delta);
                }
                TekerlegiBagla(c);
            }
        }

        private void Kaydir(int delta)
        {
            // Step in pixels is scroll lines times 20, signed by delta, with 3 lines used when the
            // setting is zero or negative.
            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0) lines = 3;
            int adim = lines * 20 * Math.Sign(delta);
            // AutoScrollPosition reads back negative but is set with positive values, hence the
            // negations; e.g. reading (0,-200) with delta +120 and 3 lines gives adim 60 and a new
            // Y of 140, and Y never goes below 0.
            Point mevcut = _icerik.AutoScrollPosition;
            _icerik.AutoScrollPosition = new Point(
                -mevcut.X, Math.Max(0, -mevcut.Y - adim));
        }

        public CuttingSettings Value
        {
            get
            {
                // 0° is always allowed; ticking 90° adds both 90 and 270, so with both boxes
                // ticked the list is [0, 90, 180, 270].
                var rot = new List<double> { 0 };
                if (_rot90.Checked) { rot.Add(90); rot.Add(270); }
                if (_rot180.Checked) rot.Add(180);
                rot.Sort();

                // A new object on each read; AllowCommonLine is always false here.
                return new CuttingSettings
                {
                    Method = (CuttingMethod)_method.SelectedItem!,
                    ToolDiameterMm = (double)_tool.Value,
                    PartGapXMm = (double)_gapX.Value,
                    PartGapYMm = (double)_gapY.Value,
                    MarginLeftMm = (double)_mL.Value, MarginRightMm = (double)_mR.Value,
                    MarginBottomMm = (double)_mB.Value, MarginTopMm = (double)_mT.Value,
                    AllowCommonLine = false,
                    AllowedRotations = rot,
                    Bridges = new BridgeSettings
                    {
                        Enabled = _bridges.Checked, WidthMm = (double)_bridgeW.Value,
                        CountPerPart = (int)_bridgeN.Value
                    }
                };
            }
            set
            {
                // A null value is ignored and the controls keep their current contents.
                if (value == null) return;
                _yukleniyor = true;
                try
                {
                    // This can fire MethodChanged, which refreshes the info label and then returns
                    // because _yukleniyor is set.
                    _method.SelectedItem = value.Method;
                    // Kirp clamps to the box range, e.g. a 400 mm margin shows as 300; Denetle
                    // then sees no difference, because both of its copies come from the controls.
                    _tool.Value = Kirp(_tool, value.ToolDiameterMm);
                    _gapX.Value = Kirp(_gapX, value.PartGapXMm);
                    _gapY.Value = Kirp(_gapY, value.PartGapYMm);
                    _mL.Value = Kirp(_mL, value.MarginLeftMm);
                    _mR.Value = Kirp(_mR, value.MarginRightMm);
                    _mB.Value = Kirp(_mB, value.MarginBottomMm);
                    _mT.Value = Kirp(_mT, value.MarginTopMm);
                    var rot = value.AllowedRotations ?? new List<double>();
                    // Only 90 and 180 are looked for; a list holding 270 alone leaves the 90° box
                    // unticked.
                    _rot90.Checked = rot.Contains(90);
                    _rot180.Checked = rot.Contains(180);
                    var bridges = value.Bridges ?? new BridgeSettings();
                    _bridges.Checked = bridges.Enabled;
                    _bridgeW.Value = Kirp(_bridgeW, bridges.WidthMm);
                    _bridgeN.Value = Kirp(_bridgeN, bridges.CountPerPart);
                    // Called directly because MethodChanged does not fire when the loaded method
                    // equals the current selection.
                    MethodInfoGuncelle();
                }
                finally { _yukleniyor = false; }
                // Runs after the flag is cleared so the loaded values are checked; Changed is not
                // raised for a load.
                Denetle();
            }
        }

        // Değeri kutunun alt ve üst sınırına kırpar.
        private static decimal Kirp(NumericUpDown n, double v)
        {
            // The decimal conversion throws OverflowException for NaN, infinity or values beyond
            // decimal's range; otherwise e.g. Kirp(_bridgeN, 0) returns 1.
            var d = (decimal)v;
            if (d < n.Minimum) return n.Minimum;
            if (d > n.Maximum) return n.Maximum;
            return d;
        }

        // Yöntem değişince, kullanıcı onaylarsa yöntemin hazır ayarlarını yükle.
        private void MethodChanged(object? sender, EventArgs e)
        {
            // Runs before the load check so the description also follows selections made by the
            // Value setter.
            MethodInfoGuncelle();
            if (_yukleniyor) return;
            var m = (CuttingMethod)_method.SelectedItem!;
            // Yes loads the preset through the Value setter, whose _yukleniyor flag stops the
            // nested selection change from asking again; Dokun below then raises Changed whether
            // or not the preset was accepted.
            if (MessageBox.Show(Loc.F("Ask_Preset", m, MachinePresets.Describe(m)), Product.Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Value = MachinePresets.For(m);
            Dokun();
        }

        private void MethodInfoGuncelle()
        {
            if (_method.SelectedItem is not CuttingMethod m) return;
            // Presets that are not measured get the Preset_Estimate text appended to their
            // description.
            string onay = MachinePresets.IsMeasured(m) ? "" : Loc.T("Preset_Estimate");
            _methodInfo.Text = MachinePresets.Describe(m) + onay;
        }

        private void Dokun()
        {
            // Skipped during a load; the Value setter calls Denetle itself once at the end.
            if (_yukleniyor) return;
            Denetle();
            Changed?.Invoke(this, EventArgs.Empty);
        }

        // Doğrulamanın değiştireceği alanları görünür kıl.
        private void Denetle()
        {
            var notlar = new List<string>();
            // Two independent copies read from the controls; only olacak is validated, so
            // comparing the two shows what Validate would change and collects its messages in
            // notlar.
            CuttingSettings girilen = Value;
            var olacak = Value;
            olacak.Validate(notlar);

            // Only tool, gaps and margins are compared and marked; notes about rotations or
            // bridges still appear in the strip but no box is coloured for them.
            Isaretle(_tool, girilen.ToolDiameterMm, olacak.ToolDiameterMm);
            Isaretle(_gapX, girilen.PartGapXMm, olacak.PartGapXMm);
            Isaretle(_gapY, girilen.PartGapYMm, olacak.PartGapYMm);
            Isaretle(_mL, girilen.MarginLeftMm, olacak.MarginLeftMm);
            Isaretle(_mR, girilen.MarginRightMm, olacak.MarginRightMm);
            Isaretle(_mB, girilen.MarginBottomMm, olacak.MarginBottomMm);
            Isaretle(_mT, girilen.MarginTopMm, olacak.MarginTopMm);

            // No notes means the OK colour and the all-good text.
            if (notlar.Count == 0) { _notes.ForeColor = UiColor.Ok; _notes.Text = Loc.T("Chk_AllGood"); return; }
            _notes.ForeColor = UiColor.Warn;
            // Each note goes on its own line prefixed with "! ", followed by the Chk_Marked line;
            // two notes a and b give "! a\r\n! b\r\n" plus that text.
            _notes.Text = "! " + string.Join("\r\n! ", notlar) + "\r\n" + Loc.T("Chk_Marked");
        }

        private static void Isaretle(NumericUpDown n, double girilen, double olacak)
        {
            // A 1e-9 tolerance ignores tiny differences from the decimal-to-double round trip.
            bool farkli = Math.Abs(girilen - olacak) > 1e-9;
            n.BackColor = farkli ? Uyari : SystemColors.Window;
            // An empty string removes the tooltip from an unmarked box.
            _tip.SetToolTip(n, farkli ? Loc.F("Tip_WillChange", girilen, olacak) : "");
        }
        /// <summary>
        /// One static ToolTip is shared by every instance of the panel and stays up for 8 seconds.
        /// </summary>
        private static readonly ToolTip _tip = new() { AutoPopDelay = 8000 };

        // --------------------------------------------------------------- yardımcı
        private static NumericUpDown Num(decimal min, decimal max, decimal step) => new()
        {
            Minimum = min, Maximum = max, Increment = step,
            DecimalPlaces = step < 1 ? 1 : 0, Width = 80, TextAlign = HorizontalAlignment.Right
        };
        /// <summary>
        /// Muted help text that wraps at 540 pixels.
        /// </summary>
        private static Label Hint(string t) => new() { Text = t, AutoSize = true, MaximumSize = new Size(540, 0), ForeColor = UiColor.Muted, Margin = new Padding(0, 2, 0, 6) };
        // Etiket sabit genişlikte: değerler alt alta tam hizalanıyor.
        private static Control Row(string etiket, Control c)
            => new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2),
                Controls = { new Label { Text = etiket, AutoSize = false, Width = 170, Margin = new Padding(0, 6, 0, 0) }, c } };
        /// <summary>
        /// Single control in a row, with the same vertical margins as Row but no label column.
        /// </summary>
        private static Control Only(Control c)
            => new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2), Controls = { c } };
        private static Control Rows(params Control[] rows)
        {
            // Satırlar yukarıdan aşağıya dizilir.
            var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            foreach (var r in rows) p.Controls.Add(r);   // sıra = çağrı sırası, korunuyor
            return p;
        }
        private static Control Group(string baslik, Control ic)
        {
            // Fixed width of 600 with auto size, so the group grows or shrinks in height to fit
            // its content.
            var g = new GroupBox { Text = baslik, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 6, 10, 10), Width = 600, Margin = new Padding(0, 0, 0, 10),
                ForeColor = UiColor.Text, Font = UiFont.Bold };
            // The group's bold font is overridden on the content, so only the caption is bold.
            ic.Font = UiFont.Base; ic.ForeColor = UiColor.Text;
            ic.Location = g.DisplayRectangle.Location;   // yerlesik degil: Mono'da Fill cocuklu GroupBox her yerlesimde buyuyor
            g.Controls.Add(ic);
            return g;
        }
    }
}
