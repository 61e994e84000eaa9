/*
 * Computes per-part material cost, weight, cut length and pierce count from a job and the solver's
 * result. Compute creates one row per job part, walks every layout to count placements, and splits
 * each sheet's cost among that sheet's placements in proportion to net area. It then multiplies
 * each part's perimeter and pierce count by the number of times it was placed. A sheet without a
 * positive cost marks the whole takeoff as incomplete and the affected rows as unpriced. Net area
 * and density come from CostModel, and the optional holes map supplies inner contours per part id.
 */
namespace NestingExpert.Core.Cost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using NestingExpert.Core.Contract;

    public sealed class Takeoff
    {
        public List<PartTakeoff> Parts = new List<PartTakeoff>();
        public double TotalCutLengthMm;
        public int TotalPierces;
        /// <summary>
        /// Set when any layout's sheet is missing from the job or has a cost of zero or less.
        /// </summary>
        public bool Incomplete;

        public static Takeoff Compute(NestJob job, NestResult result,
            IReadOnlyDictionary<int, List<List<Point2>>> holes = null,
            IEnumerable<MaterialSpec> library = null)
        {
            var t = new Takeoff();
            // ToDictionary throws ArgumentException if two job parts share an Id.
            var satir = job.Parts.ToDictionary(p => p.Id, p => new PartTakeoff
            {
                PartId = p.Id, Name = p.Name, Ordered = p.Quantity,
                UnitNetKg = NetKg(p, holes, job, library),
            });
            var parcalar = job.Parts.ToDictionary(p => p.Id);

            foreach (var lay in result.Layouts)
            {
                var sayfa = job.Sheets.FirstOrDefault(s => s.Id == lay.SheetId);
                // A missing sheet counts as cost 0, so it is treated like an unpriced sheet.
                long cost = sayfa?.Cost ?? 0L;
                if (cost <= 0) t.Incomplete = true;

                // Placements of ids not in the job are dropped before the cost split, so they
                // neither receive a share nor count as placed.
                var kalem = lay.Placements.Where(pl => parcalar.ContainsKey(pl.PartId)).ToList();
                var alanlar = kalem.Select(pl => CostModel.NetAreaMm2(parcalar[pl.PartId], holes)).ToList();
                // Example: cost 100 over three equal areas gives 33.33 each. The floors add up to
                // 99, and the leftover kuruş goes to index 0, giving [34, 33, 33].
                var dagit = Dagit(cost, alanlar);
                for (int i = 0; i < kalem.Count; i++)
                {
                    var s = satir[kalem[i].PartId];
                    s.Placed++;
                    s.MaterialCost += dagit[i];
                    if (cost <= 0) s.Unpriced = true;
                }
            }

            // Parts that were never placed keep a cut length and pierce count of zero.
            foreach (var s in satir.Values)
            {
                var (cevre, delik) = Metraj(parcalar[s.PartId], holes);
                s.CutLengthMm = cevre * s.Placed;
                s.Pierces = delik * s.Placed;
            }
            // Rows are kept in job.Parts order.
            t.Parts = job.Parts.Select(p => satir[p.Id]).ToList();
            t.TotalCutLengthMm = t.Parts.Sum(p => p.CutLengthMm);
            t.TotalPierces = t.Parts.Sum(p => p.Pierces);
            return t;
        }

        /// <summary>Bedel kalanı en büyük kesirlere göre kuruşluk yuvarlanarak dağıtılır —
        /// parça toplamı sayfa maliyetiyle birebir tutar, kuruşlar kaybolmaz.</summary>
        static long[] Dagit(long bedel, IReadOnlyList<double> alanlar)
        {
            var pay = new long[alanlar.Count];
            double toplam = alanlar.Sum();
            // A zero cost or a zero total area returns all zeros rather than dividing by zero.
            if (bedel <= 0 || toplam <= 0) return pay;
            var kalan = new double[alanlar.Count];
            long verilen = 0;
            for (int i = 0; i < pay.Length; i++)
            {
                double ham = bedel * alanlar[i] / toplam;
                pay[i] = (long)Math.Floor(ham);
                kalan[i] = ham - pay[i];
                verilen += pay[i];
            }
            // Items with the largest fractional remainder each get one extra kuruş, with ties
            // going to the lower index, until the shares add up to the sheet cost.
            foreach (int i in Enumerable.Range(0, pay.Length).OrderByDescending(i => kalan[i]).ThenBy(i => i))
            {
                if (verilen >= bedel) break;
                pay[i]++; verilen++;
            }
            return pay;
        }

        static double NetKg(NestPart p, IReadOnlyDictionary<int, List<List<Point2>>> holes, NestJob job, IEnumerable<MaterialSpec> library)
        {
            // Chooses the first sheet whose positive thickness equals the part's thickness, or
            // else the first sheet. This sheet supplies a thickness or material that the part
            // lacks.
            var sayfa = job.Sheets.FirstOrDefault(s => s.ThicknessMm > 0 && s.ThicknessMm == p.ThicknessMm)
                        ?? job.Sheets.FirstOrDefault();
            double kalinlik = p.ThicknessMm > 0 ? p.ThicknessMm : sayfa?.ThicknessMm ?? 0;
            var mat = CostModel.Match(string.IsNullOrWhiteSpace(p.Material) ? sayfa?.Material : p.Material, library);
            if (mat == null || kalinlik <= 0) return 0;
            // Units: mm² × mm gives mm³, dividing by 1000 gives cm³, multiplying by density in
            // g/cm³ gives grams, and dividing by 1000 gives kg. For example, 137560 mm² × 2 mm
            // gives 275.12 cm³, which is 275.12·d g.
            return CostModel.NetAreaMm2(p, holes) * kalinlik / 1000.0 * mat.DensityGPerCm3 / 1000.0;
        }

        // ---------- metraj ----------
        static (double cevreMm, int delikSayisi) Metraj(NestPart p, IReadOnlyDictionary<int, List<List<Point2>>> holes)
        {
            double cevre = Cevre(p.OuterContour);
            // Starts at 1 for the outer contour, and each inner contour adds one pierce.
            int delik = 1;
            if (holes != null && holes.TryGetValue(p.Id, out var hs))
                foreach (var h in hs) { cevre += Cevre(h); delik++; }
            return (cevre, delik);
        }

        /// <summary>
        /// Includes the closing edge from the last point back to the first through the modulo. An
        /// empty list gives 0, and Rect(190, 724) gives 1828.
        /// </summary>
        static double Cevre(IReadOnlyList<Point2> pts)
        {
            double c = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                c += Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            }
            return c;
        }
    }
}
