using System;
using System.Collections.Generic;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Geometry;
using SolidWorks.Interop.sldworks;

namespace NestingExpert.Sw
{
    /// <summary>
    /// 3B kati parcayi 2B parca kontura cevirir: ince eksene dik en buyuk duz yuzeyi bulur,
    /// yuzey dongulerindeki kenarlari ince eksene izdusurup kapali kontur yapar.
    /// </summary>
    public static class FlatFaceExtractor
    {
        /// <summary>
        /// Plaka yuzunu bulur: govde kutusu plaka degilse false doner; aksi halde normali ince
        /// eksende olan en buyuk alanli duzlemsel yuzeyi, kalinligi (mm) ve normali verir.
        /// </summary>
        public static bool TryFindPlateFace(IBody2 body, out IFace2 face, out double thicknessMm,
                                             out double[] normal)
        {
            // Outputs are reset first so every false return leaves face null, thickness 0 and
            // normal null.
            face = null; thicknessMm = 0; normal = null;
            if (body == null) return false;

            int eksen;
            // A body whose bounding box does not pass the plate test is rejected before any face
            // is examined.
            if (!PlateRules.PlakaMi((double[])body.GetBodyBox(), out eksen, out thicknessMm))
            { thicknessMm = 0; return false; }

            double enBuyuk = 0;
            // A null face array counts as no faces, so the method returns false instead of
            // throwing.
            foreach (IFace2 f in ((object[])(body.GetFaces() ?? new object[0])).OfType<IFace2>())
            {
                var surf = f.IGetSurface();
                if (surf == null || !surf.IsPlane()) continue;
                double[] p = (double[])surf.PlaneParams;   // [0..2]=normal
                // Only faces whose normal lies along the thin axis, within a 0.99 tolerance, can
                // be the plate face.
                if (!PlateRules.NormalEksendeMi(p, eksen, 0.99)) continue;
                double alan = f.GetArea();
                // The strictly larger test keeps the first face found when two faces have equal
                // area.
                if (alan > enBuyuk) { enBuyuk = alan; face = f; normal = new[] { p[0], p[1], p[2] }; }
            }
            // Even when the box passes the plate test, no matching planar face also means failure,
            // and thickness is cleared.
            if (face == null) { thicknessMm = 0; return false; }
            return true;
        }

        /// <summary>Yuzeyin dis konturunu (2B, mm) cikarir.</summary>
        public static List<Point2> OuterContour(IFace2 face, int thinAxis, double chordToleranceMm = 0.05)
        {
            // Only the first loop flagged as outer is used. If there is none, the contour is
            // empty.
            var loop = ((object[])(face.GetLoops() ?? new object[0])).OfType<ILoop2>()
                .ToList().FirstOrDefault(l => l.IsOuter());
            if (loop == null) return new List<Point2>();
            return LoopToPolygon(loop, thinAxis, chordToleranceMm);
        }

        /// <summary>Yuzeyin ic bosluklari (delik konturlari, 2B, mm). Her biri ayri liste, en az 3 nokta.</summary>
        public static List<List<Point2>> Holes(IFace2 face, int thinAxis, double chordToleranceMm = 0.05)
        {
            // Hole loops that reduce to fewer than 3 points are dropped, so every returned hole is
            // a polygon.
            return ((object[])(face.GetLoops() ?? new object[0])).OfType<ILoop2>()
                .Where(l => !l.IsOuter())
                .Select(l => LoopToPolygon(l, thinAxis, chordToleranceMm))
                .Where(p => p.Count >= 3)
                .ToList();
        }

        /// <summary>Bir dongunun tum kenarlarini parcalara boler, ince eksene izdusurur ve kapali kontur olusturur.</summary>
        private static List<Point2> LoopToPolygon(ILoop2 loop, int thinAxis, double tolMm)
        {
            var segs = new List<DxfGeometry.Seg>();
            var edges = ((object[])(loop.GetEdges() ?? new object[0])).OfType<IEdge>().ToList();
            // The tolerance is given in mm but tessellation works in model units, so 0.05 mm
            // becomes 0.00005.
            double tol = tolMm / 1000.0;

            foreach (var edge in edges)
            {
                var cp = edge.GetCurveParams2() as double[];
                var curve = edge.GetCurve() as ICurve;
                // An edge without start and end points or a curve is skipped, and its gap is left
                // for loop joining to bridge.
                if (cp == null || cp.Length < 6 || curve == null) continue;
                var s = new[] { cp[0], cp[1], cp[2] };
                var e = new[] { cp[3], cp[4], cp[5] };
                double[] pts;
                // Tessellation failure on one edge skips that edge instead of failing the whole
                // loop.
                try { pts = curve.GetTessPts(tol, tol, s, e) as double[]; }
                catch { continue; }
                if (pts == null || pts.Length < 6) continue;

                Point2? prev = null;
                // Points come as xyz triples. Consecutive points within one edge become segments,
                // and no segment links separate edges.
                for (int k = 0; k + 2 < pts.Length; k += 3)
                {
                    var p = Project(pts[k], pts[k + 1], pts[k + 2], thinAxis); // m
                    // Projected coordinates are scaled from metres to mm, e.g. 0.125 becomes 125.
                    var p2 = new Point2(p.X * 1000.0, p.Y * 1000.0);            // mm
                    if (prev.HasValue) segs.Add(new DxfGeometry.Seg(prev.Value.X, prev.Value.Y, p2.X, p2.Y));
                    prev = p2;
                }
            }
            // Fewer than 3 segments cannot close a polygon.
            if (segs.Count < 3) return new List<Point2>();
            // The joining tolerance has a 0.02 mm floor, so tiny chord tolerances still close
            // loops.
            var loops = DxfGeometry.LoopsFromSegments(segs, Math.Max(tolMm, 0.02));
            return loops.Count > 0 ? loops[0] : new List<Point2>();
        }

        private static (double X, double Y) Project(double x, double y, double z, int thinAxis)
        {
            PlateRules.Izdusum(x, y, z, thinAxis, out double X, out double Y);
            return (X, Y);
        }

        public static int ThinAxis(IBody2 body)
            => PlateRules.InceEksen((double[])body?.GetBodyBox(), 2);
    }
}
