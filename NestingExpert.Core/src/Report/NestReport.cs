/*
 * Renders a whole nesting job into one landscape PDF. Write draws a cover page, then one page per
 * layout in Result.Layouts, all on the same PdfDocument. Each drawing routine takes a y position
 * by ref, draws below it and lowers it, so the order of calls on a page fixes the vertical
 * stacking. Cover combines job settings, placement counts, the optional cost summary and takeoff,
 * and notes. SheetPage scales each sheet to fit the page and draws its placed parts with any
 * holes. Text widths are estimated rather than measured, so right alignment and unit placement are
 * approximate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Report
{
    /// <summary>
    /// Tüm iş için tek PDF: kapak (özet + maliyet + ayarlar) ve her levha için bir sayfa
    /// (o levhadaki parçaların yerleşimi). Şekiller levhanın gerçek boyutuna göre çizilir.
    /// </summary>
    public sealed class ReportInput
    {
        public NestJob Job;
        public NestResult Result;
        public CostModel.Summary Cost;
        public Takeoff Takeoff;
        /// <summary>
        /// Hole outlines keyed by part id, with one inner list per hole; a hole is drawn only when
        /// it has at least three points.
        /// </summary>
        public Dictionary<int, List<List<Point2>>> Holes = new Dictionary<int, List<List<Point2>>>();
        public string Currency = "TL";
        /// <summary>
        /// Only values above 1 add an order-sets row to the cover's settings grid.
        /// </summary>
        public int OrderSets = 1;
        /// <summary>
        /// Printed under the brand name in every header unless null or empty.
        /// </summary>
        public string GeneratedAt = "";
    }

    public static class NestReport
    {
        /// <summary>
        /// Page margin in PDF points. It is used on every side and as the header's vertical step.
        /// </summary>
        private const double Margin = 36;

        public static void Write(string path, ReportInput input)
        {
            // The cover is drawn on the document's initial page. NewPage is called only before
            // each sheet page, so the page after the cover shows layout 1, and so on.
            var d = PdfDocument.A4Landscape();
            Cover(d, input);
            for (int i = 0; i < input.Result.Layouts.Count; i++)
            {
                d.NewPage();
                SheetPage(d, input, input.Result.Layouts[i], i + 1);
            }
            d.Save(path);
        }

        // ---------------- kapak ----------------

        private static void Cover(PdfDocument d, ReportInput inp)
        {
            // y starts one margin below the top edge and is decreased as each block is drawn.
            double y = d.HeightPt - Margin;
            Header(d, inp, Loc.T("Rep_Title"), ref y);

            var r = inp.Result;
            var job = inp.Job;
            y -= 8;

            // Özet kutucukları
            double w = (d.WidthPt - 2 * Margin - 24) / 3;
            // Three KPI boxes share the width left after the margins and two 12-pt gaps. On a page
            // 842 pt wide, each box is (842 - 72 - 24) / 3 ≈ 248.7 pt.
            Kpi(d, Margin, y, w, Loc.T("Rep_Sheets"), r.Layouts.Count.ToString(CultureInfo.InvariantCulture), Loc.T("Rep_Pcs"));
            // Cost uses the cost summary's sheet cost when a summary exists, otherwise the
            // result's total. The currency unit is blanked when every sheet in the summary is
            // unpriced.
            Kpi(d, Margin + w + 12, y, w, Loc.T("Rep_Cost"),
                CostModel.TotalText(inp.Cost?.SheetCost ?? r.TotalCost, inp.Cost, Money),
                inp.Cost != null && inp.Cost.UnpricedSheets >= inp.Cost.SheetCount ? "" : inp.Currency);
            Kpi(d, Margin + 2 * (w + 12), y, w, Loc.T("Rep_Util"), (r.Utilization * 100).ToString("0.0", CultureInfo.InvariantCulture), "%");
            // Moves past the 46-pt KPI boxes plus spacing.
            y -= 58;

            // Ayarlar
            y -= 10;
            Section(d, Margin, ref y, Loc.T("Rep_SecCutting"));
            // Missing cutting settings fall back to a default-constructed instance so the grid
            // still renders.
            var c = job.Cutting ?? new CuttingSettings();
            double kw = (d.WidthPt - 2 * Margin) / 4;
            var rows = new List<(string, string)>
            {
                (Loc.T("Rep_Tool"),     Num(c.ToolDiameterMm) + " mm"),
                (Loc.T("Rep_GapX"),     Num(c.PartGapXMm) + " mm"),
                (Loc.T("Rep_GapY"),     Num(c.PartGapYMm) + " mm"),
                (Loc.T("Rep_Margins"),  Num(c.MarginLeftMm) + " / " + Num(c.MarginRightMm) + " / " + Num(c.MarginBottomMm) + " / " + Num(c.MarginTopMm) + " mm"),
                (Loc.T("Rep_Rotations"), c.AllowedRotations == null ? "-" : string.Join(", ", c.AllowedRotations.Select(a => Num(a) + "°"))),
                (Loc.T("Rep_Bridges"),  c.Bridges != null && c.Bridges.Enabled ? $"{c.Bridges.CountPerPart} x {Num(c.Bridges.WidthMm)} mm" : Loc.T("Rep_None")),
                (Loc.T("Rep_Strategy"), r.Strategy ?? "-"),
            };
            if (inp.OrderSets > 1) rows.Add((Loc.T("Rep_OrderSets"), inp.OrderSets.ToString(CultureInfo.InvariantCulture)));

            for (int i = 0; i < rows.Count; i++)
            {
                // Settings form a four-column grid with a 26-pt row pitch. For example, item i = 5
                // lands in column 1 of the second row.
                double x = Margin + (i % 4) * kw;
                double ry = y - (i / 4) * 26;
                d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
                d.Text(rows[i].Item1, x, ry, 7, false);
                d.SetFill(Ink.Item1, Ink.Item2, Ink.Item3);
                d.Text(rows[i].Item2, x, ry - 11, 9, true);
            }
            // Rounds the row count up to whole grid lines. Eight items give (8 + 3) / 4 = 2 lines,
            // so y drops 2 × 26 + 12 = 64.
            y -= 26 * ((rows.Count + 3) / 4) + 12;

            // Parça listesi
            Section(d, Margin, ref y, Loc.T("Rep_SecParts"));
            // Counts placements per part id across all sheets. A part that was never placed has no
            // key and reads as 0 below.
            var placedByPart = r.Layouts.SelectMany(l => l.Placements).GroupBy(p => p.PartId)
                .ToDictionary(g => g.Key, g => g.Count());
            // Column x offsets from the margin. Where rights is true, the offset is the column's
            // right edge and the text is right-aligned against it.
            var cols = new double[] { 0, 26, 300, 370, 392, 500, 590, 680 };
            var rights = new[] { false, false, true, true, false, false, true, true };
            var head = new[] { "#", Loc.T("Col_Part"), Loc.T("Rep_ColOrdered"), Loc.T("Rep_ColCut"), Loc.T("Rep_ColSize"), Loc.T("Col_Material"), Loc.T("Col_Thickness"), Loc.T("Rep_ColUnitCost") };
            TableHead(d, Margin, ref y, cols, head, rights);
            foreach (var p in job.Parts)
            {
                if (y < Margin + 40) break; // çok uzunsa keser; eksik parça notlarda olduğundan bilgi kaybolmaz
                int placed = placedByPart.TryGetValue(p.Id, out var n) ? n : 0;
                // A part cut fewer times than ordered has its whole row drawn in the danger
                // colour.
                bool missing = placed < p.Quantity;
                d.SetFill(missing ? Danger.Item1 : Ink.Item1, missing ? Danger.Item2 : Ink.Item2, missing ? Danger.Item3 : Ink.Item3);
                d.Text(p.Id.ToString(CultureInfo.InvariantCulture), Margin + cols[0], y, 8, false);
                d.Text(Clip(p.Name, 48), Margin + cols[1], y, 8, false);
                Right(d, p.Quantity.ToString(CultureInfo.InvariantCulture), Margin + cols[2], y, 8);
                Right(d, placed.ToString(CultureInfo.InvariantCulture), Margin + cols[3], y, 8);
                // Size is the extent of the part's stored outer contour, not of any placed
                // instance.
                var bb = Bbox(p.OuterContour);
                d.Text(Num(bb.W) + " x " + Num(bb.H), Margin + cols[4], y, 8, false);
                d.Text(Clip(p.Material, 18), Margin + cols[5], y, 8, false);
                Right(d, Num(p.ThicknessMm), Margin + cols[6], y, 8);
                // Unit cost appears only for parts the takeoff lists as placed and priced;
                // otherwise the cell stays blank.
                var pt = inp.Takeoff?.Parts.FirstOrDefault(t => t.PartId == p.Id);
                if (pt != null && pt.Placed > 0 && !pt.Unpriced) Right(d, Money(pt.UnitCost), Margin + cols[7], y, 8);
                y -= 13;
            }
            y -= 10;

            // Maliyet döküm
            if (inp.Cost != null) CostBlock(d, inp, ref y);

            // Notlar
            Notes(d, inp, ref y);
        }

        /// <summary>
        /// Draws weights, scrap cost and, when a takeoff exists, cut length and pierce count as one
        /// row of label/value pairs. The caller invokes it only with a non-null cost summary.
        /// </summary>
        private static void CostBlock(PdfDocument d, ReportInput inp, ref double y)
        {
            var s = inp.Cost;
            Section(d, Margin, ref y, Loc.T("Rep_SecScrap"));
            var rows = new List<(string, string)>
            {
                (Loc.T("Rep_NetWeight"),   Num(s.PartWeightKg) + " kg"),
                (Loc.T("Rep_GrossWeight"), Num(s.SheetWeightKg) + " kg"),
                (Loc.T("Rep_Scrap"),       Num(s.ScrapWeightKg) + " kg"),
                (Loc.T("Rep_ScrapCost"),   Money(s.ScrapCost) + " " + inp.Currency),
            };
            if (inp.Takeoff != null)
            {
                // Takeoff length is in millimetres and is shown in metres, so 12500 mm prints as
                // 12.5 m.
                rows.Add((Loc.T("Rep_CutLength"), Num(inp.Takeoff.TotalCutLengthMm / 1000.0) + " m"));
                rows.Add((Loc.T("Rep_Pierces"),   inp.Takeoff.TotalPierces.ToString(CultureInfo.InvariantCulture)));
            }
            // Columns split the content width evenly: four items get quarters and six get sixths.
            double kw = (d.WidthPt - 2 * Margin) / rows.Count;
            for (int i = 0; i < rows.Count; i++)
            {
                double x = Margin + i * kw;
                d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
                d.Text(rows[i].Item1, x, y, 7, false);
                d.SetFill(Ink.Item1, Ink.Item2, Ink.Item3);
                d.Text(rows[i].Item2, x, y - 11, 9, true);
            }
            y -= 30;
        }

        /// <summary>
        /// Collects unplaced parts as critical notes, then layout notes, then cost notes, in that
        /// order. When all three are empty, nothing is drawn, not even the heading.
        /// </summary>
        private static void Notes(PdfDocument d, ReportInput inp, ref double y)
        {
            var notes = new List<(string, bool)>(); // metin, kritik mi
            foreach (var u in inp.Result.Unplaced)
                notes.Add((Loc.F("Rep_Unplaced", u.PartId, u.Quantity, u.ReasonDisplay), true));
            foreach (var n in inp.Result.Notes)
                notes.Add((n.Display, false));
            foreach (var n in inp.Cost?.Notes ?? new List<string>())
                notes.Add((n, false));
            if (notes.Count == 0) return;

            y -= 6;
            Section(d, Margin, ref y, Loc.T("Rep_SecNotes"));
            foreach (var (text, critical) in notes)
            {
                // Stops at the bottom margin, so any remaining notes are dropped from the cover.
                if (y < Margin) break;
                var c = critical ? Danger : Muted;
                d.SetFill(c.Item1, c.Item2, c.Item3);
                // Critical notes are bold with a "!" prefix, and all note text is cut to 150
                // characters.
                d.Text((critical ? "! " : "- ") + Clip(text, 150), Margin, y, 8, critical);
                y -= 12;
            }
        }

        // ---------------- levha sayfaları ----------------

        private static void SheetPage(PdfDocument d, ReportInput inp, NestLayout lay, int no)
        {
            double y = d.HeightPt - Margin;
            // A layout whose sheet id is not in the job still gets a page, labelled from the id
            // and drawn as 1000 × 1000 mm.
            var sheet = inp.Job.Sheets.FirstOrDefault(s => s.Id == lay.SheetId);
            string label = sheet?.Label ?? ("levha " + lay.SheetId);
            Header(d, inp, Loc.F("Rep_SheetOf", no, inp.Result.Layouts.Count) + "  —  " + label, ref y);

            double sw = sheet?.WidthMm ?? 1000, sh = sheet?.HeightMm ?? 1000;
            double topY = y - 6;
            // The drawing area runs from just under the header down to y = 70, which leaves room
            // for the footer line at y = 50.
            double availW = d.WidthPt - 2 * Margin, availH = topY - 70;
            // Scale is page points per sheet millimetre, taken as the smaller of the two fits. A
            // 3000 × 1500 sheet in a 770 × 400 area gives min(0.257, 0.267) = 0.257, so the width
            // fills and the height is centred with (400 - 385) / 2 = 7.5 pt on each side.
            double scale = Math.Min(availW / sw, availH / sh);
            double ox = Margin + (availW - sw * scale) / 2;
            double oy = 70 + (availH - sh * scale) / 2;

            // Ham plaka
            d.SetFill(0.97, 0.97, 0.96);
            // The sheet is filled first and outlined second so the border stays visible on top.
            d.Rect(ox, oy, sw * scale, sh * scale, fill: true);
            d.SetStroke(Ink.Item1, Ink.Item2, Ink.Item3);
            d.SetLineWidth(0.8);
            d.Rect(ox, oy, sw * scale, sh * scale, fill: false);

            // ToDictionary throws ArgumentException if two parts share an id.
            var parts = inp.Job.Parts.ToDictionary(p => p.Id);
            d.SetLineWidth(0.5);
            foreach (var pl in lay.Placements)
            {
                // Placements for unknown parts, or for outlines with fewer than three points, are
                // skipped.
                if (!parts.TryGetValue(pl.PartId, out var part) || part.OuterContour.Count < 3) continue;
                var pts = DxfWriter.Transform(part.OuterContour, pl);
                // Maps sheet millimetres to page points using the centred origin and the common
                // scale.
                Func<Point2, (double, double)> map = p => (ox + p.X * scale, oy + p.Y * scale);

                d.SetFill(1.0, 0.93, 0.78);
                d.Polygon(pts.Select(map).ToList(), fill: true);
                d.SetStroke(Amber.Item1 * 0.6, Amber.Item2 * 0.45, 0.02);
                d.Polygon(pts.Select(map).ToList(), fill: false);

                if (inp.Holes.TryGetValue(pl.PartId, out var holes))
                {
                    d.SetStroke(Muted.Item1, Muted.Item2, Muted.Item3);
                    foreach (var h in holes)
                    {
                        if (h.Count < 3) continue;
                        // Holes go through the same placement transform as the outline, with the
                        // outer contour also passed in.
                        var hp = DxfWriter.Transform(h, pl, part.OuterContour);
                        d.Polygon(hp.Select(map).ToList(), fill: false);
                    }
                    d.SetStroke(Amber.Item1 * 0.6, Amber.Item2 * 0.45, 0.02);
                }

                // Etiket — parça yeterince büyükse
                double pw = pts.Max(p => p.X) - pts.Min(p => p.X);
                double ph = pts.Max(p => p.Y) - pts.Min(p => p.Y);
                // Labels only parts whose placed extent on the page exceeds 26 × 10 pt. The name
                // is clipped to about one character per 4 pt, so a part 100 pt wide allows 25
                // characters.
                if (pw * scale > 26 && ph * scale > 10)
                {
                    d.SetFill(Ink.Item1, Ink.Item2, Ink.Item3);
                    // The label sits 3 mm inside the lower-left corner of the placed bounding box.
                    d.Text(Clip(part.Name, (int)(pw * scale / 4)),
                        ox + (pts.Min(p => p.X) + 3) * scale,
                        oy + (pts.Min(p => p.Y) + 3) * scale, 6, false);
                }
            }

            d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
            // The footer shows the sheet size, a ratio derived from the inverse of the scale, the
            // placement count and the layout's utilisation.
            d.Text(Num(sw) + " x " + Num(sh) + " mm   •   " + Loc.F("Rep_Scale", Num(1.0 / scale * 2.8346)) +
                   "   •   " + Loc.F("Rep_PartsCount", lay.Placements.Count) + "   •   " + Loc.T("Rep_Util") + $" {lay.Utilization * 100:0.0}%",
                Margin, 50, 8, false);
        }

        // ---------------- ortak parçalar ----------------

        private static readonly (double, double, double)
            Amber  = (0.96, 0.62, 0.04),
            Ink    = (0.12, 0.16, 0.22),
            Muted  = (0.55, 0.58, 0.62),
            Danger = (0.80, 0.15, 0.11);

        /// <summary>
        /// Draws the job name, the title, the brand and the optional timestamp, then an amber rule.
        /// y ends Margin + 18 points lower.
        /// </summary>
        private static void Header(PdfDocument d, ReportInput inp, string title, ref double y)
        {
            d.SetFill(Ink.Item1, Ink.Item2, Ink.Item3);
            d.Text(inp.Job.Name ?? "Nest", Margin, y - 12, 15, true);
            d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
            d.Text(title, Margin, y - 26, 9, false);
            Right(d, "Nesting Expert", d.WidthPt - Margin, y - 12, 10);
            if (!string.IsNullOrEmpty(inp.GeneratedAt))
                Right(d, inp.GeneratedAt, d.WidthPt - Margin, y - 25, 8);
            y -= Margin;
            d.SetStroke(Amber.Item1, Amber.Item2, Amber.Item3);
            d.SetLineWidth(1.6);
            d.Line(Margin, y, d.WidthPt - Margin, y);
            y -= 18;
        }

        private static void Section(PdfDocument d, double x, ref double y, string title)
        {
            // Section titles use a darkened amber, and the caller's y moves down 15 pt for the
            // content that follows.
            d.SetFill(Amber.Item1 * 0.75, Amber.Item2 * 0.5, 0.02);
            d.Text(title, x, y, 8, true);
            y -= 15;
        }

        /// <summary>
        /// Draws a 46-pt-high box hanging below y. The unit follows the value at its estimated
        /// width, so long values push the unit right.
        /// </summary>
        private static void Kpi(PdfDocument d, double x, double y, double w, string label, string value, string unit)
        {
            d.SetFill(0.97, 0.97, 0.96);
            d.Rect(x, y - 46, w, 46, fill: true);
            d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
            d.Text(label, x + 10, y - 15, 7, false);
            d.SetFill(Ink.Item1, Ink.Item2, Ink.Item3);
            d.Text(value, x + 10, y - 37, 18, true);
            d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
            d.Text(unit, x + 12 + Width(value, 18), y - 37, 8, false);
        }

        /// <summary>
        /// Headings are drawn at y and a light rule 5 pt below spans to the right margin. y ends 16
        /// pt lower, at the first data row.
        /// </summary>
        private static void TableHead(PdfDocument d, double x, ref double y, double[] cols, string[] head, bool[] right)
        {
            d.SetFill(Muted.Item1, Muted.Item2, Muted.Item3);
            for (int i = 0; i < head.Length; i++)
            {
                if (right[i]) Right(d, head[i], x + cols[i], y, 7, true);
                else d.Text(head[i], x + cols[i], y, 7, true);
            }
            y -= 5;
            d.SetStroke(0.85, 0.85, 0.85);
            d.SetLineWidth(0.5);
            d.Line(x, y, d.WidthPt - Margin, y);
            y -= 11;
        }

        /// <summary>
        /// Right-aligns by starting the text one estimated width to the left of xRight.
        /// </summary>
        private static void Right(PdfDocument d, string s, double xRight, double y, double size, bool bold = false)
            => d.Text(s, xRight - Width(s, size), y, size, bold);

        // Helvetica tahmini — Type1 metrik tablosu eklemeye değmiyor.
        private static double Width(string s, double size) => (s ?? "").Length * 0.556 * size;

        /// <summary>
        /// Null becomes empty. Longer strings keep n - 1 characters, but at least one, plus an
        /// ellipsis, so Clip("Bracket", 4) gives "Bra…".
        /// </summary>
        private static string Clip(string s, int n)
        {
            s = s ?? "";
            return s.Length <= n ? s : s.Substring(0, Math.Max(1, n - 1)) + "…";
        }

        /// <summary>
        /// Values within 0.005 of an integer print without decimals, others with up to two: 2.004
        /// gives "2" and 1.5 gives "1.5".
        /// </summary>
        private static string Num(double v)
            => v.ToString(Math.Abs(v - Math.Round(v)) < 0.005 ? "0" : "0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Amounts are long minor units, formatted by the cost model.
        /// </summary>
        private static string Money(long minor) => CostModel.Money(minor);

        /// <summary>
        /// Width and height of the axis-aligned extent; null or empty input gives (0, 0).
        /// </summary>
        private static (double W, double H) Bbox(IReadOnlyList<Point2> pts)
            => pts == null || pts.Count == 0 ? (0, 0) : (pts.Max(p => p.X) - pts.Min(p => p.X), pts.Max(p => p.Y) - pts.Min(p => p.Y));
    }
}
