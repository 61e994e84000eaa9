/*
 * Hosts the nesting workflow: the user edits cutting settings, a sheet catalogue bound directly to
 * the shared settings, and a part list. The checked parts are expanded by the order-set count and
 * solved with the material solver. The resulting layouts can then be previewed and written out as
 * DXF, PDF or CSV, or saved as a project. State shared across methods is _settings, _job (rebuilt
 * on every run and replaced on project open), _result (null until a run succeeds), and Holes keyed
 * by part id. Output and project-save buttons stay disabled until CiktiDugmeleriniTazele finds a
 * successful result, and output is re-gated on each click.
 */
using System.Windows.Forms;

namespace NestingExpert.AddIn.UI
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Calvedor.Licensing;
    using Calvedor.Sw.Ui;
    using NestingExpert.AddIn.Licensing;
    using NestingExpert.Core;
    using NestingExpert.Core.Contract;
    using NestingExpert.Core.Cost;
    using NestingExpert.Core.Dxf;
    using NestingExpert.Core.Localization;
    using NestingExpert.Core.Report;
    using NestingExpert.Core.Settings;

    /// <summary>
    /// Ana nesting penceresi. Dort sekme: Kesim, Levhalar, Parcalar, Cikti —
    /// sagda KPI, onizleme ve sabit eylem cubugu.
    /// </summary>
    public sealed class NestDialog : Form
    {
        /// <summary>
        /// Shared with the caller and mutated in place: the sheets grid edits _settings.Sheets
        /// directly, Calistir writes cutting and output values into it, and it is saved after each
        /// completed run.
        /// </summary>
        private readonly NestSettings _settings;
        /// <summary>
        /// Starts as the caller's job. Calistir replaces it with a job built from the settings and
        /// the selected parts, and ProjeAc replaces it with the loaded project's job.
        /// </summary>
        private NestJob _job;
        /// <summary>
        /// Null before the first run and after a solver failure. The output, preview and KPI
        /// methods all read it.
        /// </summary>
        private NestResult _result;

        /// <summary>
        /// Inner contours per part, keyed by part Id. DxfEkle fills it for imported parts, ProjeAc
        /// replaces it wholesale, and cost, DXF, report and project save all receive it.
        /// </summary>
        public Dictionary<int, List<List<Point2>>> Holes { get; set; } =
            new Dictionary<int, List<List<Point2>>>();

        private readonly SplitContainer _split;
        /// <summary>
        /// The list the parts grid is bound to; its Include flags decide what gets solved. It is a
        /// separate list from _job.Parts, so parts appended by DxfEkle only reach the solver
        /// through SecilenParcalar.
        /// </summary>
        private List<NestPart> _tumParcalar;
        private readonly CuttingPanel _cutting = new CuttingPanel();
        private readonly DataGridView _sheets = new DataGridView();
        private readonly DataGridView _parts = new DataGridView();
        private readonly PreviewControl _preview = new PreviewControl();
        private readonly Label _kpi = new Label();
        private readonly Label _durum = new Label();
        private readonly Button _calistir = new Button { Text = Loc.T("Btn_Nest"), Height = 40, Width = 150 };
        /// <summary>
        /// Starts disabled. CiktiDugmeleriniTazele enables it only when a successful result with
        /// layouts exists and the output gate allows it.
        /// </summary>
        private readonly Button _dxf = new Button { Text = Loc.T("Btn_Dxf"), Width = 120, Enabled = false };
        private readonly Button _pdf = new Button { Text = Loc.T("Btn_Report"), Width = 120, Enabled = false };
        /// <summary>
        /// Holds one entry per layout of _result. Its selected index drives OnizlemeTazele through
        /// SelectedIndexChanged.
        /// </summary>
        private readonly ComboBox _levhaSec = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Enabled = false };
        private readonly Button _projeAc = new Button { Text = Loc.T("Btn_OpenProject"), Width = 70 };
        /// <summary>
        /// Enabled whenever a successful result exists, independent of the output gate.
        /// </summary>
        private readonly Button _projeKaydet = new Button { Text = Loc.T("Btn_SaveProject"), Width = 70, Enabled = false };
        /// <summary>
        /// Order-set multiplier in the range 1 to 9999. It is passed to PartList.ForOrder when
        /// solving and to the report as OrderSets.
        /// </summary>
        private readonly NumericUpDown _siparis = new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 1, Width = 70 };
        private readonly Button _dxfEkle = new Button { Text = Loc.T("Btn_AddDxf"), Width = 100 };
        private readonly Button _kapasite = new Button { Text = Loc.T("Btn_Capacity"), Width = 130 };
        /// <summary>
        /// Index order is outer, inner, text, sheet in both arrays. CiktiSekmesi and
        /// CiktiAyariniOku rely on the same order.
        /// </summary>
        private readonly TextBox[] _katmanAd = { new TextBox(), new TextBox(), new TextBox(), new TextBox() };
        private readonly NumericUpDown[] _katmanRenk =
        {
            new NumericUpDown { Minimum = 1, Maximum = 255 },
            new NumericUpDown { Minimum = 1, Maximum = 255 },
            new NumericUpDown { Minimum = 1, Maximum = 255 },
            new NumericUpDown { Minimum = 1, Maximum = 255 }
        };
        private readonly CheckBox _yaziYaz = new CheckBox { Text = Loc.T("Lbl_DxfLabels"), AutoSize = true };
        private readonly CheckBox _csvYaz = new CheckBox { Text = Loc.T("Out_Csv"), AutoSize = true };

        public NestDialog(NestJob job, NestSettings settings)
        {
            // A null job throws immediately; a null settings object is replaced by defaults, so
            // _settings is never null afterwards.
            _job = job ?? throw new ArgumentNullException(nameof(job));
            _settings = settings ?? new NestSettings();

            DialogStyle.Prepare(this);
            Text = Product.WindowTitle(Loc.T("Win_Nesting"));
            MinimumSize = new Size(1120, 720);
            Size = new Size(1280, 820);
            BackColor = Color.White;

            // FixedPanel.Panel1 keeps the tab side at its width when the window is resized, so
            // extra space goes to the preview. The splitter position itself is set in OnLoad, once
            // the real width is known.
            _split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };

            var sekmeler = new TabControl { Dock = DockStyle.Fill };
            var kesimSekmesi = new TabPage(Loc.T("Tab_Cutting"));
            _cutting.Dock = DockStyle.Fill;
            _cutting.Value = _settings.Cutting;
            kesimSekmesi.Controls.Add(_cutting);
            var levhaSekmesi = new TabPage(Loc.T("Tab_Sheets"));
            // The grid is configured before it is placed in its tab. The same holds for
            // PartGridKur, which must run before ParcaSekmesi adds _parts to its layout.
            SheetGridKur();
            levhaSekmesi.Controls.Add(_sheets);
            var parcaSekmesi = new TabPage(Loc.T("Tab_Parts"));
            PartGridKur();
            parcaSekmesi.Controls.Add(ParcaSekmesi());
            var ciktiSekmesi = new TabPage(Loc.T("Tab_Output"));
            ciktiSekmesi.Controls.Add(CiktiSekmesi());
            sekmeler.TabPages.AddRange(new[] { kesimSekmesi, levhaSekmesi, parcaSekmesi, ciktiSekmesi });
            _split.Panel1.Controls.Add(sekmeler);

            var sag = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 5
            };
            // Row order is KPI, sheet selector and project buttons, preview taking all remaining
            // height, action bar, and status line. The five sag.Controls.Add calls below fill
            // these rows in that same order.
            sag.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
            sag.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            sag.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sag.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            sag.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            _kpi.Dock = DockStyle.Fill;
            _kpi.Font = UiFont.Large;
            _kpi.Padding = new Padding(12, 8, 8, 0);
            _kpi.Text = Loc.T("Lbl_NotRun");
            sag.Controls.Add(_kpi);

            var sagUst = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(10, 2, 0, 0) };
            sagUst.Controls.Add(new Label { Text = Loc.T("Lbl_Sheet"), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            sagUst.Controls.Add(_levhaSec);
            sagUst.Controls.Add(_projeAc);
            sagUst.Controls.Add(_projeKaydet);
            sag.Controls.Add(sagUst);
            _preview.Dock = DockStyle.Fill;
            sag.Controls.Add(_preview);
            // DXF ve PDF eylem cubugunda yan yana.
            var eylem = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(10, 8, 0, 0) };
            eylem.Controls.Add(_calistir);
            eylem.Controls.Add(_dxf);
            eylem.Controls.Add(_pdf);
            sag.Controls.Add(eylem);

            _durum.AutoSize = false;
            _durum.Dock = DockStyle.Fill;
            _durum.Padding = new Padding(12, 0, 12, 0);
            _durum.ForeColor = UiColor.Muted;
            sag.Controls.Add(_durum);

            _split.Panel2.Controls.Add(sag);
            Controls.Add(_split);

            _calistir.Click += (s, e) => Calistir();
            _dxf.Click += (s, e) => DxfYaz();
            _pdf.Click += (s, e) => PdfYaz();
            _projeAc.Click += (s, e) => ProjeAc();
            _projeKaydet.Click += (s, e) => ProjeKaydet();
            _dxfEkle.Click += (s, e) => DxfEkle();
            _kapasite.Click += (s, e) => KapasiteSor();
            _levhaSec.SelectedIndexChanged += (s, e) => OnizlemeTazele();
            // Only flags the change in the status line. The panel's values reach _settings.Cutting
            // at the start of the next Calistir.
            _cutting.Changed += (s, e) => _durum.Text = Loc.T("Msg_SettingsChanged");

            // Dosyadan gelen sozlukte sorun varsa uyari goster — sessiz dusurmeyelim.
            if (!string.IsNullOrEmpty(_settings.LoadNote))
            {
                // A note from loading the settings file is shown at once, so problems in that file
                // are not silently dropped.
                _durum.Text = _settings.LoadNote;
            }

            // Binds the part grid last, after the grid columns exist.
            ParcalariDoldur();
            WindowFit.Resizable(this);
            DialogStyle.Apply(this);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The 380 and 420 minimums are applied only when the split is wider than their 800 sum
            // plus the splitter. On a narrower split the default minimums stay in place.
            if (_split.Width > 800 + _split.SplitterWidth)
            {
                _split.Panel1MinSize = 380;
                _split.Panel2MinSize = 420;
            }
            // Aims for a 640 splitter distance, capped so Panel2 keeps its minimum and floored at
            // Panel1's minimum. Example: width 1264, splitter 4, Panel2 minimum 420 gives min(640,
            // 840) = 640; width 900 gives min(640, 476) = 476, and max(380, 476) = 476.
            _split.SplitterDistance = Math.Max(_split.Panel1MinSize, Math.Min(640, _split.Width - _split.Panel2MinSize - _split.SplitterWidth));

            // Istenirse pencere acilisinda cozum otomatik baslar.
            if (AutoRun)
            {
                // BeginInvoke queues the solve until after OnLoad returns, so it runs once the
                // window has finished loading rather than inside it.
                BeginInvoke((Action)(() => Calistir()));
            }
        }

        /// <summary>Acilista cözum otomatik baslatilsin mi.</summary>
        public bool AutoRun { get; set; }

        // ---------- Sekmeler ----------

        private void SheetGridKur()
        {
            _sheets.Dock = DockStyle.Fill;
            _sheets.AutoGenerateColumns = false;
            _sheets.AllowUserToAddRows = true;
            _sheets.RowHeadersVisible = false;
            _sheets.BackgroundColor = Color.White;
            _sheets.Columns.AddRange(SacSutunlari());
            // The BindingSource wraps _settings.Sheets itself, so cell edits and new rows change
            // the settings object directly.
            _sheets.DataSource = new BindingSource { DataSource = _settings.Sheets };

            // Gecersiz fiyat girisi kabul edilmez, durum satirinda kirmizi uyari acilir;
            // Ctrl+V ile tablo yapistirilabilir (ProcessCmdKey).
            _sheets.CellValidating += SheetFiyatDogrula;
            // Ending an edit on a price column clears that row's error mark, which
            // SheetFiyatDogrula may have set.
            _sheets.CellEndEdit += (s, e) => { if (FiyatSutunu(e.ColumnIndex)) _sheets.Rows[e.RowIndex].ErrorText = ""; };
            _sheets.DataError += (s, e) =>
            {
                // Non-price columns are left to the grid's default data-error handling.
                if (!FiyatSutunu(e.ColumnIndex)) return;
                // Suppresses the grid's own exception for price cells and shows the parse message
                // in red in the status line instead.
                e.ThrowException = false;
                // Mono gecersiz fiyati dogrulamaya degil buraya getirir: PriceCell'in FormatException'i.
                _durum.ForeColor = UiColor.Error;
                _durum.Text = e.Exception?.Message;
            };
        }

        /// <summary>
        /// «Levhalar» sekmesinin sutunlari; fiyat ve fiyat/kg sutunlari PriceCell kullanir.
        /// </summary>
        internal static DataGridViewTextBoxColumn[] SacSutunlari()
        {
            var fiyat = Col(nameof(NestSheet.Cost), Loc.T("Col_Price"), 100);
            fiyat.CellTemplate = new PriceCell();
            var fiyatKg = Col(nameof(NestSheet.PricePerKg), Loc.T("Col_PricePerKg"), 80);
            fiyatKg.CellTemplate = new PriceCell();
            return new[]
            {
                Col(nameof(NestSheet.Label), Loc.T("Col_Name"), 130),
                Col(nameof(NestSheet.WidthMm), Loc.T("Col_Width"), 80),
                Col(nameof(NestSheet.HeightMm), Loc.T("Col_Height"), 80),
                Col(nameof(NestSheet.ThicknessMm), Loc.T("Col_Thickness"), 70),
                Col(nameof(NestSheet.Material), Loc.T("Col_Material"), 90),
                fiyat,
                fiyatKg,
                Col(nameof(NestSheet.Stock), Loc.T("Col_Stock"), 60)
            };
        }

        /// <summary>Sutun fiyat ya da fiyat/kg sutunu mu.</summary>
        private bool FiyatSutunu(int sutun)
        {
            // Returns false for indices outside the column range, so callers can pass any
            // ColumnIndex. A column matches by its bound property name, not by position.
            return sutun >= 0 && sutun < _sheets.Columns.Count
                && (_sheets.Columns[sutun].DataPropertyName == nameof(NestSheet.Cost)
                    || _sheets.Columns[sutun].DataPropertyName == nameof(NestSheet.PricePerKg));
        }

        /// <summary>
        /// Fiyat/kg hucreleri icin dogrulama: kabul edilen bicimlerin hepsi
        /// PriceText.TryParse'tan gecer. Gecersiz giriste commit iptal edilir, durum
        /// satirinda kirmizi hata gosterilir — rakamlara sessizce 0 dusurmek yok.
        /// </summary>
        private void SheetFiyatDogrula(object? sender, DataGridViewCellValidatingEventArgs e)
        {
            // Only price and price-per-kg cells are validated, and the blank new row is skipped so
            // leaving it never triggers an error.
            if (!FiyatSutunu(e.ColumnIndex) || _sheets.Rows[e.RowIndex].IsNewRow)
            {
                return;
            }
            var culture = CultureInfo.CurrentCulture;
            // Mono dogrulamaya PriceCell'in cozdugu tutari (long) verir; o zaten gecerlidir.
            if (e.FormattedValue is long || PriceText.TryParse(e.FormattedValue as string, culture, out _, out var notu))
            {
                _sheets.Rows[e.RowIndex].ErrorText = "";
                return;
            }
            // PriceCell.Hata turns the parse note into a message, which is shown on the row and in
            // red in the status line.
            _sheets.Rows[e.RowIndex].ErrorText = PriceCell.Hata(notu, culture);
            _durum.ForeColor = UiColor.Error;
            _durum.Text = _sheets.Rows[e.RowIndex].ErrorText;
            // Cancelling the validation keeps the cell in edit mode until the input parses or the
            // edit is abandoned.
            e.Cancel = true;
        }

        /// <summary>
        /// «Levhalar» sekmesinde Ctrl+V: panodaki tablo SheetCatalog.ParseTable ile okunur,
        /// satirlar yeni Id'lerle listeye eklenir. Hucre duzenleme icindeyse dokunulmaz.
        /// </summary>
        private void SheetYapistir(object? sender, KeyEventArgs e)
        {
            // Acts only on Ctrl+V with text on the clipboard, and not while a cell is being
            // edited, so pasting inside a cell editor stays a plain text paste.
            if (!e.Control || e.KeyCode != Keys.V || _sheets.IsCurrentCellInEditMode || !Clipboard.ContainsText())
            {
                return;
            }
            // Marked handled before parsing, so ProcessCmdKey stops the key even if the clipboard
            // yields no rows.
            e.Handled = true;
            var okunan = SheetCatalog.ParseTable(Clipboard.GetText(), CultureInfo.CurrentCulture, out var notlar);
            // New ids continue after the highest existing Id: existing ids 0, 1 and 5 give pasted
            // rows 6, 7, and so on; an empty catalogue starts at 0.
            var sonraki = _settings.Sheets.Count == 0 ? 0 : _settings.Sheets.Max(s => s.Id) + 1;
            foreach (var sheet in okunan)
            {
                sheet.Id = sonraki++;
                _settings.Sheets.Add(sheet);
            }
            ((BindingSource)_sheets.DataSource).ResetBindings(false);
            _durum.ForeColor = notlar.Count > 0 ? UiColor.Error : UiColor.Muted;
            // The status reports the pasted row count followed by each parse note, and turns red
            // if there is any note.
            _durum.Text = string.Join("  ·  ", new[] { Loc.F("Msg_SheetsPasted", okunan.Count) }.Concat(notlar));
        }

        /// <summary>
        /// Ctrl+V izgaraya varmadan burada yakalanir: Mono hucreyi tusla KeyDown'dan once duzenlemeye
        /// acar. Duzenleme kutusundaki Ctrl+V kutunun kendi yapistirmasidir (izgara odakta degildir).
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var e = new KeyEventArgs(keyData);
            // Pasting runs only while the sheets grid itself has focus. If SheetYapistir handled
            // the key, base processing is skipped.
            if (_sheets.Focused) SheetYapistir(_sheets, e);
            return e.Handled || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds the Parts tab: a fixed-height top row for the order-set count and the DXF-import
        /// and capacity buttons, with the part grid filling the rest.
        /// </summary>
        private Control ParcaSekmesi()
        {
            var yerlesim = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                RowStyles =
                {
                    new RowStyle(SizeType.Absolute, 38),
                    new RowStyle(SizeType.Percent, 100)
                }
            };
            // Ust satir: siparis seti, DXF ekleme ve kapasite.
            var ust = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(4, 4, 0, 0) };
            ust.Controls.Add(new Label { Text = Loc.T("Lbl_OrderSets"), AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            ust.Controls.Add(_siparis);
            ust.Controls.Add(_dxfEkle);
            ust.Controls.Add(_kapasite);
            yerlesim.Controls.Add(ust, 0, 0);
            yerlesim.Controls.Add(_parts, 0, 1);
            return yerlesim;
        }

        /// <summary>
        /// «Cikti» sekmesi: DXF katmanlari (ad + renk), DXF yazilari ve CSV ozeti.
        /// </summary>
        private Control CiktiSekmesi()
        {
            // A null Layers object falls back to a default DxfLayers, so the editors always have
            // values to show.
            var katmanlar = _settings.Output.Layers ?? new DxfLayers();
            var adlar = new[] { katmanlar.Outer, katmanlar.Inner, katmanlar.Text, katmanlar.Sheet };
            var renkler = new[] { katmanlar.OuterColor, katmanlar.InnerColor, katmanlar.TextColor, katmanlar.SheetColor };
            var etiketler = new[] { "Lbl_LayerOuter", "Lbl_LayerInner", "Lbl_LayerText", "Lbl_LayerSheet" };

            var tablo = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 8,
                Padding = new Padding(10)
            };
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            // Row 0 holds only the colour header in column 2. The four layer rows occupy rows 1 to
            // 4, and the two check boxes rows 5 and 6, each spanning all three columns.
            tablo.Controls.Add(new Label { Text = Loc.T("Lbl_LayerColor"), AutoSize = true }, 2, 0);
            for (var i = 0; i < 4; i++)
            {
                _katmanAd[i].Text = adlar[i];
                _katmanAd[i].Width = 150;
                // Clamped to the editor's 1 to 255 range, since NumericUpDown rejects values
                // outside Minimum and Maximum. For example, a stored 0 shows as 1 and 300 shows as
                // 255.
                _katmanRenk[i].Value = Math.Max(1, Math.Min(255, renkler[i]));
                _katmanRenk[i].Width = 70;
                tablo.Controls.Add(new Label { Text = Loc.T(etiketler[i]), AutoSize = true, Margin = new Padding(0, 6, 0, 0) }, 0, i + 1);
                tablo.Controls.Add(_katmanAd[i], 1, i + 1);
                tablo.Controls.Add(_katmanRenk[i], 2, i + 1);
            }
            _yaziYaz.Checked = _settings.Output.DxfLabels;
            _csvYaz.Checked = _settings.Output.WriteCsv;
            tablo.Controls.Add(_yaziYaz, 0, 5);
            tablo.SetColumnSpan(_yaziYaz, 3);
            tablo.Controls.Add(_csvYaz, 0, 6);
            tablo.SetColumnSpan(_csvYaz, 3);
            return tablo;
        }

        /// <summary>Ekrandaki degerleri ayarlara yazar, katman adlarini Clean'lar.</summary>
        private void CiktiAyariniOku()
        {
            // Called before solving and before each output, so values typed on the Output tab
            // apply without a separate save. A fresh DxfLayers is built every time, and its Clean
            // result is what gets stored.
            _settings.Output.DxfLabels = _yaziYaz.Checked;
            _settings.Output.WriteCsv = _csvYaz.Checked;
            _settings.Output.Layers = new DxfLayers
            {
                Outer = _katmanAd[0].Text,
                Inner = _katmanAd[1].Text,
                Text = _katmanAd[2].Text,
                Sheet = _katmanAd[3].Text,
                OuterColor = (int)_katmanRenk[0].Value,
                InnerColor = (int)_katmanRenk[1].Value,
                TextColor = (int)_katmanRenk[2].Value,
                SheetColor = (int)_katmanRenk[3].Value
            }.Clean();
        }

        private void PartGridKur()
        {
            _parts.Dock = DockStyle.Fill;
            _parts.AutoGenerateColumns = false;
            // Parts come only from the job, DXF import or a project, so the grid offers no blank
            // row.
            _parts.AllowUserToAddRows = false;
            // Dahil kutusu tiklanabilsin diye grid salt okunur degil.
            _parts.ReadOnly = false;
            _parts.RowHeadersVisible = false;
            _parts.BackgroundColor = Color.White;

            var dahil = new DataGridViewCheckBoxColumn
            {
                DataPropertyName = nameof(NestPart.Include),
                HeaderText = Loc.T("Col_Include"),
                Width = 55,
                ReadOnly = false
            };
            _parts.Columns.Add(dahil);
            foreach (var c in new[]
            {
                Col(nameof(NestPart.Name), Loc.T("Col_Part"), 240),
                Col(nameof(NestPart.Quantity), Loc.T("Col_Qty"), 60),
                Col(nameof(NestPart.Material), Loc.T("Col_Material"), 90),
                Col(nameof(NestPart.ThicknessMm), Loc.T("Col_Thickness"), 70)
            })
            {
                // Only the name column is locked. Quantity, material and thickness edits are
                // written back to the bound NestPart objects.
                c.ReadOnly = c.DataPropertyName == nameof(NestPart.Name);
                _parts.Columns.Add(c);
            }

            // Any data error in the part grid is swallowed without a dialog, and the bound value
            // keeps its previous content.
            _parts.DataError += (s, e) => { e.ThrowException = false; };
            // Commits a dirty cell at once, so ticking Include updates the NestPart immediately
            // instead of only when the cell is left.
            _parts.CurrentCellDirtyStateChanged += (s, e) =>
            {
                if (_parts.IsCurrentCellDirty)
                {
                    _parts.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
        }

        /// <summary>
        /// Builds one text column bound to the named property, with header text and width.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string prop, string baslik, int w)
            => new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = baslik, Width = w };

        private void ParcalariDoldur()
        {
            // Copies the job's parts into a new list, so appending imported parts leaves
            // _job.Parts unchanged. It is also called again after a project is opened.
            _tumParcalar = _job.Parts.ToList();
            _parts.DataSource = new BindingSource { DataSource = _tumParcalar };
        }

        /// <summary>Gridde isaretli olanlar.</summary>
        private List<NestPart> SecilenParcalar()
            => (_tumParcalar ?? _job.Parts).Where(p => p.Include).ToList();

        // ---------- Cözum ----------

        private void Calistir()
        {
            // The cutting panel's values are committed to the settings here, at run time.
            _settings.Cutting = _cutting.Value;

            // Siparis seti isaretli parcalardan acilir.
            var notlar = new List<string>();
            CiktiAyariniOku();
            // Expands the checked parts by the order-set count; an empty expansion stops the run
            // with an error in the status line.
            var secilen = PartList.ForOrder(SecilenParcalar(), (int)_siparis.Value);
            if (secilen.Count == 0)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = Loc.T("Msg_NoPartSelected");
                return;
            }
            // Adds an exclusion note when the expanded list has fewer entries than the grid,
            // reporting the difference.
            if (secilen.Count < _tumParcalar.Count)
            {
                notlar.Add(Loc.F("Msg_PartsExcluded", _tumParcalar.Count - secilen.Count));
            }
            if (_siparis.Value > 1)
            {
                notlar.Add(Loc.F("Msg_OrderSets", _siparis.Value));
            }
            // Replaces the job with one built from the settings for the selected parts and notes,
            // keeping the job name; the DXF, report and project paths later read this job.
            _job = _settings.ToJob(_job.Name, secilen, notlar);

            _calistir.Enabled = false;
            _durum.Text = Loc.T("Msg_Solving");
            Cursor = Cursors.WaitCursor;
            // DoEvents lets the status text and wait cursor repaint before the solver blocks the
            // UI thread.
            Application.DoEvents();

            SolverProcess.Outcome cikti;
            try
            {
                cikti = MaterialSolver.Run(_job, null);
            }
            finally
            {
                Cursor = Cursors.Default;
                _calistir.Enabled = true;
            }

            if (!cikti.Ok)
            {
                // Onceki sonuc artik bu is emrine ait degil: birakilir, cikti/kayit dugmeleri kapanir.
                _result = null;
                _kpi.Text = Loc.T("Lbl_NotRun");
                _levhaSec.Items.Clear();
                OnizlemeTazele();
                CiktiDugmeleriniTazele(false);
                _durum.ForeColor = UiColor.Error;
                _durum.Text = cikti.Error;
                return;
            }
            _result = cikti.Result;
            // A result that ran but failed keeps its error message; it is still passed to
            // SonucuGoster, which shows whatever layouts it holds.
            if (!_result.Success)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = _result.Error ?? "Cozulemedi.";
            }
            else
            {
                _durum.ForeColor = UiColor.Muted;
                // Joins the run notes and the solver's notes, then keeps only the first two.
                _durum.Text = string.Join("  ·  ", notlar.Concat(_result.Notes.Select(n => n.Display)).Take(2));
            }

            SonucuGoster();

            // Son kullanilan sozluk: bir sonraki acilis bunu hatirlasin.
            try
            {
                // Saving remembers the settings for the next opening. A failure to write is
                // ignored because the result is already on screen.
                _settings.Save();
            }
            catch
            {
                // Sozluk dosyasi kaydedilemese de yerlesim bitti — sonuc ekranda kaldi.
            }
        }

        private void SonucuGoster()
        {
            // The cost summary includes Holes, and the KPI, scrap figures and the unpriced-sheet
            // warnings below all come from it.
            var ozet = CostModel.Summarise(_job, _result, null, Holes);
            // Counts parts by summing quantities and placements by counting entries. For example,
            // 12 required against 10 placements shows 10 of 12.
            var toplamParca = _job.Parts.Sum(p => p.Quantity);
            var yerlesen = _result.Layouts.Sum(l => l.Placements.Count);
            // Utilization is multiplied by 100 for display, so 0.83 is shown as 83.
            _kpi.Text = (_result.Layouts.Count == 1 ? Loc.T("Kpi_Sheet1") : Loc.F("Kpi_Sheets", _result.Layouts.Count))
                      + "     " + CostModel.TotalText(_result.TotalCost, ozet) + "\r\n"
                      + Loc.F("Kpi_Line2", yerlesen, toplamParca, _result.Utilization * 100, ozet.ScrapWeightKg,
                              CostModel.Money(ozet.ScrapCost), _result.RuntimeMs);

            _levhaSec.Items.Clear();
            for (var i = 0; i < _result.Layouts.Count; i++)
            {
                _levhaSec.Items.Add($"{Loc.T("Tab_Sheets")} {i + 1} / {_result.Layouts.Count}");
            }
            _levhaSec.Enabled = _result.Layouts.Count > 0;
            if (_levhaSec.Items.Count > 0)
            {
                // Selecting the first entry raises SelectedIndexChanged, which already refreshes
                // the preview. OnizlemeTazele at the end covers the case of no layouts.
                _levhaSec.SelectedIndex = 0;
            }

            // Passing true shows the trial reason if output is blocked, but the unplaced or
            // missing-price messages below can overwrite it.
            CiktiDugmeleriniTazele(uyar: true);
            if (_result.Unplaced.Count > 0)
            {
                _durum.ForeColor = UiColor.Error;
                // Each unplaced entry is listed as part id, quantity and reason.
                _durum.Text = Loc.T("Msg_Unplaced") + string.Join(", ",
                    _result.Unplaced.Select(u => $"{u.PartId} x{u.Quantity} ({u.ReasonDisplay})"));
            }
            else if (_result.Success && (ozet.UnpricedSheets > 0 || ozet.WeightIncomplete))
            {
                // Tam yerlesim ama fiyat ya da agirlik eksik: uyari olarak goster.
                _durum.ForeColor = UiColor.Error;
                // Warns when everything was placed but some sheets lack a price or the weight
                // total is incomplete.
                _durum.Text = string.Join("  ·  ", ozet.Notes);
            }
            OnizlemeTazele();
        }

        /// <summary>Deneme sinirina/suresine takilinca izah.</summary>
        private void DenemeUyarisiGoster(string neden)
        {
            _durum.ForeColor = UiColor.Error;
            // The "grace" reason gets its own message. Any other reason gets the trial-count
            // message with Trial.MaxOutputs.
            if (neden == "grace")
            {
                _durum.Text = Loc.T("Gate_GraceExpired");
                return;
            }
            _durum.Text = Loc.F("Gate_TrialCountUp", Trial.MaxOutputs, "https://vendor.example");
        }

        /// <summary>
        /// DXF/PDF butonlarini cozum ve cikti hakkina gore acar, proje kaydetmeyi cozume gore.
        /// uyar ise cozum hazirken hak bitmisse nedeni gosterir.
        /// </summary>
        private void CiktiDugmeleriniTazele(bool uyar = true)
        {
            // A result counts as ready only if it exists, succeeded and has at least one layout.
            // DXF and PDF also need the gate, while project save needs only a ready result.
            var cozumHazir = _result != null && _result.Success && _result.Layouts.Count > 0;
            var izinli = Gate.CiktiAlabilir(out var neden);
            _dxf.Enabled = cozumHazir && izinli;
            _pdf.Enabled = cozumHazir && izinli;
            _projeKaydet.Enabled = cozumHazir;
            if (uyar && cozumHazir && !izinli)
            {
                DenemeUyarisiGoster(neden);
            }
        }

        /// <summary>
        /// Returns an empty suffix when licensed; otherwise it returns the remaining trial outputs
        /// out of Trial.MaxOutputs, prefixed with the status separator.
        /// </summary>
        private static string KalanHakNotu()
        {
            if (LicenseStore.Current().Licensed)
            {
                return "";
            }
            var hak = Trial.Durum();
            return "  ·  " + Loc.F("Gate_TrialLeft", hak.OutputsLeft, Trial.MaxOutputs);
        }

        /// <summary>Cikti hakki yoksa butonlari tazeler ve nedeni gosterir.</summary>
        private bool CiktiyaIzinVar()
        {
            // The gate is checked again on each click. On refusal the buttons are disabled and the
            // reason is shown.
            if (Gate.CiktiAlabilir(out var neden))
            {
                return true;
            }
            CiktiDugmeleriniTazele(false);
            DenemeUyarisiGoster(neden);
            return false;
        }

        private void OnizlemeTazele()
        {
            var i = _levhaSec.SelectedIndex;
            // With no result or an index outside the layouts, the preview is cleared, which covers
            // the empty list after a failed run.
            if (_result == null || i < 0 || i >= _result.Layouts.Count)
            {
                _preview.Temizle();
                return;
            }
            var lay = _result.Layouts[i];
            // The sheet is looked up by the layout's SheetId and may be null if the job has no
            // sheet with that id.
            var levha = _job.Sheets.FirstOrDefault(s => s.Id == lay.SheetId);
            _preview.Goster(_job, lay, levha);
        }

        /// <summary>DXF/PDF dosyalarinin kaydedilecegi klasor: once cıktı ayarindaki, bos
        /// ise secim penceresi (null = iptal et).</summary>
        private string? CiktiKlasoru()
        {
            // A configured output folder is used without asking. Otherwise the user picks one, and
            // a cancelled dialog returns null, which callers treat as abort.
            if (!string.IsNullOrWhiteSpace(_settings.Output.Folder))
            {
                return _settings.Output.Folder;
            }
            using var dialog = new FolderBrowserDialog { Description = Loc.T("Msg_OutputFolder") };
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
        }

        private void DxfYaz()
        {
            if (!CiktiyaIzinVar())
            {
                return;
            }
            var klasor = CiktiKlasoru();
            if (klasor == null)
            {
                return;
            }
            // Contours and names are keyed by part Id; ToDictionary throws if the job holds
            // duplicate ids.
            var konturlar = _job.Parts.ToDictionary(p => p.Id, p => p.OuterContour);
            var isimler = _job.Parts.ToDictionary(p => p.Id, p => p.Name);
            // The file names are indexed by the loop counter i, so they are paired with layouts in
            // list order.
            var dosyalar = OutputNames.DxfFiles(_job, _result);

            CiktiAyariniOku();
            var i = 0;
            var atlanan = 0;
            foreach (var lay in _result.Layouts)
            {
                // First throws if a layout refers to a sheet id absent from the job.
                var sheet = _job.Sheets.First(s => s.Id == lay.SheetId);
                // Write's return value is summed into atlanan, which the status line reports as
                // skipped labels.
                atlanan += DxfWriter.Write(Path.Combine(klasor, dosyalar[i]),
                    new DxfLayoutInput
                    {
                        SheetWidthMm = sheet.WidthMm,
                        SheetHeightMm = sheet.HeightMm,
                        Contours = konturlar,
                        Holes = Holes,
                        Names = isimler,
                        Layout = lay,
                        Bridges = _job.Cutting?.Bridges,
                        Layers = _settings.Output.Layers
                    },
                    withLabels: _settings.Output.DxfLabels);
                i++;
            }
            // One output is recorded per click, however many DXF files were written.
            Gate.CiktiYazildi();
            CiktiDugmeleriniTazele(false);
            _durum.ForeColor = UiColor.Muted;
            _durum.Text = Loc.F("Msg_DxfWritten", i, klasor) + (atlanan > 0 ? "  ·  " + Loc.F("Msg_LabelsSkipped", atlanan) : "") + KalanHakNotu();
        }

        /// <summary>PDF raporunu, istenirse yaninda CSV metraj ozetini yazar.</summary>
        private void PdfYaz()
        {
            if (!CiktiyaIzinVar())
            {
                return;
            }
            var klasor = CiktiKlasoru();
            if (klasor == null)
            {
                return;
            }

            CiktiAyariniOku();
            // The PDF name comes from the cleaned job name plus a fixed suffix, in the chosen
            // folder.
            var yol = Path.Combine(klasor, OutputNames.Temiz(_job.Name) + "_kesim-raporu.pdf");
            // The takeoff is computed once and shared by the report and the CSV.
            var ozet = Takeoff.Compute(_job, _result, Holes);
            NestReport.Write(yol, new ReportInput
            {
                Job = _job,
                Result = _result,
                Cost = CostModel.Summarise(_job, _result, null, Holes),
                Takeoff = ozet,
                OrderSets = (int)_siparis.Value,
                Holes = Holes,
                GeneratedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            });
            var csv = "";
            if (_settings.Output.WriteCsv)
            {
                // The CSV goes next to the PDF with the same base name and a .csv extension.
                var csvYol = Path.ChangeExtension(yol, ".csv");
                TakeoffCsv.Write(csvYol, _job, ozet);
                csv = "  ·  " + Loc.F("Msg_CsvWritten", Path.GetFileName(csvYol));
            }
            Gate.CiktiYazildi();
            CiktiDugmeleriniTazele(false);
            _durum.ForeColor = UiColor.Muted;
            _durum.Text = Loc.F("Msg_ReportWritten", yol) + csv + KalanHakNotu();
        }

        // ---------- DXF ile ekleme ----------

        private void DxfEkle()
        {
            // Several DXF files can be chosen; cancelling leaves the part list untouched.
            using var dialog = new OpenFileDialog { Filter = "DXF (*.dxf)|*.dxf", Multiselect = true };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // New part ids continue after the highest id in the grid list, or start at 0 when it
            // is empty.
            var sonraki = _tumParcalar.Count == 0 ? 0 : _tumParcalar.Max(p => p.Id) + 1;
            var eklenen = 0;
            var notlar = new List<string>();
            foreach (var dosya in dialog.FileNames)
            {
                var sonuc = DxfPartImport.Read(dosya, sonraki);
                if (sonuc.Error != null)
                {
                    // A file that fails to read adds its error to the notes and is skipped.
                    notlar.Add(sonuc.Error);
                    continue;
                }
                _tumParcalar.Add(sonuc.Part);
                // The holes are stored under the new part's id. The id counter advances only for
                // successful reads, so failed files use no id.
                Holes[sonraki++] = sonuc.Holes;
                eklenen++;
                // Warnings from files that did load also turn the status red.
                notlar.AddRange(sonuc.Warnings);
            }

            // Okunamayan dosyalar atlanir, hatalari ozette gosterilir.
            ((BindingSource)_parts.DataSource).ResetBindings(false);
            _durum.ForeColor = notlar.Count > 0 ? UiColor.Error : UiColor.Muted;
            _durum.Text = string.Join("  ·  ", new[] { Loc.F("Imp_Done", eklenen) }.Concat(notlar));
        }

        // ---------- Kapasite sorusu ----------

        /// <summary>
        /// Secili parcadan her levhaya kac adet sigar; ilk uc sonuc gosterilir.
        /// </summary>
        private void KapasiteSor()
        {
            // Requires the current grid row to be bound to a NestPart; otherwise it asks the user
            // to select one.
            if (_parts.CurrentRow?.DataBoundItem is not NestPart secili)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = Loc.T("Msg_SelectPart");
                return;
            }
            var notlar = new List<string>();
            // Only sheets SheetCatalog.Usable accepts are probed, and the current cutting-panel
            // values are validated before the probe.
            var gecerliLevhalar = SheetCatalog.Usable(_settings.Sheets, notlar);

            var kesim = _cutting.Value;
            kesim.Validate(notlar);

            Cursor = Cursors.WaitCursor;
            IReadOnlyList<CapacityRow> sonuc;
            try
            {
                // The finally block restores the cursor even if the probe throws.
                sonuc = CapacityProbe.Run(secili, gecerliLevhalar, kesim);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // Rows with a zero count are dropped, and the first three remaining, in the probe's
            // order, are shown.
            var satirlar = sonuc.Where(r => r.Count > 0).Take(3).Select(r =>
            {
                // A sheet without a label is named by its size with no decimals, for example
                // 3000x1500.
                var levha = string.IsNullOrWhiteSpace(r.Sheet.Label)
                    ? string.Format(CultureInfo.InvariantCulture, "{0:0}x{1:0}", r.Sheet.WidthMm, r.Sheet.HeightMm)
                    : r.Sheet.Label;
                // AtLeast rows use the lower-bound message. Otherwise a unit cost of zero or less
                // shows the count alone, and a positive cost adds the money amount.
                return r.AtLeast
                    ? Loc.F("Msg_CapacityAtLeast", levha, r.Count)
                    : r.UnitCost <= 0
                        ? Loc.F("Msg_CapacityRow", levha, r.Count)
                        : Loc.F("Msg_CapacityRowCost", levha, r.Count, CostModel.Money(r.UnitCost));
            }).ToList();
            _durum.ForeColor = satirlar.Count > 0 ? UiColor.Muted : UiColor.Error;
            _durum.Text = satirlar.Count > 0 ? string.Join("  ·  ", satirlar) : Loc.T("Msg_CapacityNone");
        }

        // ---------- Proje ----------

        /// <summary>Proje dosyasi secim filtresi.</summary>
        private static string ProjeFiltresi => Loc.T("Prj_Filter") + $" (*{NestProject.Extension})|*{NestProject.Extension}";

        private void ProjeKaydet()
        {
            // The suggested file name is the cleaned job name with the project extension.
            using var dialog = new SaveFileDialog
            {
                Filter = ProjeFiltresi,
                DefaultExt = NestProject.Extension,
                FileName = OutputNames.Temiz(_job.Name) + NestProject.Extension
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // Stores the current job, result and Holes together, so opening the file restores all
            // three.
            new NestProject { Job = _job, Result = _result, Holes = Holes }.Save(dialog.FileName);
            _durum.ForeColor = UiColor.Muted;
            _durum.Text = Loc.F("Prj_Saved", dialog.FileName);
        }

        private void ProjeAc()
        {
            using var dialog = new OpenFileDialog { Filter = ProjeFiltresi };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            NestProject projeDosyasi;
            try
            {
                // I/O, invalid-data and JSON failures are turned into status messages. Any other
                // exception propagates.
                projeDosyasi = NestProject.Load(dialog.FileName);
            }
            catch (IOException)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = Loc.T("Prj_Unreadable");
                return;
            }
            catch (InvalidDataException e)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = e.Message;
                return;
            }
            catch (System.Text.Json.JsonException)
            {
                _durum.ForeColor = UiColor.Error;
                _durum.Text = Loc.T("Prj_Unreadable");
                return;
            }

            // The job, result and holes are replaced together from the file.
            _job = projeDosyasi.Job;
            _result = projeDosyasi.Result;
            Holes = projeDosyasi.Holes;
            // Siparis carpani sessizce sonraki seride (yeni desene, DXF'e) tasinmasin.
            _siparis.Value = 1;
            // The cutting panel changes only when the project stores cutting settings.
            if (_job.Cutting != null)
            {
                _cutting.Value = _job.Cutting;
            }
            // Rebinds the part grid to the loaded job's parts.
            ParcalariDoldur();
            if (_result != null)
            {
                // The loaded result is shown only when the project has one.
                SonucuGoster();
            }
            // The opened message replaces any status SonucuGoster set just before.
            _durum.ForeColor = UiColor.Muted;
            _durum.Text = Loc.F("Prj_Opened", Path.GetFileName(dialog.FileName));
        }
    }
}
