/*
 * Tests the solver on three levels: MaterialSolver in process on the shared two-material job,
 * SolverProcess on bad JSON and behind a noisy stderr, and the nex.exe command-line host started
 * as a child process. The nex.exe tests cover its window mode, its job-mode exit codes, and a copy
 * of the program folder without the solver. IkiMalzeme builds the job that the window tests also
 * use. Nex runs nex.exe and returns its exit code together with its stdout and stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NestingExpert.Core;
using NestingExpert.Core.Contract;
using Xunit;

namespace NestingExpert.Tests
{
    public class SolverTests
    {
        /// <summary>
        /// An axis-aligned w x h rectangle with one corner at the origin and a thickness of 2.
        /// </summary>
        static NestPart Dikdortgen(int id, string malzeme, double w, double h, int adet) => new NestPart
        {
            Id = id, Name = "p" + id, Quantity = adet, Material = malzeme, ThicknessMm = 2,
            OuterContour = { new Point2(0, 0), new Point2(w, 0), new Point2(w, h), new Point2(0, h) },
        };

        /// <summary>
        /// The job asks for 21 pieces (10 + 8 + 2 + 1). Three DKP sheets and one sheet of the other
        /// material are in stock. The margins differ on every side and the X and Y gaps differ, so
        /// a swapped axis or side breaks the bound checks. Part 3 is 1500 mm long, which is longer
        /// than either sheet. No rotations are allowed unless a test sets some.
        /// </summary>
        internal static NestJob IkiMalzeme() => new NestJob
        {
            Name = "iki-malzeme",
            Parts = { Dikdortgen(0, "DKP", 300, 200, 10), Dikdortgen(1, "AISI 304", 500, 120, 8), Dikdortgen(2, "DKP", 100, 800, 2),
                      Dikdortgen(3, "DKP", 1500, 50, 1) },
            Sheets =
            {
                new NestSheet { Id = 0, WidthMm = 1000, HeightMm = 700, Stock = 3, Cost = 1000, Material = "DKP" },
                new NestSheet { Id = 1, WidthMm = 1200, HeightMm = 500, Stock = 1, Cost = 3000, Material = "Paslanmaz" },
            },
            Cutting = new CuttingSettings { Method = CuttingMethod.Laser, PartGapXMm = 7, PartGapYMm = 11,
                MarginLeftMm = 10, MarginRightMm = 20, MarginBottomMm = 30, MarginTopMm = 40, AllowedRotations = { } },
        };

        [Fact]
        public void TwoMaterialsAreNestedOnTheirOwnSheetsInsideTheMarginsAndApartByTheGaps()
        {
            var job = IkiMalzeme();
            // Allowing 90 degrees lets parts turn; the test later checks that at least one did.
            job.Cutting.AllowedRotations = new List<double> { 0, 90 };
            var sonuc = MaterialSolver.Run(job);
            Assert.True(sonuc.Ok, sonuc.Error);
            var r = sonuc.Result;

            var parcalar = job.Parts.ToDictionary(p => p.Id);
            var c = job.Cutting;
            foreach (var lay in r.Layouts)
            {
                var levha = job.Sheets.Single(s => s.Id == lay.SheetId);
                var kutular = lay.Placements.Select(p =>
                {
                    // A DKP part may only lie on the DKP sheet, and a non-DKP part only on the
                    // other sheet.
                    Assert.Equal(levha.Material == "DKP", parcalar[p.PartId].Material == "DKP");
                    // Placements are transformed the same way the DXF writer does, and each part's
                    // bounding box is taken from the result.
                    var q = NestingExpert.Core.Dxf.DxfWriter.Transform(parcalar[p.PartId].OuterContour, p);
                    return (X0: q.Min(v => v.X), Y0: q.Min(v => v.Y), X1: q.Max(v => v.X), Y1: q.Max(v => v.Y));
                }).ToList();
                foreach (var k in kutular)
                {
                    // On sheet 0 (1000 x 700) the boxes must fit inside X 10..980 and Y 30..660.
                    // The 1e-6 tolerance allows for rounding.
                    Assert.True(k.X0 >= c.MarginLeftMm - 1e-6 && k.Y0 >= c.MarginBottomMm - 1e-6);
                    Assert.True(k.X1 <= levha.WidthMm - c.MarginRightMm + 1e-6 && k.Y1 <= levha.HeightMm - c.MarginTopMm + 1e-6);
                }
                for (int i = 0; i < kutular.Count; i++)
                    for (int j = i + 1; j < kutular.Count; j++)
                    {
                        var (a, b) = (kutular[i], kutular[j]);
                        // Two boxes pass if they are apart by at least the gap on one axis. For
                        // example, a.X1 = 310 and b.X0 = 317 meets the 7 mm X gap.
                        bool yanYana = a.X1 + c.PartGapXMm <= b.X0 + 1e-6 || b.X1 + c.PartGapXMm <= a.X0 + 1e-6;
                        bool ustUste = a.Y1 + c.PartGapYMm <= b.Y0 + 1e-6 || b.Y1 + c.PartGapYMm <= a.Y0 + 1e-6;
                        Assert.True(yanYana || ustUste, $"{lay.SheetId}: {a} / {b}");
                    }
            }
            // At most the 3 DKP sheets in stock are used, and exactly one of the single stainless
            // sheet.
            Assert.True(r.Layouts.Count(l => l.SheetId == 0) <= 3);
            Assert.Equal(1, r.Layouts.Count(l => l.SheetId == 1));
            // 18 of the 21 requested pieces are placed.
            Assert.Equal(18, r.Layouts.Sum(l => l.Placements.Count));
            Assert.Contains(r.Layouts.SelectMany(l => l.Placements), p => p.RotationDeg == 90);

            // Paslanmaz levha tek: sigmayan 304 parcalar stok bitince, 1500 mm'lik parca hicbir levhaya sigmaz.
            Assert.False(r.Success);
            Assert.Equal("Slv_TooLarge", r.Unplaced.Single(u => u.PartId == 3).ReasonCode);
            var stoksuz = r.Unplaced.Single(u => u.PartId == 1);
            Assert.Equal("Slv_NoStock", stoksuz.ReasonCode);
            // Every part-1 piece is either placed or reported as unplaced; none is lost.
            Assert.Equal(8, stoksuz.Quantity + r.Layouts.Sum(l => l.Placements.Count(p => p.PartId == 1)));
            // Each layout is charged its sheet's cost once.
            Assert.Equal(r.Layouts.Sum(l => job.Sheets.Single(s => s.Id == l.SheetId).Cost), r.TotalCost);
            Assert.InRange(r.Utilization, 0.01, 1);
        }

        [Fact]
        public void UnreadableInputGivesTheSolversMessage()
        {
            // The error returned must carry the solver's own message about input it could not
            // read.
            var sonuc = SolverProcess.Run("{ bu json degil");
            Assert.False(sonuc.Ok);
            Assert.Contains("the job could not be read", sonuc.Error);
        }

        [Fact]
        public async System.Threading.Tasks.Task ASolverThatWritesMuchToStderrBeforeItsResultIsStillRead()
        {
            string tam = Path.Combine(Ortam.Hazirla(), "gurultu.json");
            // Removing index 3 before index 1 keeps index 1 on part 1. Only parts 0 and 2 remain,
            // giving 12 DKP pieces, all of which fit.
            var job = IkiMalzeme();
            job.Parts.RemoveAt(3);
            job.Parts.RemoveAt(1);
            File.WriteAllText(tam, JsonContract.ToJson(job));
            // Cozucu sonucundan once stderr borusunun alabileceginden cok tani yazisi yazar.
            using (new CozucuYerine("head -c 300000 /dev/zero | tr '\\0' x >&2; exec mono \"" + CozucuYerine.Asil + "\""))
            {
                // Runs on a worker thread and races a 60-second delay, so a run that blocks makes
                // the test fail instead of hang.
                var cozum = System.Threading.Tasks.Task.Run(() => SolverProcess.Run(job));
                Assert.Same(cozum, await System.Threading.Tasks.Task.WhenAny(cozum, System.Threading.Tasks.Task.Delay(60000)));
                Assert.True((await cozum).Ok, (await cozum).Error);
                // nex.exe also picks up the replaced solver, so the same stderr noise is tested
                // through the command line.
                var nex = System.Threading.Tasks.Task.Run(() => Nex(AppDomain.CurrentDomain.BaseDirectory, "--job", tam));
                Assert.Same(nex, await System.Threading.Tasks.Task.WhenAny(nex, System.Threading.Tasks.Task.Delay(60000)));
                // 12 / 12 means all 10 + 2 pieces were placed.
                Assert.Contains("yerlesen     : 12 / 12", (await nex).Cikti);
            }
        }

        [Fact]
        public void NexUiNestSolvesTheSavedJobInTheNestWindow()
        {
            string tmp = Ortam.Hazirla(), is_ = Path.Combine(tmp, "pencere.json"), dokum = Path.Combine(tmp, "pencere-dokum.json");
            File.WriteAllText(is_, JsonContract.ToJson(IkiMalzeme()));
            // --run makes the window solve as soon as it opens.
            var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nex.exe"), $"--ui nest --job \"{is_}\" --run")
            { UseShellExecute = false };
            // The child gets the dump path through SolverProcess.DumpEnvVar, and the test then
            // reads from that file the job that was sent to the solver.
            psi.EnvironmentVariables[SolverProcess.DumpEnvVar] = dokum;
            using (var p = Process.Start(psi))
            {
                try
                {
                    // Pencere acilista cozer; paslanmaz grubu ikinci cozumdur ve isin 1200x500 levhasini tasir,
                    // ayarlardaki levhalardan ayri bir kimlikle.
                    NestJob giden = null;
                    Assert.True(Ortam.Bekle(() =>
                    {
                        // A missing or half-written file fails to deserialize and counts as not
                        // ready yet, so Bekle keeps polling.
                        try { giden = System.Text.Json.JsonSerializer.Deserialize<NestJob>(File.ReadAllText(dokum), JsonContract.Options); }
                        catch (Exception) { return false; }
                        return giden.Sheets.Any(s => s.WidthMm == 1200 && s.HeightMm == 500);
                    }));
                    // The sheet ids in the sent job must be distinct.
                    Assert.Equal(giden.Sheets.Count, giden.Sheets.Select(s => s.Id).Distinct().Count());
                }
                finally { p.Kill(); }
            }
        }

        [Fact]
        public void NexUiOpensTheAddinWindowsByNameAndTheirButtonsCloseThem()
        {
            Ortam.Hazirla();
            // Main is non-public, so it is reached by reflection. It runs in this process so that
            // Pencerelerle can see its forms in Application.OpenForms.
            var main = Type.GetType("NestingExpert.Cli.Program, nex", true)
                .GetMethod("Main", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            foreach (var ad in new[] { "settings", "license", "about" })
            {
                bool acikKaldi = false;
                // Kaydet / Kapat dugmesine basilir; pencere kapanmazsa test takilmasin diye 2 sn sonra zorla kapatilir.
                var pencereler = Ortam.Pencerelerle(() => Assert.Equal(0, main.Invoke(null, new object[] { new[] { "--ui", ad } })), f =>
                {
                    ((Button)(f.AcceptButton ?? f.CancelButton)).PerformClick();
                    // This timer closes the window if the button did not, so that Main returns.
                    var t = new Timer { Interval = 2000 };
                    t.Tick += (s, e) => { t.Dispose(); if (!f.IsDisposed && f.Visible) { acikKaldi = true; f.Close(); } };
                    t.Start();
                });
                // Each name must open exactly one window.
                Assert.Single(pencereler);
                Assert.False(acikKaldi, ad);
            }
            var yanlis = Nex(AppDomain.CurrentDomain.BaseDirectory, "--ui", "kapak");
            // An unknown window name gives exit code 2.
            Assert.Equal(2, yanlis.Kod);
            Assert.Contains("Bilinmeyen pencere: kapak", yanlis.Cikti);
        }

        static (int Kod, string Cikti) Nex(string klasor, params string[] argumanlar)
        {
            // Every argument is wrapped in double quotes and joined with spaces.
            var psi = new ProcessStartInfo(Path.Combine(klasor, "nex.exe"), string.Join(" ", argumanlar.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // Stdout is read to its end before stderr, and both are joined into one text.
                string cikti = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, cikti);
            }
        }

        [Fact]
        public void NexJobExitCodes()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory, tmp = Ortam.Hazirla();
            string tam = Path.Combine(tmp, "tam.json"), eksik = Path.Combine(tmp, "eksik.json"), bozuk = Path.Combine(tmp, "bozuk.json");
            var job = IkiMalzeme();
            job.Parts.RemoveAt(3);
            job.Parts.RemoveAt(1);
            File.WriteAllText(tam, JsonContract.ToJson(job));
            File.WriteAllText(eksik, JsonContract.ToJson(IkiMalzeme()));
            File.WriteAllText(bozuk, "{\"parts\": [");

            var r = Nex(bin, "--help");
            Assert.Equal(0, r.Kod);
            Assert.Contains("nex — Nesting Expert komut satiri", r.Cikti);
            // With no arguments the help text is not printed.
            Assert.DoesNotContain("nex — Nesting Expert komut satiri", Nex(bin).Cikti);   // argumansiz: aktif dokuman
            r = Nex(bin, "--job", tam);
            Assert.Equal(0, r.Kod);
            Assert.Contains("yerlesen     : 12 / 12", r.Cikti);
            r = Nex(bin, "--job", eksik);
            // A job with pieces that cannot be placed gives exit code 5 and lists them.
            Assert.Equal(5, r.Kod);
            Assert.Contains("yerlesmedi: parca 3 x1", r.Cikti);
            // Both a missing file and broken JSON give exit code 2.
            Assert.Equal(2, Nex(bin, "--job", Path.Combine(tmp, "yok.json")).Kod);
            Assert.Equal(2, Nex(bin, "--job", bozuk).Kod);
            Assert.Equal(7, Nex(bin, "--job", tam, "--dxf", tmp).Kod);

            // Cozucusu olmayan bir kopya: cozum calismaz.
            string kopya = Path.Combine(tmp, "nex-cozucusuz");
            Directory.CreateDirectory(kopya);
            // Copies every file whose name does not start with "nesting-svc", so the copy has no
            // solver executable.
            foreach (var f in Directory.GetFiles(bin).Where(f => !Path.GetFileName(f).StartsWith("nesting-svc")))
                File.Copy(f, Path.Combine(kopya, Path.GetFileName(f)), true);
            r = Nex(kopya, "--job", tam);
            // Without the solver, nex.exe exits with 4.
            Assert.Equal(4, r.Kod);
            Assert.Contains("nesting-svc.exe bulunamadi", r.Cikti);
        }
    }
}
