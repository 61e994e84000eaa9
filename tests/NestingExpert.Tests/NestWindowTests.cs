/*
 * Drives the nest dialog through its real controls on a shown window. Each test builds the dialog
 * from the two-material job, adds one square hole on part 0, and writes output into its own
 * folder. Controls are found by their properties, such as text, width, padding or font size,
 * because the dialog exposes no fields. Buttons are clicked with PerformClick, and results are
 * read back from the status label, the KPI label, the sheet combo and the files written. Tuslarla
 * replays real mouse and key input for the sheets-tab paste and price checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NestingExpert.AddIn.Licensing;
using NestingExpert.AddIn.UI;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Xunit;

namespace NestingExpert.Tests
{
    public class NestWindowTests : IDisposable
    {
        /// <summary>
        /// Held for the whole test and disposed in Dispose; nothing else in this class uses it.
        /// </summary>
        private readonly LicenseKit _kit = new LicenseKit();
        /// <summary>
        /// Field initializers run before the constructor, so Ortam.Hazirla has already redirected
        /// the config and data folders before the dialog is built. The GUID keeps each test's DXF,
        /// PDF and CSV files apart, so file counts only see this test's output.
        /// </summary>
        private readonly string _cikti = Directory.CreateDirectory(Path.Combine(Ortam.Hazirla(), "cikti-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Not readonly, because the paste test throws away the shown dialog and puts a fresh,
        /// unshown one here.
        /// </summary>
        private NestDialog _pencere;

        public NestWindowTests()
        {
            // The asserts compare against Loc.T and Loc.F text, and Dugme finds buttons by their
            // localized caption, so the language must be fixed before the dialog is built.
            Loc.Set(Loc.Lang.English);
            _pencere = YeniPencere();
            // Shown non-modally so every control is created and laid out before the tests click
            // and read them.
            _pencere.Show();
        }

        /// <summary>
        /// The settings reuse the job's own sheets and cutting values. Part 0 gets one 30 x 30
        /// square hole from (50,50) to (80,80), which is what later puts an inner-contour layer
        /// into the DXF files.
        /// </summary>
        private NestDialog YeniPencere()
        {
            var job = SolverTests.IkiMalzeme();
            var ayar = new NestSettings { Sheets = job.Sheets, Cutting = job.Cutting, Output = { Folder = _cikti } };
            return new NestDialog(job, ayar)
            {
                Holes = new Dictionary<int, List<List<Point2>>> { [0] = new List<List<Point2>>
                    { new List<Point2> { new Point2(50, 50), new Point2(80, 50), new Point2(80, 80), new Point2(50, 80) } } },
            };
        }

        public void Dispose()
        {
            // Disposes whichever dialog is current, including the replacement that the paste test
            // creates.
            _pencere.Dispose();
            _kit.Dispose();
        }

        /// <summary>
        /// Searches the whole control tree. Single throws on zero or on several matches, so every
        /// predicate below must pick out exactly one control.
        /// </summary>
        private T Bul<T>(Func<T, bool> kosul) where T : Control => Ortam.Denetimler<T>(_pencere).Single(kosul);
        private Button Dugme(string anahtar) => Bul<Button>(b => b.Text == Loc.T(anahtar));
        /// <summary>
        /// Of the two grids, only the sheets grid allows adding rows, so the grid that does not is
        /// the parts grid.
        /// </summary>
        private DataGridView Parcalar => Bul<DataGridView>(g => !g.AllowUserToAddRows);
        /// <summary>
        /// The status label is the only label with 12-pixel horizontal padding.
        /// </summary>
        private string Durum => Bul<Label>(l => l.Padding == new Padding(12, 0, 12, 0)).Text;

        /// <summary>Yeni pencereyi program gibi ShowDialog ile acar (tuslar ancak gercek dongude ProcessCmdKey'den
        /// gecer; Mono gosterilip gizlenmis pencereyi kilitli acar) ve adimlari sirayla kosar: hucreye tiklayip
        /// tuslara basar (gercek X olaylari, xdotool), kosul saglanana (en fazla 10 sn) dek bekler. Son adimdan ya
        /// da zaman asimindan sonra pencere kapanir.</summary>
        private bool Tuslarla(DataGridView izgara, params (int Sutun, int Satir, string Tuslar, Func<bool> Kosul)[] adimlar)
        {
            // -1 means no step has started yet; the first tick starts step 0.
            int i = -1;
            bool tamam = true;
            System.Diagnostics.Process x = null;
            // There is no deadline until a step has been sent.
            var bitis = DateTime.MaxValue;
            // A WinForms timer ticks on the UI thread inside ShowDialog's loop, so the step
            // conditions can read controls directly.
            var t = new Timer { Interval = 20 };
            t.Tick += (s, e) =>
            {
                // A step is still pending while xdotool is running or while its condition is
                // false.
                if (i >= 0 && !(x.HasExited && adimlar[i].Kosul()))
                {
                    // When the 10-second deadline passes, the run is marked failed and i jumps to
                    // the last step, so the ++i below ends it.
                    if (DateTime.UtcNow < bitis) return;
                    tamam = false;
                    i = adimlar.Length - 1;
                }
                // Closing the dialog is what lets ShowDialog return.
                if (++i == adimlar.Length) { t.Stop(); _pencere.Close(); return; }
                // Aims at the centre of the target cell. For example, a cell rectangle of
                // (100,20,80,22) gives client point (140,31), which is then converted to screen
                // coordinates for xdotool.
                var r = izgara.GetCellDisplayRectangle(adimlar[i].Sutun, adimlar[i].Satir, false);
                var p = izgara.PointToScreen(new System.Drawing.Point(r.X + r.Width / 2, r.Y + r.Height / 2));
                // xdotool clicks to select the cell, waits 0.3 s for the grid to react, and then
                // types the step's keys.
                x = System.Diagnostics.Process.Start("xdotool", $"mousemove {p.X} {p.Y} click 1 sleep 0.3 {adimlar[i].Tuslar}");
                bitis = DateTime.UtcNow.AddSeconds(10);
            };
            t.Start();
            // Blocks until the timer closes the dialog.
            _pencere.ShowDialog();
            t.Dispose();
            return tamam;
        }

        [Fact]
        public void NestsTheIncludedPartsTimesTheOrderSetsAndShowsEachSheet()
        {
            Parcalar.Rows[3].Cells[0].Value = false;                      // 1500 mm'lik parca dahil degil
            // The order-count spinner is the only NumericUpDown with a maximum of 9999. Setting it
            // to 2 doubles every included quantity.
            Bul<NumericUpDown>(n => n.Maximum == 9999).Value = 2;
            Dugme("Btn_Nest").PerformClick();

            // The sheet picker lists one entry per nested sheet.
            var levhalar = Bul<ComboBox>(c => c.DropDownStyle == ComboBoxStyle.DropDownList && c.Width == 160);
            Assert.True(levhalar.Items.Count > 1);
            // The 12-point label is the KPI line, and it must begin with the sheet count shown in
            // the picker.
            Assert.StartsWith(Loc.F("Kpi_Sheets", levhalar.Items.Count), Bul<Label>(l => l.Font.Size == 12f).Text);
            Assert.Contains(" / 40 ", Bul<Label>(l => l.Font.Size == 12f).Text);   // (10 + 8 + 2) x 2
            // Stok yetmedi; dahil edilmeyen 3 numara listede yok, yerlesmeyen coze DXF yazilmaz.
            Assert.StartsWith(Loc.T("Msg_Unplaced") + "0 x", Durum);
            // Part 1's shortage is reported with the no-stock reason.
            Assert.Contains(Loc.T("Slv_NoStock"), Durum);
            Assert.DoesNotContain("3 x", Durum);
            Assert.False(Dugme("Btn_Dxf").Enabled);

            // Capacity is asked for the part in the current row, here row 0.
            Parcalar.CurrentCell = Parcalar.Rows[0].Cells[1];
            Dugme("Btn_Capacity").PerformClick();
            // The job name is removed from the status text, and only the part before the first
            // colon of the formatted message is compared, so the row's name and cost values do not
            // matter.
            Assert.StartsWith(Loc.F("Msg_CapacityRowCost", "", 8, "").Split(':')[0], Durum.Replace("iki-malzeme", ""));

            // Kutusu gercek izinden buyuk tahmin edilen parca istenen her adede sigarsa sayi "en az"dir.
            var kare = new NestPart { Id = 9, Name = "kare", Quantity = 1, Material = "DKP", ThicknessMm = 2,
                OuterContour = { new Point2(400, 400), new Point2(500, 400), new Point2(500, 500), new Point2(400, 500) } };
            var job = SolverTests.IkiMalzeme();
            // The square sits at offset (400,400), away from the origin.
            Assert.True(NestingExpert.Core.CapacityProbe.Run(kare, job.Sheets, job.Cutting).Single().AtLeast);
        }

        [Fact]
        public void WritesDxfThenPdfAndCsvEachCountedUntilTheTrialIsUsedUp()
        {
            // The new counter is registered with the add-in's Trial and starts with Used at 0, so
            // the counts below come from this test only.
            var sayac = Ortam.YeniSayac();
            // Column 5 of the sheets grid holds the price as a long integer. Here 490000 shows as
            // 4.900,00, so two sheets at this price give the 9.800,00 that is checked in the PDF.
            Bul<DataGridView>(g => g.AllowUserToAddRows).Rows[0].Cells[5].Value = 490000L;   // DKP levhasi 4.900,00
            // Excluding parts 1 and 3 leaves only the DKP parts 0 and 2, so the nest can place
            // everything and the DXF button becomes enabled.
            Parcalar.Rows[1].Cells[0].Value = false;
            Parcalar.Rows[3].Cells[0].Value = false;
            Dugme("Btn_Nest").PerformClick();

            Dugme("Btn_Dxf").PerformClick();
            var dxf = Directory.GetFiles(_cikti, "*.dxf");
            // One DXF file is written per sheet in the picker.
            Assert.Equal(Bul<ComboBox>(c => c.Width == 160).Items.Count, dxf.Length);
            // The files are sorted by name before the first one is checked for the inner layer
            // that comes from part 0's hole.
            Assert.Contains("NEST_INNER", File.ReadAllText(dxf.OrderBy(f => f).First()));
            Assert.StartsWith(Loc.F("Msg_DxfWritten", dxf.Length, _cikti), Durum);
            // Each successful output is counted once: the DXF write gives 1, and the report below
            // gives 2.
            Assert.Equal(1, sayac.Used);

            Dugme("Btn_Report").PerformClick();
            // The PDF and CSV file names are built from the job name.
            string pdf = File.ReadAllText(Path.Combine(_cikti, "iki-malzeme_kesim-raporu.pdf"));
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("(9.800,00) Tj", pdf);                                          // 2 levha, pencerenin yazdigi gibi
            Assert.Contains(Loc.T("Rep_CutLength"), File.ReadAllText(Path.Combine(_cikti, "iki-malzeme_kesim-raporu.csv")));
            Assert.Equal(2, sayac.Used);

            // Parca secimi degisti, ikinci cozum cozucuda basarisiz: eski sonuc ne gosterilir ne yazilir.
            Parcalar.Rows[0].Cells[0].Value = false;
            // With a null script the solver executable is absent only during this click; Dispose
            // restores it afterwards.
            using (new CozucuYerine(null)) Dugme("Btn_Nest").PerformClick();
            Assert.Equal("nesting-svc.exe bulunamadi.", Durum);
            // The sheet list is emptied, so no stale layout remains.
            Assert.Empty(Bul<ComboBox>(c => c.Width == 160).Items);
            Assert.False(Dugme("Btn_Dxf").Enabled || Dugme("Btn_Report").Enabled || Dugme("Btn_SaveProject").Enabled);

            // Three more successes raise Used from 2 to 5. The next nest is then refused with the
            // trial-count-up message, which has 5 as its count argument.
            sayac.RecordSuccessfulOutput(); sayac.RecordSuccessfulOutput(); sayac.RecordSuccessfulOutput();
            Dugme("Btn_Nest").PerformClick();
            Assert.False(Dugme("Btn_Dxf").Enabled);
            Assert.False(Dugme("Btn_Report").Enabled);
            Assert.Equal(Loc.F("Gate_TrialCountUp", 5, "https://vendor.example"), Durum);
        }

        [Fact]
        public void SheetsTabPastesATableAndRefusesABadPrice()
        {
            // Row 0 is the DKP sheet, and column 5 is its price.
            var levhalar = Bul<DataGridView>(g => g.AllowUserToAddRows);
            // Fiyat hucresi yalniz PriceText'in kabul ettigi tutari alir.
            foreach (var (metin, beklenen) in new[] { ("12.34", 1234L), ("12.345", 1234L) })
            {
                levhalar.CurrentCell = levhalar.Rows[0].Cells[5];
                levhalar.BeginEdit(true);
                levhalar.EditingControl.Text = metin;
                // EndEdit makes the cell parse the typed text, so the value read below is the
                // parsed result.
                levhalar.EndEdit();
                levhalar.CancelEdit();
                // "12.34" is stored as 1234. "12.345" must still leave 1234 in the cell.
                Assert.Equal(beklenen, (long)levhalar.Rows[0].Cells[5].Value);
            }

            // Kullanicinin tuslari: Ctrl+V tabloyu ekler; gecersiz fiyat kabul edilmez, PriceCell'in yazisi
            // durum satirinda kirmizi gorunur.
            _pencere.Dispose();
            // The new dialog is not shown here; Tuslarla opens it with ShowDialog.
            _pencere = YeniPencere();
            // Tab index 1 holds the sheets grid.
            Bul<TabControl>(t => true).SelectedIndex = 1;
            levhalar = Bul<DataGridView>(g => g.AllowUserToAddRows);
            // The count includes the add-row at the bottom.
            int once = levhalar.Rows.Count;
            // The clipboard holds a header line, one valid row with price 4,000.50 in column 6,
            // and a third line, "broken", that cannot be read. Sht_PasteBadRow is expected with 3,
            // the number of that line.
            Clipboard.SetText("Label\tWidth\tHeight\n3000x1500\t3000\t1500\t3\tDKP\t4,000.50\t\t7\nbroken\tx\n");
            // This is the exact text PriceCell gives for a format error under the current culture,
            // which is English here.
            string hata = PriceCell.Hata(NestingExpert.Core.Cost.PriceText.ErrFormat, System.Globalization.CultureInfo.CurrentCulture);
            // Step 1 clicks row 0 and pastes, then waits for one new row and the bad-row message.
            // Step 2 types "abc" into row 1's price cell and tabs out, then waits for the format
            // error.
            Assert.True(Tuslarla(levhalar,
                (1, 0, "key ctrl+v", () => levhalar.Rows.Count == once + 1 && Durum.Contains(Loc.F("Sht_PasteBadRow", 3))),
                (5, 1, "key a b c Tab", () => Durum == hata)), Durum);
            // The pasted row takes the add-row's old index. For example, with 2 sheets plus the
            // add-row, once is 3 and the pasted row is at index 2.
            Assert.Equal("3000x1500", levhalar.Rows[once - 1].Cells[0].Value);
            // "4,000.50" under English culture becomes 400050.
            Assert.Equal(400050L, levhalar.Rows[once - 1].Cells[5].Value);
            Assert.Equal(Calvedor.Sw.Ui.UiColor.Error, Bul<Label>(l => l.Text == hata).ForeColor);
            // The rejected "abc" leaves row 1's price at the 3000 that the job gave it.
            Assert.Equal(3000L, levhalar.Rows[1].Cells[5].Value);
        }
    }
}
