// STAND-IN, not the real solver: nesting-svc.exe is a separate program that is not available here.
// This one does the same work plainly: it reads a NestJob (JSON) on stdin, places each part's
// outer-contour bounding box, turned by an allowed multiple of 90°, in rows from each sheet's
// lower-left corner inside the margins (part_gap_x_mm between parts in a row, part_gap_y_mm
// between rows), opens a new sheet when one is full and uses each sheet type while its stock
// lasts, then writes a NestResult (JSON) on stdout. Unreadable input: a message on stderr,
// nothing on stdout, exit code 1.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using NestingExpert.Core.Contract;

namespace NestingSvc
{
    internal static class Program
    {
        private static int Main()
        {
            var saat = Stopwatch.StartNew();
            NestJob job;
            try
            {
                string girdi = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)).ReadToEnd();
                job = JsonSerializer.Deserialize<NestJob>(girdi, JsonContract.Options) ?? throw new JsonException("empty job");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("nesting-svc: the job could not be read: " + ex.Message);
                return 1;
            }
            NestResult sonuc = Yerlestirici.Coz(job);
            sonuc.RuntimeMs = saat.ElapsedMilliseconds;
            sonuc.StrategyTrials[0].RuntimeMs = sonuc.RuntimeMs;
            var cikti = Console.OpenStandardOutput();
            byte[] b = new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(sonuc, JsonContract.Options));
            cikti.Write(b, 0, b.Length);
            cikti.Flush();
            return 0;
        }
    }

    /// <summary>Row (shelf) placement of bounding boxes, first fit over the open sheets.</summary>
    internal static class Yerlestirici
    {
        private sealed class Levha
        {
            public NestSheet Tur;
            public NestLayout Yerlesim;
            public double X, Y, SatirBoyu;   // current row: next x, row bottom, row height
            public bool SatirBos = true;
            public double Alan;
        }

        public static NestResult Coz(NestJob job)
        {
            var c = job.Cutting ?? new CuttingSettings();
            var stok = job.Sheets.ToDictionary(s => s.Id, s => s.Stock);
            var acik = new List<Levha>();
            var eksik = new Dictionary<int, UnplacedPart>();

            // Largest boxes first; each copy of a part is one instance.
            var ornekler = job.Parts
                .SelectMany(p => Enumerable.Repeat(p, Math.Max(0, p.Quantity)))
                .OrderByDescending(p => Kutu(p).W * Kutu(p).H).ThenBy(p => p.Id).ToList();

            foreach (var p in ornekler)
            {
                var donusler = Donusler(p.AllowedRotations ?? c.AllowedRotations);
                if (acik.Any(l => Koy(l, p, donusler, c))) continue;

                var tur = job.Sheets.FirstOrDefault(s => stok[s.Id] > 0 && Sigar(s, p, donusler, c));
                if (tur != null)
                {
                    stok[tur.Id]--;
                    var l = new Levha
                    {
                        Tur = tur, X = c.MarginLeftMm, Y = c.MarginBottomMm,
                        Yerlesim = new NestLayout { SheetId = tur.Id, Index = acik.Count(a => a.Tur.Id == tur.Id) + 1 },
                    };
                    acik.Add(l);
                    Koy(l, p, donusler, c);
                    continue;
                }
                var (w, h) = Kutu(p);
                bool hicSigmaz = !job.Sheets.Any(s => Sigar(s, p, donusler, c));
                if (!eksik.TryGetValue(p.Id, out var u))
                {
                    eksik[p.Id] = u = hicSigmaz
                        ? new UnplacedPart { PartId = p.Id, ReasonCode = "Slv_TooLarge",
                                             ReasonArgs = { Yaz(w), Yaz(h) }, Reason = $"Larger than every sheet ({Yaz(w)} x {Yaz(h)} mm)" }
                        : new UnplacedPart { PartId = p.Id, ReasonCode = "Slv_NoStock", Reason = "Sheet stock ran out" };
                }
                u.Quantity++;
            }

            var sonuc = new NestResult { Success = eksik.Count == 0, Strategy = "rows" };
            double toplamAlan = 0, dolu = 0;
            foreach (var l in acik)
            {
                double levhaAlani = l.Tur.WidthMm * l.Tur.HeightMm;
                l.Yerlesim.Utilization = levhaAlani > 0 ? l.Alan / levhaAlani : 0;
                sonuc.Layouts.Add(l.Yerlesim);
                sonuc.TotalCost += l.Tur.Cost;
                toplamAlan += levhaAlani;
                dolu += l.Alan;
            }
            sonuc.Utilization = toplamAlan > 0 ? dolu / toplamAlan : 0;
            sonuc.Unplaced = eksik.Values.OrderBy(u => u.PartId).ToList();
            sonuc.StrategyTrials.Add(new StrategyTrial
            {
                Strategy = sonuc.Strategy, TotalCost = sonuc.TotalCost, SheetsUsed = sonuc.Layouts.Count,
                Utilization = sonuc.Utilization, PlacedAll = sonuc.Success,
            });
            return sonuc;
        }

        /// <summary>Places the part on this sheet: in the current row, else in a new row above it.</summary>
        private static bool Koy(Levha l, NestPart p, List<double> donusler, CuttingSettings c)
        {
            double sagSinir = l.Tur.WidthMm - c.MarginRightMm, ustSinir = l.Tur.HeightMm - c.MarginTopMm;
            foreach (bool yeniSatir in new[] { false, true })
            {
                if (yeniSatir && l.SatirBos) break;
                double x = yeniSatir ? c.MarginLeftMm : l.X + (l.SatirBos ? 0 : c.PartGapXMm);
                double y = yeniSatir ? l.Y + l.SatirBoyu + c.PartGapYMm : l.Y;
                foreach (double a in donusler)
                {
                    var (w, h) = Kutu(p, a);
                    if (x + w > sagSinir + 1e-9 || y + h > ustSinir + 1e-9) continue;
                    if (yeniSatir) { l.Y = y; l.SatirBoyu = 0; }
                    l.Yerlesim.Placements.Add(new Placement { PartId = p.Id, RotationDeg = a, XMm = x, YMm = y });
                    l.X = x + w;
                    l.SatirBoyu = Math.Max(l.SatirBoyu, h);
                    l.SatirBos = false;
                    l.Alan += Math.Abs(NestingExpert.Core.Dxf.DxfGeometry.SignedArea(p.OuterContour));
                    return true;
                }
            }
            return false;
        }

        private static bool Sigar(NestSheet s, NestPart p, List<double> donusler, CuttingSettings c) =>
            donusler.Any(a => Kutu(p, a).W <= s.WidthMm - c.MarginLeftMm - c.MarginRightMm + 1e-9
                           && Kutu(p, a).H <= s.HeightMm - c.MarginBottomMm - c.MarginTopMm + 1e-9);

        /// <summary>Multiples of 90° in [0, 360), in the given order; 0 when none is given.</summary>
        private static List<double> Donusler(List<double> izinli)
        {
            var d = (izinli ?? new List<double>())
                .Where(a => Math.Abs(a / 90 - Math.Round(a / 90)) < 1e-6)
                .Select(a => ((Math.Round(a) % 360) + 360) % 360)
                .Distinct().ToList();
            return d.Count > 0 ? d : new List<double> { 0 };
        }

        private static (double W, double H) Kutu(NestPart p, double aci = 0)
        {
            var q = p.OuterContour;
            if (q == null || q.Count == 0) return (0, 0);
            double w = q.Max(v => v.X) - q.Min(v => v.X), h = q.Max(v => v.Y) - q.Min(v => v.Y);
            return aci == 90 || aci == 270 ? (h, w) : (w, h);
        }

        private static string Yaz(double v) => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }
}
