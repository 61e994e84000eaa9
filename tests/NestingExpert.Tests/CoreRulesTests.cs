/*
 * Tests core rules without the add-in: price text parsed into integer hundredths under several
 * cultures, cutting-settings validation, sheet filtering, pricing and pasted tables, splitting a
 * job by material around a solver delegate, DXF part import, and project save and load. Each test
 * builds its inputs inline and checks both the returned values and how many notes or errors were
 * reported.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NestingExpert.Core;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;
using Xunit;

namespace NestingExpert.Tests
{
    public class PriceTextTests
    {
        /// <summary>
        /// The result is the amount times 100. Under tr-TR, 1.234,56 is 1234.56 and gives 123456,
        /// and 12,5 gives 1250. Under en-US, 6,253.5 gives 625350.
        /// </summary>
        [Theory]
        [InlineData("tr-TR", "1.234,56", 123456)]
        [InlineData("tr-TR", "12,5", 1250)]
        [InlineData("fr-FR", "6 253,00", 625300)]
        [InlineData("en-US", "6,253.5", 625350)]
        public void ParsesAmountsToKurus(string kultur, string metin, long kurus)
        {
            Assert.True(PriceText.TryParse(metin, new CultureInfo(kultur), out long k, out var hata), hata);
            Assert.Equal(kurus, k);
        }

        /// <summary>
        /// Each case must yield exactly the listed key. Under tr-TR the comma is the decimal sign,
        /// so 1,234 has three decimals. Twenty nines is about 1e20, which is above long.MaxValue
        /// (about 9.2e18) even before scaling.
        /// </summary>
        [Theory]
        [InlineData("", PriceText.ErrEmpty)]
        [InlineData("-5", PriceText.ErrNegative)]
        [InlineData("1,234", PriceText.ErrDecimals)]
        [InlineData("12.34,5", PriceText.ErrFormat)]
        [InlineData("99999999999999999999", PriceText.ErrTooLarge)]
        public void RefusesWithAReason(string metin, string anahtar)
        {
            Assert.False(PriceText.TryParse(metin, new CultureInfo("tr-TR"), out _, out var hata));
            Assert.Equal(anahtar, hata);
        }
    }

    public class CuttingSettingsTests
    {
        [Fact]
        public void RouterRaisesGapsToTheToolAndDropsCommonLine()
        {
            // With an 8 mm router tool, the X gap of 3 rises to 8 and the Y gap of 10 is already
            // wide enough, so it stays. Common-line cutting is turned off, and two notes are
            // expected.
            var c = new CuttingSettings { Method = CuttingMethod.Router, ToolDiameterMm = 8, PartGapXMm = 3, PartGapYMm = 10, AllowCommonLine = true };
            var notlar = new List<string>();
            c.Validate(notlar);
            Assert.Equal(8, c.PartGapXMm);
            Assert.Equal(10, c.PartGapYMm);
            Assert.False(c.AllowCommonLine);
            Assert.Equal(2, notlar.Count);
        }

        [Fact]
        public void OtherMethodsClampNegativesAndKeepOnlyRightAngles()
        {
            // The negative gap and margin clamp to 0. Of the rotations, 0 and -90 remain, while 45
            // and 405 are dropped; 405 is 45 plus a full turn.
            var c = new CuttingSettings { Method = CuttingMethod.Laser, ToolDiameterMm = 0.2, PartGapXMm = -1, MarginTopMm = -2,
                AllowedRotations = new List<double> { 0, 45, -90, 405 } };
            var notlar = new List<string>();
            c.Validate(notlar);
            Assert.Equal(0, c.PartGapXMm);
            Assert.Equal(0, c.MarginTopMm);
            Assert.Equal(new List<double> { 0, -90 }, c.AllowedRotations);
            Assert.Equal(3, notlar.Count);

            // The same notes list is reused and its count is not checked again. An empty rotation
            // list becomes just 0.
            c.AllowedRotations = new List<double>();
            c.Validate(notlar);
            Assert.Equal(new List<double> { 0 }, c.AllowedRotations);
        }
    }

    public class SheetCatalogTests
    {
        [Fact]
        public void PricesByWeightAndSkipsUnpricedTwinsAndEmptyStock()
        {
            // Sheet 1 has no price and sheet 2 has no stock, and only sheets 0 and 3 are expected
            // back. Sheet 3 keeps a Cost of 0 despite its PricePerKg.
            var levhalar = new List<NestSheet>
            {
                new NestSheet { Id = 0, Label = "kg", WidthMm = 1000, HeightMm = 1000, ThicknessMm = 2, Material = "DKP", PricePerKg = 5000, Stock = 3 },
                new NestSheet { Id = 1, Label = "fiyatsiz", WidthMm = 2000, HeightMm = 1000, ThicknessMm = 2, Material = "S235", Stock = 3 },
                new NestSheet { Id = 2, Label = "stoksuz", WidthMm = 2000, HeightMm = 1000, ThicknessMm = 2, Material = "DKP", Cost = 100, Stock = 0 },
                new NestSheet { Id = 3, Label = "bilinmeyen", WidthMm = 2000, HeightMm = 1000, ThicknessMm = 2, Material = "unobtainium", PricePerKg = 10, Stock = 1 },
            };
            var notlar = new List<string>();
            var kullanilir = SheetCatalog.Usable(levhalar, notlar);
            Assert.Equal(new[] { 0, 3 }, kullanilir.Select(s => s.Id));
            // 1 m x 1 m x 2 mm celik = 15,7 kg x 50 TL
            Assert.Equal(78500, kullanilir[0].Cost);
            Assert.Equal(0, kullanilir[1].Cost);
            Assert.Equal(2, notlar.Count);
        }

        [Fact]
        public void PastedTableSkipsHeaderAndReportsBadRows()
        {
            // The pasted text holds a header row, a full row A, a row B with a non-numeric width
            // and only three cells, and a row C whose stock cell is empty.
            string metin = "Ad\tEn\tBoy\tEt\tMalzeme\tFiyat\tKg\tStok\n"
                         + "A\t3050\t2050\t2\tDKP\t6.253,00\t\t5\n"
                         + "B\tx\t1000\n"
                         + "C\t2000\t1000\t3\tAL\t12,345\t\t";
            var okunan = SheetCatalog.ParseTable(metin, new CultureInfo("tr-TR"), out var hatalar);
            Assert.Equal(new[] { "A", "C" }, okunan.Select(s => s.Label));
            Assert.Equal(625300, okunan[0].Cost);
            Assert.Equal(5, okunan[0].Stock);
            // Row C's empty stock cell becomes 999.
            Assert.Equal(999, okunan[1].Stock);
            Assert.Equal(2, hatalar.Count);
        }
    }

    public class MaterialSolverTests
    {
        static NestPart Parca(int id, string malzeme) => new NestPart { Id = id, Name = "p" + id, Quantity = 1, Material = malzeme,
            OuterContour = new List<Point2> { new Point2(0, 0), new Point2(10, 0), new Point2(10, 10) } };

        [Fact]
        public void SplitsByFamilySharesStockAndReportsPartsWithoutASheet()
        {
            var job = new NestJob
            {
                Parts = { Parca(0, "DKP"), Parca(1, "S235"), Parca(2, "AISI 304"), Parca(3, "Aluminyum 5754") },
                Sheets =
                {
                    new NestSheet { Id = 0, WidthMm = 1000, HeightMm = 1000, Material = "DKP", Stock = 2 },
                    new NestSheet { Id = 1, WidthMm = 1000, HeightMm = 1000, Material = "Paslanmaz", Stock = 1 },
                },
            };
            var gorulen = new List<NestJob>();
            // The delegate records each job it receives and returns a success that puts every part
            // of that job on the job's first sheet, with cost 10 and utilization 0.5.
            var r = MaterialSolver.Run(job, j =>
            {
                gorulen.Add(j);
                var sonuc = new NestResult { Success = true, TotalCost = 10 };
                foreach (var p in j.Parts)
                    sonuc.Layouts.Add(new NestLayout { SheetId = j.Sheets[0].Id, Utilization = 0.5, Placements = { new Placement { PartId = p.Id } } });
                return new SolverProcess.Outcome { Result = sonuc };
            });

            Assert.True(r.Ok);
            // There are two calls for four materials. Group one yields two layouts and group two
            // yields one, and only part 3 is unplaced, so part 2 is solved with the Paslanmaz
            // sheet and part 3 never reaches the delegate.
            Assert.Equal(2, gorulen.Count);
            Assert.Equal(new[] { 0, 1 }, gorulen[0].Parts.Select(p => p.Id));      // celik ailesi birlikte
            Assert.Equal(new[] { 0 }, gorulen[0].Sheets.Select(s => s.Id));
            Assert.Equal(new[] { 1 }, gorulen[1].Sheets.Select(s => s.Id));
            Assert.Equal(3, r.Result.Unplaced.Single().PartId);                     // aluminyum levhasi yok
            Assert.Equal("Slv_NoMaterialSheet", r.Result.Unplaced[0].ReasonCode);
            // Layout numbering restarts for each group: the first call's two layouts are 1 and 2,
            // and the second call's single layout is 1 again.
            Assert.Equal(new[] { 1, 2, 1 }, r.Result.Layouts.Select(l => l.Index));
            Assert.Equal(20, r.Result.TotalCost);
            Assert.Equal(0.5, r.Result.Utilization, 6);
            // Run leaves the stock of the caller's sheets unchanged.
            Assert.Equal(2, job.Sheets[0].Stock);
        }

        [Fact]
        public void StopsAtTheFirstFailedGroup()
        {
            var job = new NestJob { Parts = { Parca(0, "DKP"), Parca(1, "AISI 304") },
                Sheets = { new NestSheet { Id = 0, Material = "DKP" }, new NestSheet { Id = 1, Material = "304" } } };
            // The delegate's error text is passed through unchanged as Run's Error.
            var r = MaterialSolver.Run(job, j => new SolverProcess.Outcome { Error = "cozucu yok" });
            Assert.False(r.Ok);
            Assert.Equal("cozucu yok", r.Error);
        }
    }

    public class ProjectAndImportTests
    {
        [Fact]
        public void DxfImportReadsTheOutlineAndHolesAndRefusesTwoParts()
        {
            string klasor = Ortam.Hazirla(), tek = System.IO.Path.Combine(klasor, "flans.dxf"), iki = System.IO.Path.Combine(klasor, "iki.dxf");
            // Builds a closed LWPOLYLINE square (group 70 set to 1) with its lower-left corner at
            // x, y and side a. DXF group codes 10 and 20 carry the vertex coordinates.
            string Kare(double x, double y, double a) =>
                $"0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n10\n{x}\n20\n{y}\n10\n{x + a}\n20\n{y}\n10\n{x + a}\n20\n{y + a}\n10\n{x}\n20\n{y + a}\n";
            // The file holds one square spanning 100 to 300, a circle of radius 25 at the square's
            // centre, and a TEXT entity reading flans.
            System.IO.File.WriteAllText(tek, "0\nSECTION\n2\nENTITIES\n" + Kare(100, 100, 200) + "0\nCIRCLE\n8\n0\n10\n200\n20\n200\n40\n25\n"
                + "0\nTEXT\n8\n0\n1\nflans\n0\nENDSEC\n0\nEOF\n");
            // L bicimli parcanin kolu icindeki kutu deligi degil, ikinci bir parca.
            System.IO.File.WriteAllText(iki, "0\nSECTION\n2\nENTITIES\n0\nLWPOLYLINE\n90\n6\n70\n1\n10\n0\n20\n0\n10\n300\n20\n0\n10\n300\n20\n100\n"
                + "10\n100\n20\n100\n10\n100\n20\n300\n10\n0\n20\n300\n" + Kare(200, 200, 50) + "0\nENDSEC\n0\nEOF\n");

            var r = NestingExpert.Core.Dxf.DxfPartImport.Read(tek, 7);
            Assert.Null(r.Error);
            Assert.Equal("flans", r.Part.Name);
            Assert.Equal(7, r.Part.Id);
            // The outline is expected to span X 0 to 200, which is the square shifted left by 100.
            // The hole's lowest X of 75 matches the circle's 175 after the same shift.
            Assert.Equal(200, r.Part.OuterContour.Max(p => p.X), 3);
            Assert.Equal(0, r.Part.OuterContour.Min(p => p.X), 3);
            Assert.Equal(75, r.Holes.Single().Min(p => p.X), 1);
            Assert.Single(r.Warnings);

            var hata = NestingExpert.Core.Dxf.DxfPartImport.Read(iki, 8);
            Assert.Null(hata.Part);
            Assert.Equal(NestingExpert.Core.Localization.Loc.F("Imp_Failed", "iki", NestingExpert.Core.Localization.Loc.T("Imp_MultipleParts")), hata.Error);
        }

        [Fact]
        public void ProjectKeepsJobResultAndHolesAndRefusesANewerSchema()
        {
            string yol = System.IO.Path.Combine(Ortam.Hazirla(), "is.nexproj");
            var job = SolverTests.IkiMalzeme();
            var sonuc = MaterialSolver.Run(job).Result;
            var delikler = new Dictionary<int, List<List<Point2>>> { [0] = new List<List<Point2>> { new List<Point2> { new Point2(1, 1), new Point2(2, 1), new Point2(2, 2) } } };
            new NestingExpert.Core.Settings.NestProject { Job = job, Result = sonuc, Holes = delikler }.Save(yol);

            var p = NestingExpert.Core.Settings.NestProject.Load(yol);
            Assert.Equal(job.Parts.Select(x => x.Quantity), p.Job.Parts.Select(x => x.Quantity));
            Assert.Equal(sonuc.Layouts.Sum(l => l.Placements.Count), p.Result.Layouts.Sum(l => l.Placements.Count));
            Assert.Equal("Slv_TooLarge", p.Result.Unplaced.Single(u => u.PartId == 3).ReasonCode);
            Assert.Equal(3, p.Holes[0][0].Count);

            // The replacement text includes the newline, the two-space indent and the following
            // job key, so it only matches the layout that Save writes. If nothing is replaced,
            // Load does not throw and the test fails.
            System.IO.File.WriteAllText(yol, System.IO.File.ReadAllText(yol).Replace("\"schema_version\": 1,\n  \"job\"", "\"schema_version\": 2,\n  \"job\""));
            var ex = Assert.Throws<System.IO.InvalidDataException>(() => NestingExpert.Core.Settings.NestProject.Load(yol));
            Assert.Equal(NestingExpert.Core.Localization.Loc.T("Prj_TooNew"), ex.Message);
        }
    }
}
