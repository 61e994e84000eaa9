/*
 * Writes a nested layout as DXF text in this order: a header with millimetre units and sheet
 * extents, a layer table from cleaned DxfLayers, then entities. The entities are the sheet
 * rectangle and, for each placement, its transformed outer contour, its holes and an optional name
 * label. DxfLayoutInput holds untransformed contours, holes and names keyed by part id, and each
 * Placement supplies rotation and position. Write returns how many labels were left out.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Serialization;
using NestingExpert.Core.Contract;

namespace NestingExpert.Core.Dxf;

public sealed class DxfLayoutInput {
    public double SheetWidthMm;
    public double SheetHeightMm;
    public NestLayout Layout;
    public BridgeSettings Bridges;
    public DxfLayers Layers;
    /// <summary>
    /// Keys are part ids matched against Placement.PartId. Values are in part-local coordinates and
    /// are transformed per placement.
    /// </summary>
    public Dictionary<int, List<Point2>> Contours = new();
    public Dictionary<int, List<List<Point2>>> Holes = new();
    public Dictionary<int, string> Names = new();
}

/// <summary>Kullanıcının seçip kaydettiği DXF katmanları (ad + AutoCAD renk indeksi, 1..255).</summary>
public sealed class DxfLayers {
    [JsonPropertyName("sheet")]
    public string Sheet { get; set; } = DxfWriter.LayerSheet;

    [JsonPropertyName("outer")]
    public string Outer { get; set; } = DxfWriter.LayerOuter;

    [JsonPropertyName("inner")]
    public string Inner { get; set; } = DxfWriter.LayerInner;

    [JsonPropertyName("text")]
    public string Text { get; set; } = DxfWriter.LayerText;

    [JsonPropertyName("sheet_color")]
    public int SheetColor { get; set; } = 8;

    [JsonPropertyName("outer_color")]
    public int OuterColor { get; set; } = 7;

    [JsonPropertyName("inner_color")]
    public int InnerColor { get; set; } = 1;

    [JsonPropertyName("text_color")]
    public int TextColor { get; set; } = 3;

    /// <summary>
    /// Returns a new copy and leaves this instance unchanged. For example, a name " A/B " becomes
    /// "AB", and colours 0 and 300 become 1 and 255.
    /// </summary>
    public DxfLayers Clean() {
        return new DxfLayers {
            Sheet = Ad(Sheet, DxfWriter.LayerSheet),
            Outer = Ad(Outer, DxfWriter.LayerOuter),
            Inner = Ad(Inner, DxfWriter.LayerInner),
            Text = Ad(Text, DxfWriter.LayerText),
            SheetColor = Renk(SheetColor),
            OuterColor = Renk(OuterColor),
            InnerColor = Renk(InnerColor),
            TextColor = Renk(TextColor),
        };
    }

    /// <summary>Yasak DXF karakterleri ayıklanır; ad boşsa varsayılan kalır.</summary>
    static string Ad(string s, string varsayilan) {
        // Null is treated as empty. The text is trimmed, then listed characters and control
        // characters are removed, so a name made only of those falls back to the default.
        string t = new((s ?? "").Trim().Where(c => "<>/\\\":;?*|=,`".IndexOf(c) < 0 && !char.IsControl(c)).ToArray());
        return t.Length > 0 ? t : varsayilan;
    }

    static int Renk(int c) {
        return System.Math.Max(1, System.Math.Min(255, c));
    }
}

/// <summary>
/// El yazımı DXF yazıcısı. Sayılar InvariantCulture ile yazılır; ondalık ayırıcı her zaman noktadır.
/// </summary>
public static class DxfWriter {
    public const string LayerSheet = "NEST_SHEET";
    public const string LayerOuter = "NEST_OUTER";
    public const string LayerInner = "NEST_INNER";
    public const string LayerText = "NEST_TEXT";

    /// <summary>Bu yüksekliğin altındaki yazılar DXF'e konmaz.</summary>
    public const double MinLabelHeightMm = 2;

    const double MaxLabelHeightMm = 40;

    /// <summary>
    /// Sonuçları DXF'e yazar. <paramref name="withLabels"/> kapalıysa parça adları atlanır.
    /// Dönen sayı: isme yer açamadığı için atlanan parça sayısı.
    /// </summary>
    public static int Write(string path, DxfLayoutInput input, bool withLabels = true) {
        // Overwrites the file and writes UTF-8 without a byte-order mark.
        using var w = new StreamWriter(path, false, new UTF8Encoding(false));
        return Write(w, input, withLabels);
    }

    public static int Write(TextWriter w, DxfLayoutInput input, bool withLabels = true) {
        // A null Layers means default layers, and names and colours are always cleaned before use.
        DxfLayers katman = (input.Layers ?? new DxfLayers()).Clean();
        int atlanan = 0;
        // Parça id'sine göre bir kez hesaplanan yazı noktası ve yarıçapı.
        var yerler = new Dictionary<int, (bool Var, Point2 Nokta, double Yaricap)>();
        Header(w, input.SheetWidthMm, input.SheetHeightMm);
        Tables(w, katman);
        w.Write("  0\nSECTION\n  2\nENTITIES\n");
        // The sheet is a closed rectangle from the origin to the sheet size.
        Polyline(w, katman.Sheet, new[] {
            new Point2(0, 0),
            new Point2(input.SheetWidthMm, 0),
            new Point2(input.SheetWidthMm, input.SheetHeightMm),
            new Point2(0, input.SheetHeightMm),
        });
        foreach (Placement p in input.Layout.Placements) {
            // A placement without a usable outer contour is skipped entirely. No holes or label
            // are written, and it is not counted as skipped.
            if (!input.Contours.TryGetValue(p.PartId, out List<Point2> outer) || outer.Count < 3) {
                continue;
            }
            List<Point2> oz = Transform(outer, p);
            // With bridges on, the outline is split into runs, and bk.Closed decides whether each
            // run is written closed.
            if (input.Bridges != null && input.Bridges.Enabled) {
                // Köprülü parça açık (aralı) eğriler olarak yazılır; imalat kesimi boşlukları atlar.
                DxfGeometry.BridgedContour bk =
                    DxfGeometry.WithBridges(oz, input.Bridges.CountPerPart, input.Bridges.WidthMm);
                foreach (List<Point2> leg in bk.Runs) {
                    Polyline(w, katman.Outer, leg, bk.Closed);
                }
            } else {
                Polyline(w, katman.Outer, oz);
            }
            input.Holes.TryGetValue(p.PartId, out List<List<Point2>> holes);
            if (holes != null) {
                foreach (List<Point2> h in holes.Where(h => h.Count >= 3)) {
                    // Holes use the outer contour as reference, so they get the same shift as the
                    // outline. Holes under three points are dropped.
                    Polyline(w, katman.Inner, Transform(h, p, outer));
                }
            }
            if (withLabels && input.Names.TryGetValue(p.PartId, out string ad)) {
                // The label point is found once per part id in part-local coordinates. Repeated
                // placements of the same part reuse it and only transform it.
                if (!yerler.TryGetValue(p.PartId, out var yer)) {
                    yer = (DxfGeometry.TryLabelPoint(outer, holes, out Point2 n, out double r), n, r);
                    yerler[p.PartId] = yer;
                }
                double yazi = YaziBoyu(ad, yer.Yaricap);
                // A label counts as skipped when no point was found or its fitted height is under
                // MinLabelHeightMm.
                if (!yer.Var || yazi < MinLabelHeightMm) {
                    atlanan++;
                } else {
                    Point2 konum = Transform(new[] { yer.Nokta }, p, outer)[0];
                    Text(w, katman.Text, ad, konum.X, konum.Y, yazi);
                }
            }
        }
        w.Write("  0\nENDSEC\n  0\nEOF\n");
        return atlanan;
    }

    /// <summary>
    /// Yazı yüksekliği: ismin uzunluğu, yazı noktasındaki boş yarıçapa sığacak şekilde küçülür
    /// (ufak parçada küçük, büyükte büyük). Sonunda
    /// <see cref="MinLabelHeightMm"/> altına düşen yazı DXF'e konmaz.
    /// </summary>
    static double YaziBoyu(string ad, double pay) {
        // The height is h = pay / sqrt((0.3k)^2 + 0.5^2), where k is the name length (at least 1).
        // This makes a box with half-width 0.3kh and half-height 0.5h reach exactly the free
        // radius. For example, 4 characters with pay 10 give 10 / 1.3 ≈ 7.69.
        double k = System.Math.Max(1, ad?.Length ?? 1);
        const double karakterEni = 0.3;
        const double satirAraligi = 0.5;
        double genislik = karakterEni * k;
        return System.Math.Min(MaxLabelHeightMm, pay / System.Math.Sqrt(genislik * genislik + satirAraligi * satirAraligi));
    }

    /// <summary>Parçayı yerleşim kaydının bildirdiği dönüşüm + ötelemeyle sahaya taşır.</summary>
    public static List<Point2> Transform(IReadOnlyList<Point2> pts, Placement pl) {
        return Transform(pts, pl, pts);
    }

    /// <summary>Parça içindeki halkalar da aynı dönüşümle taşınsın diye referans eklenebilir.</summary>
    public static List<Point2> Transform(IReadOnlyList<Point2> pts, Placement pl,
                                         IReadOnlyList<Point2> reference) {
        // Points are rotated counter-clockwise about the origin. The shift moves the rotated
        // reference's bounding-box minimum onto (XMm, YMm). For example, a 10×10 square at the
        // origin rotated 90° spans x −10..0 and y 0..10. Placed at (5, 5), the shift is (15, 5),
        // giving x 5..15 and y 5..15.
        double q = pl.RotationDeg * System.Math.PI / 180.0;
        double cos = System.Math.Cos(q), sin = System.Math.Sin(q);
        double minx = double.MaxValue, miny = double.MaxValue;
        foreach (Point2 v in reference) {
            double x = v.X * cos - v.Y * sin;
            double y = v.X * sin + v.Y * cos;
            if (x < minx) {
                minx = x;
            }
            if (y < miny) {
                miny = y;
            }
        }
        double tx = pl.XMm - minx, ty = pl.YMm - miny;
        var list = new List<Point2>(pts.Count);
        foreach (Point2 v in pts) {
            double x = v.X * cos - v.Y * sin;
            double y = v.X * sin + v.Y * cos;
            list.Add(new Point2(x + tx, y + ty));
        }
        return list;
    }

    /// <summary>
    /// Writes up to six decimals with a dot and no trailing zeros, so 12.5 gives "12.5" and 1/3
    /// gives "0.333333".
    /// </summary>
    static string N(double v) {
        return v.ToString("0.######", CultureInfo.InvariantCulture);
    }

    static void Header(TextWriter w, double sw, double sh) {
        w.Write("  0\nSECTION\n  2\nHEADER\n");
        w.Write("  9\n$ACADVER\n  1\nAC1015\n");
        // Unit code 4 is the millimetre code, which DxfReader also maps to a factor of 1.
        w.Write("  9\n$INSUNITS\n 70\n     4\n");
        w.Write("  9\n$MEASUREMENT\n 70\n     1\n");
        w.Write("  9\n$EXTMIN\n 10\n" + N(0) + "\n 20\n" + N(0) + "\n 30\n" + N(0) + "\n");
        w.Write("  9\n$EXTMAX\n 10\n" + N(sw) + "\n 20\n" + N(sh) + "\n 30\n" + N(0) + "\n");
        w.Write("  0\nENDSEC\n");
    }

    static void Tables(TextWriter w, DxfLayers k) {
        w.Write("  0\nSECTION\n  2\nTABLES\n");
        // The table declares four entries, matching the four Layer calls below.
        w.Write("  0\nTABLE\n  2\nLAYER\n 70\n     4\n");
        Layer(w, k.Sheet, k.SheetColor);
        Layer(w, k.Outer, k.OuterColor);
        Layer(w, k.Inner, k.InnerColor);
        Layer(w, k.Text, k.TextColor);
        w.Write("  0\nENDTAB\n  0\nENDSEC\n");
    }

    static void Layer(TextWriter w, string name, int color) {
        // The colour is padded to six characters as its group-code value, and every layer uses the
        // CONTINUOUS line type.
        w.Write("  0\nLAYER\n  2\n" + name + "\n 70\n     0\n 62\n" +
                color.ToString(CultureInfo.InvariantCulture).PadLeft(6) + "\n  6\nCONTINUOUS\n");
    }

    static void Polyline(TextWriter w, string layer, IReadOnlyList<Point2> pts, bool closed = true) {
        // Fewer than two points write nothing, so a degenerate bridge run vanishes silently.
        if (pts.Count < 2) {
            return;
        }
        w.Write("  0\nLWPOLYLINE\n  8\n" + layer +
                "\n100\nAcDbEntity\n100\nAcDbPolyline\n");
        w.Write(" 90\n" + pts.Count.ToString(CultureInfo.InvariantCulture) + "\n");
        // Flag 1 marks the polyline closed. Open bridge runs pass closed = false.
        w.Write(" 70\n     " + (closed ? "1" : "0") + "\n");
        foreach (Point2 p in pts) {
            w.Write(" 10\n" + N(p.X) + "\n 20\n" + N(p.Y) + "\n");
        }
    }

    static void Text(TextWriter w, string layer, string s, double x, double y, double h) {
        w.Write("  0\nTEXT\n  8\n" + layer + "\n");
        w.Write(" 10\n" + N(x) + "\n 20\n" + N(y) + "\n 30\n" + N(0) + "\n");
        w.Write(" 40\n" + N(h) + "\n  1\n" + Sanitize(s) + "\n");
        // Alignment is centre and middle. In that mode the 11/21 point positions the text, so it
        // repeats the insertion point.
        w.Write(" 72\n     1\n 73\n     2\n");
        w.Write(" 11\n" + N(x) + "\n 21\n" + N(y) + "\n 31\n" + N(0) + "\n");
    }

    /// <summary>
    /// Line breaks become spaces, so a name cannot break the one-value-per-line pair layout that
    /// readers such as ReadPairs rely on.
    /// </summary>
    static string Sanitize(string s) {
        if (string.IsNullOrEmpty(s)) {
            return "";
        }
        var b = new StringBuilder(s.Length);
        foreach (char c in s) {
            b.Append(c == '\n' || c == '\r' ? ' ' : c);
        }
        return b.ToString();
    }
}
