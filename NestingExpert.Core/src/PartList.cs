using System;
using System.Collections.Generic;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;

namespace NestingExpert.Core
{
    /// <summary>
    /// Siparis = parca x adet x kit sayisi.
    /// </summary>
    public static class PartList
    {
        /// <summary>Her parcanin adedi kit sayisiyla carpilir; parcalar kopyalanir,
        /// girdi degismez.</summary>
        public static List<NestPart> ForOrder(IEnumerable<NestPart> parts, int sets)
        {
            // Zero or negative sets would produce empty or negative quantities, so they are
            // rejected.
            if (sets < 1) throw new ArgumentOutOfRangeException(nameof(sets));
            // checked: buyuk adet x kit carpimi sessizce tasmasin.
            return parts.Select(p => new NestPart
            {
                Id = p.Id, Name = p.Name, Quantity = checked(p.Quantity * sets),
                OuterContour = p.OuterContour, AllowedRotations = p.AllowedRotations,
                Include = p.Include, Material = p.Material, ThicknessMm = p.ThicknessMm
            }).ToList();
        }
    }

    public sealed class CapacityRow
    {
        public NestSheet Sheet;
        public int Count;
        public long UnitCost;
        public bool AtLeast;
    }

    /// <summary>
    /// Parcanin tek basina her uyumlu levhaya kac adet sigdigi.
    /// Kalinligi ve malzeme ailesi uyan her levha icin tek basina solve edilip
    /// (stok=1) sigan adedi sayiyoruz.
    /// </summary>
    public static class CapacityProbe
    {
        /// <summary>
        /// Caps how many copies are asked of the solver for one sheet. A count that reaches the
        /// number asked for is marked AtLeast, because the true capacity may be higher.
        /// </summary>
        public const int MaxProbe = 5000;

        public static List<CapacityRow> Run(NestPart part, IEnumerable<NestSheet> sheets,
                                            CuttingSettings cutting, Func<NestJob, SolverProcess.Outcome> solve = null)
        {
            solve = solve ?? SolverProcess.Run;
            var pf = CostModel.Family(part.Material);
            // Uses the bounding box taken from the maximum X and Y. This assumes the contour
            // starts near the origin, and the result is only used to estimate the upper bound.
            double parcaAlan = part.OuterContour.Max(p => p.X) * part.OuterContour.Max(p => p.Y);
            var rows = new List<CapacityRow>();
            foreach (var s in sheets)
            {
                // A thickness of zero or less on either side means unknown and matches anything.
                // The same goes for a null family.
                bool kalinlikUyumlu = part.ThicknessMm <= 0 || s.ThicknessMm <= 0 ||
                    part.ThicknessMm == s.ThicknessMm;
                var sf = CostModel.Family(s.Material);
                if (!kalinlikUyumlu || (pf != null && sf != null && pf != sf)) continue;
                // Sheet area divided by part area, plus one, so that the solver is asked for more
                // than can fit. For example, 3050×2050 with a 100×100 part gives 625 + 1 = 626.
                // Math.Max(1, …) guards against a zero area.
                int ust = Math.Min(MaxProbe, (int)(s.WidthMm * s.HeightMm / Math.Max(1, parcaAlan)) + 1);
                // ForOrder copies the part, so setting Quantity does not change the caller's part.
                var tek = PartList.ForOrder(new[] { part }, 1);
                tek[0].Quantity = ust;
                var r = solve(new NestJob
                {
                    Name = part.Name, Cutting = cutting,
                    Parts = tek, Sheets = { new NestSheet
                    {
                        Id = s.Id, Label = s.Label, WidthMm = s.WidthMm, HeightMm = s.HeightMm,
                        Stock = 1, Cost = s.Cost, Material = s.Material, ThicknessMm = s.ThicknessMm
                    } }
                });
                // Sheets where the solver fails are left out of the result rather than reported
                // with a count of 0.
                if (!r.Ok) continue;
                int sigan = r.Result.Layouts.Sum(l => l.Placements.Count);
                rows.Add(new CapacityRow
                {
                    Sheet = s, Count = sigan, AtLeast = sigan >= ust,
                    UnitCost = sigan > 0 ? (long)Math.Round((double)s.Cost / sigan) : 0
                });
            }
            // Rows with a count of 0 go last so that their zero unit cost does not rank first. The
            // rest are ordered cheapest per part first, then by the largest count.
            return rows.OrderBy(r => r.Count == 0).ThenBy(r => r.UnitCost).ThenByDescending(r => r.Count).ToList();
        }
    }
}
