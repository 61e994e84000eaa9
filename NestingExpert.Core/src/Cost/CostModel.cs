/*
 * Turns a finished nest into weight and cost figures. Material names are matched by keyword to a
 * density table. Part and full-sheet weights come from polygon area × thickness × density, and
 * each layout's scrap cost is the unused weight share of its sheet price. Summarise does this once
 * per layout, calling Match for the sheet or part material and NetAreaMm2 for part areas, and it
 * records gaps as notes instead of failing. Money and TotalText then format the amounts as
 * hundredths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Cost
{
    public static class CostModel
    {
        /// <summary>
        /// Densities are in g/cm³. Match finds entries by a fixed substring of Name, so renaming an
        /// entry breaks its keyword rule.
        /// </summary>
        public static readonly IReadOnlyList<MaterialSpec> Defaults = new[]
        {
            new MaterialSpec("Celik (S235/DKP)", 7.85, 0),
            new MaterialSpec("Paslanmaz (304)",  7.90, 0),
            new MaterialSpec("Aluminyum (5754)", 2.70, 0),
            new MaterialSpec("Pirinc",           8.50, 0),
            new MaterialSpec("Polikarbon",       1.20, 0),
            new MaterialSpec("Kaucuk (NBR)",     1.40, 0),
            new MaterialSpec("MDF",              0.75, 0),
            new MaterialSpec("Kontrplak",        0.60, 0),
        };

        /// <summary>
        /// Keyword groups are checked in a fixed order and the first hit wins, so the specific
        /// families come before the broad steel group: "AISI 304 stainless steel" returns the
        /// stainless entry, not steel. Input is lower-cased and dotless ı is folded to i. Blank
        /// input, no keyword hit, or a library without the expected name all give null.
        /// </summary>
        public static MaterialSpec Match(string swMaterial, IEnumerable<MaterialSpec> library = null)
        {
            var lib = (library ?? Defaults).ToList();
            if (string.IsNullOrWhiteSpace(swMaterial)) return null;
            string s = swMaterial.ToLowerInvariant().Replace('ı', 'i');

            // The name test is an ordinal, case-sensitive substring check against the library
            // entry name.
            MaterialSpec By(string key) => lib.FirstOrDefault(m => m.Name.Contains(key));
            bool Any(params string[] keys) => keys.Any(k => s.Contains(k));

            if (Any("stainless", "paslanmaz", "inox", "304", "316", "aisi 3")) return By("Paslanmaz");
            if (Any("alumin", "alümin", "aluminyum", "6061", "5754", "1050"))   return By("Aluminyum");
            if (Any("brass", "pirinc", "pirinç", "cuzn"))                       return By("Pirinc");
            if (Any("polycarb", "polikarbon", "makrolon", "lexan", "pc levha")) return By("Polikarbon");
            if (Any("rubber", "kaucuk", "kauçuk", "nbr", "epdm", "conta"))      return By("Kaucuk");
            if (Any("mdf"))                                                     return By("MDF");
            if (Any("plywood", "kontrplak", "suntalam", "sunta"))               return By("Kontrplak");
            // This is the broadest group, including the bare "sac", so it must stay last or it
            // would take over the other families.
            if (Any("steel", "celik", "çelik", "iron", "dkp", "hrp", "st37",
                    "st52", "s235", "s275", "s355", "siyah sac", "galvaniz",
                    "dograma sac", "sac"))                                      return By("Celik");
            return null;
        }

        /// <summary>
        /// Gives a key for grouping materials: the matched library name, or else the trimmed,
        /// lower-cased raw text. Two unmatched spellings count as the same family only if their
        /// text is equal.
        /// </summary>
        public static string Family(string material, IEnumerable<MaterialSpec> library = null)
        {
            if (string.IsNullOrWhiteSpace(material)) return null;
            return Match(material, library)?.Name ?? material.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Weights are in kg, rounded to two decimals. Costs are in the same unit as the sheet Cost
        /// values.
        /// </summary>
        public sealed class Summary
        {
            public int    SheetCount;
            public long   SheetCost;
            public double PartWeightKg;
            public double SheetWeightKg;
            public double ScrapWeightKg;
            public double UtilizationPct;
            public long   ScrapCost;
            public bool   WeightIncomplete;
            public int    UnpricedSheets;
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// Part ids in job.Parts must be unique, or ToDictionary throws. Placements whose part id
        /// is not in the job are skipped. The layout material comes from its sheet, or else from
        /// its first part, and the thickness is chosen the same way. A part or layout that lacks a
        /// thickness, a material or a sheet marks the result incomplete.
        /// </summary>
        public static Summary Summarise(NestJob job, NestResult result, IEnumerable<MaterialSpec> library = null,
            IReadOnlyDictionary<int, List<List<Point2>>> holes = null)
        {
            var s = new Summary
            {
                SheetCount  = result.Layouts.Count,
                SheetCost   = result.TotalCost,
                UtilizationPct = result.Utilization * 100.0,
            };

            var byId = job.Parts.ToDictionary(p => p.Id, p => p);

            double netKg = 0, sheetKg = 0, scrapCost = 0;
            var unknown = new List<string>();
            bool anyLayout = false;
            bool missingData = false, pricingGap = false;

            foreach (var lay in result.Layouts)
            {
                var sheet = job.Sheets.FirstOrDefault(sh => sh.Id == lay.SheetId);
                // Counted only when the layout's sheet id is found in the job.
                if (sheet != null && sheet.Cost <= 0) s.UnpricedSheets++;

                var parts = lay.Placements.Select(pl => byId.TryGetValue(pl.PartId, out var q) ? q : null)
                                          .Where(q => q != null).ToList();
                if (parts.Count == 0) continue;
                anyLayout = true;

                var first = parts[0];
                var matSpec  = Match(sheet?.Material, library) ?? Match(first.Material, library);
                double layThk = sheet != null && sheet.ThicknessMm > 0 ? sheet.ThicknessMm : first.ThicknessMm;

                double sheetPartKg = 0;
                foreach (var p in parts)
                {
                    double thk = p.ThicknessMm > 0 ? p.ThicknessMm : layThk;
                    // A part with no thickness at any level adds no weight and only flags missing
                    // data.
                    if (thk <= 0) { missingData = true; continue; }

                    MaterialSpec m = string.IsNullOrWhiteSpace(p.Material)
                        ? matSpec
                        : Match(p.Material, library);
                    if (m == null) { if (!unknown.Contains(p.Material)) unknown.Add(p.Material); continue; }

                    double area = NetAreaMm2(p, holes);
                    // mm² × mm / 1000 gives cm³, × g/cm³ gives g, and / 1000 gives kg. For
                    // example, 10000 mm² of 2 mm steel is 20 cm³ × 7.85 = 157 g = 0.157 kg.
                    double kg   = area * thk / 1000.0 * m.DensityGPerCm3 / 1000.0;
                    sheetPartKg += kg;
                }
                netKg += sheetPartKg;

                // The part weight is already added at this point, but the sheet weight and scrap
                // cost of this layout are left out.
                if (sheet == null || matSpec == null || layThk <= 0) { pricingGap = true; continue; }
                double sheetKgOne = sheet.WidthMm * sheet.HeightMm * layThk / 1000.0 * matSpec.DensityGPerCm3 / 1000.0;
                sheetKg += sheetKgOne;

                // Scrap cost is the sheet price times the unused weight share. With price 10000,
                // 11.775 kg of parts on a 15.7 kg sheet gives 10000 × 0.25 = 2500. If the parts
                // weigh more than the sheet, the share is clamped to 0.
                if (sheetKgOne > 0)
                    scrapCost += sheet.Cost * Math.Max(0, 1.0 - sheetPartKg / sheetKgOne);
            }

            bool complete = !missingData && !pricingGap && unknown.Count == 0;
            // This stays false when no layout had parts, so the no-layout note appears instead.
            s.WeightIncomplete = anyLayout && !complete;
            s.PartWeightKg  = Math.Round(netKg, 2);
            s.SheetWeightKg = Math.Round(sheetKg, 2);
            s.ScrapWeightKg = Math.Round(sheetKg - netKg, 2);

            // At most one of these three notes is added, in this priority order.
            if (!anyLayout)
                s.Notes.Add(Loc.T("Cost_NoLayout"));
            else if (missingData || (pricingGap && unknown.Count == 0))
                s.Notes.Add(Loc.T("Cost_NoThickness"));
            else if (unknown.Count > 0)
                s.Notes.Add(Loc.F("Cost_UnknownMaterial", string.Join(", ", unknown)));

            if (s.UnpricedSheets > 0)
                s.Notes.Add(Loc.F("Cost_PriceMissing", s.UnpricedSheets));

            // The weight-based scrap cost is used only when every layout had full data. Otherwise
            // it falls back to sheet cost × (1 − utilization), and it stays 0 if utilization is
            // outside (0, 1].
            if (complete && sheetKg > 0)
                s.ScrapCost = (long)Math.Round(scrapCost);
            else if (s.SheetCost > 0 && result.Utilization > 0 && result.Utilization <= 1.0)
                s.ScrapCost = (long)Math.Round(s.SheetCost * (1.0 - result.Utilization));
            return s;
        }

        /// <summary>
        /// Subtracts the area of every hole listed under the part id from the outer contour area.
        /// Both are taken as absolute values, so winding direction does not matter, and the result
        /// is clamped at 0.
        /// </summary>
        public static double NetAreaMm2(NestPart part, IReadOnlyDictionary<int, List<List<Point2>>> holes)
        {
            double a = Math.Abs(SignedArea(part.OuterContour));
            if (holes != null && holes.TryGetValue(part.Id, out var hs))
                a -= hs.Sum(h => Math.Abs(SignedArea(h)));
            return Math.Max(0, a);
        }

        /// <summary>
        /// Uses the shoelace formula, which is positive for counter-clockwise points. The square
        /// (0,0),(10,0),(10,10),(0,10) sums 0+100+100+0 = 200, halved to 100. The modulo closes the
        /// polygon back to the first point.
        /// </summary>
        internal static double SignedArea(IReadOnlyList<Point2> pts)
        {
            if (pts == null || pts.Count < 3) return 0.0;
            double a = 0.0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2.0;
        }

        /// <summary>
        /// Returns the no-price text only when every sheet is unpriced. If only some sheets are
        /// unpriced, it appends the incomplete-price marker to the formatted amount.
        /// </summary>
        public static string TotalText(long minor, Summary s, Func<long, string> format = null)
        {
            if (s != null && s.SheetCount > 0 && s.UnpricedSheets >= s.SheetCount) return Loc.T("Kpi_NoPrice");
            string t = format != null ? format(minor) : Money(minor);
            return s != null && s.UnpricedSheets > 0 ? t + " (" + Loc.T("Kpi_PriceIncomplete") + ")" : t;
        }

        /// <summary>
        /// The formatting is always Turkish, whatever the UI culture: 123456 becomes "1.234,56",
        /// with the currency added after a space if one is given.
        /// </summary>
        public static string Money(long minor, string currency = "")
        {
            var tr = new System.Globalization.CultureInfo("tr-TR");
            string t = (minor / 100.0).ToString("N2", tr);
            return string.IsNullOrEmpty(currency) ? t : t + " " + currency;
        }
    }
}
