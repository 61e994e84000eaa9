/*
 * Turns DXF entities into line segments, chains those segments into closed point rings and derives
 * part geometry from the rings. Tessellate converts LINE, CIRCLE, ARC and polyline entities into
 * Seg values, and ScaledSegments converts them to millimetres with the document's unit scale.
 * LoopsFromSegments joins segment ends on a tolerance grid into rings sorted by absolute area, so
 * ClosedLoops and OuterContour treat the first ring as the outer contour. OuterCoverage checks
 * that choice against the bounding box of everything drawn. The other helpers work on point rings:
 * label placement away from all edges, splitting a contour into cut runs separated by bridge gaps,
 * moving rings to a common origin with CCW orientation, and dropping near-duplicate points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NestingExpert.Core.Contract;

namespace NestingExpert.Core.Dxf
{
    /// <summary>
    /// DXF varlıklarından çizgi parçaları, kapalı döngüler, dış kontür,
    /// köprülü kontür ve normalize edilmiş parça geometrisi üreten yardımcılar.
    /// </summary>
    public static class DxfGeometry
    {
        /// <summary>
        /// Segments per full turn of a circle, scaled down for arcs; TryLabelPoint also uses it as
        /// its 24-by-24 grid size.
        /// </summary>
        public const int DefaultArcSteps = 24;
        /// <summary>
        /// Endpoint matching tolerance in millimetres, applied after unit scaling.
        /// </summary>
        public const double DefaultWeldTolerance = 0.05;
        /// <summary>
        /// Minimum ratio of outer-contour box area to drawing box area for OuterIsPlausible.
        /// </summary>
        public const double OuterCoverageThreshold = 0.9;

        /// <summary>Bir varlığı çizgi parçalarına böler.</summary>
        public static IEnumerable<Seg> Tessellate(DxfEntity e,
            int arcSteps = DefaultArcSteps)
        {
            // Entity types not handled here yield no segments.
            switch (e.Type)
            {
                case "LINE":
                    yield return new Seg(e.Num(10), e.Num(20),
                        e.Num(11), e.Num(21));
                    break;
                case "CIRCLE":
                    {
                        double cx = e.Num(10), cy = e.Num(20), r = e.Num(40);
                        // A circle always gets at least 8 segments; at k = n the angle is 2π, so
                        // the last segment ends back at the first point and closes the ring.
                        int n = Math.Max(8, arcSteps);
                        var p0 = Polar(cx, cy, r, 0);
                        for (int k = 1; k <= n; k++)
                        {
                            var p1 = Polar(cx, cy, r, 2 * Math.PI * k / n);
                            yield return new Seg(p0.X, p0.Y, p1.X, p1.Y);
                            p0 = p1;
                        }
                        break;
                    }
                case "ARC":
                    {
                        double cx = e.Num(10), cy = e.Num(20), r = e.Num(40);
                        double a0 = e.Num(50), a1 = e.Num(51, 0, 360);
                        // Angles are in degrees; when the end angle is below the start, 360 is
                        // added so the sweep passes through 0°, e.g. 350→10 becomes 350→370.
                        if (a1 < a0) a1 += 360;
                        // The segment count follows the sweep, with a floor of 2: with 24 steps a
                        // 90° arc gets ceil(6) = 6 segments and a 20° sweep gets ceil(1.33) = 2.
                        int n = Math.Max(2, (int)Math.Ceiling(
                            arcSteps * (a1 - a0) / 360.0));
                        var p0 = Polar(cx, cy, r, a0 * Math.PI / 180);
                        for (int k = 1; k <= n; k++)
                        {
                            double a = (a0 + (a1 - a0) * k / n) * Math.PI / 180;
                            var p1 = Polar(cx, cy, r, a);
                            yield return new Seg(p0.X, p0.Y, p1.X, p1.Y);
                            p0 = p1;
                        }
                        break;
                    }
                case "LWPOLYLINE":
                case "POLYLINE":
                    {
                        var xs = e.All(10);
                        var ys = e.All(20);
                        // Only complete X/Y pairs are used; a polyline with fewer than two
                        // vertices yields nothing.
                        int n = Math.Min(xs.Count, ys.Count);
                        if (n < 2) yield break;
                        var pts = new List<Pt>(n);
                        for (int i = 0; i < n; i++)
                            pts.Add(new Pt(DxfReader.ParseNum(xs[i]),
                                DxfReader.ParseNum(ys[i])));
                        // An odd group-70 value marks the polyline closed, which adds the
                        // wrap-around segment from the last vertex back to the first.
                        bool closed = ((int)e.Num(70)) % 2 == 1;
                        int last = closed ? n : n - 1;
                        for (int i = 0; i < last; i++)
                        {
                            var p0 = pts[i];
                            var p1 = pts[(i + 1) % n];
                            yield return new Seg(p0.X, p0.Y, p1.X, p1.Y);
                        }
                        break;
                    }
            }
        }

        static Pt Polar(double cx, double cy, double r, double a)
            => new Pt(cx + r * Math.Cos(a), cy + r * Math.Sin(a));

        public struct Pt
        {
            public double X, Y;
            public Pt(double x, double y) { X = x; Y = y; }
        }

        public struct Seg
        {
            public double X1, Y1, X2, Y2;
            public Seg(double x1, double y1, double x2, double y2)
            {
                X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
            }

            /// <summary>
            /// Squared length, so callers can compare against squared thresholds without a square
            /// root.
            /// </summary>
            public double LengthSq => (X2 - X1) * (X2 - X1) + (Y2 - Y1) * (Y2 - Y1);
        }

        // ----------------------------------------------------------------
        /// <summary>Tüm varlıkların kapalı döngüleri (en büyüğü önce), uçları
        /// <paramref name="weldTolerance"/> ile eşleştirilerek. Dönen her
        /// liste bağlantılı bir halkayı, sırasıyla ve kapanış noktası
        /// tekrarlanmadan (ilk ≠ son) verir.</summary>
        public static List<List<Point2>> ClosedLoops(DxfDocument doc,
            double weldTolerance = DefaultWeldTolerance, int arcSteps = DefaultArcSteps)
        {
            return LoopsFromSegments(ScaledSegments(doc, arcSteps), weldTolerance);
        }

        /// <summary>
        /// Tessellates every entity and multiplies all coordinates by the document's unit scale;
        /// the rescaling pass is skipped when the scale is 1 within 1e-9.
        /// </summary>
        private static List<Seg> ScaledSegments(
            DxfDocument doc, int arcSteps)
        {
            var segs = doc.Entities
                .SelectMany(e => Tessellate(e, arcSteps))
                .ToList();
            double k = doc.UnitScaleToMm;
            if (Math.Abs(k - 1.0) > 1e-9)
            {
                segs = segs.Select(s => new Seg(s.X1 * k, s.Y1 * k, s.X2 * k, s.Y2 * k)).ToList();
            }
            return segs;
        }

        /// <summary>Dış konturun sınır kutusu alanının, tüm çizilmiş
        /// geometrinin sınır kutusu alanına oranı (0..1). Düzgün bir dış
        /// contour'da ≈1; bir eşik (<see cref="OuterCoverageThreshold"/>)
        /// ile küçük bir döngünün dış contour sanılması önlenir.</summary>
        public static double OuterCoverage(DxfDocument doc,
            IReadOnlyList<Point2> outer,
            int arcSteps = DefaultArcSteps)
        {
            // Fewer than three outer points, or nothing drawn, gives 0, which fails any positive
            // threshold.
            if (outer == null || outer.Count < 3) return 0;
            var segs = ScaledSegments(doc, arcSteps);
            if (segs.Count == 0) return 0;

            double bx = double.MaxValue, by = double.MaxValue,
                bx2 = double.MinValue, by2 = double.MinValue;
            foreach (var s in segs)
            {
                bx = Math.Min(bx, s.X1); bx = Math.Min(bx, s.X2);
                by = Math.Min(by, s.Y1); by = Math.Min(by, s.Y2);
                bx2 = Math.Max(bx2, s.X1); bx2 = Math.Max(bx2, s.X2);
                by2 = Math.Max(by2, s.Y1); by2 = Math.Max(by2, s.Y2);
            }
            // Example: the drawing spans 100×50 (area 5000) and the outer box is 90×50 (4500),
            // giving 0.9, which just meets the default threshold. A drawing with zero width or
            // height returns 0 instead of dividing by zero.
            double boxArea = (bx2 - bx) * (by2 - by);
            if (boxArea <= 0) return 0;

            double ox = double.MaxValue, oy = double.MaxValue,
                ox2 = double.MinValue, oy2 = double.MinValue;
            foreach (var p in outer)
            {
                ox = Math.Min(ox, p.X); ox2 = Math.Max(ox2, p.X);
                oy = Math.Min(oy, p.Y); oy2 = Math.Max(oy2, p.Y);
            }
            return ((ox2 - ox) * (oy2 - oy)) / boxArea;
        }

        /// <summary>Dış konturun, tüm geometrinin sınır kutusunun en az
        /// <paramref name="threshold"/> (0..1 aralığı) oranını kapladığını
        /// söyler.</summary>
        public static bool OuterIsPlausible(DxfDocument doc,
            IReadOnlyList<Point2> outer,
            double threshold = OuterCoverageThreshold,
            int arcSteps = DefaultArcSteps)
            => OuterCoverage(doc, outer, arcSteps) >= threshold;

        /// <summary>En büyük kapalı döngü; bulunamazsa boş liste.</summary>
        public static List<Point2> OuterContour(
            DxfDocument doc, double weldTolerance = DefaultWeldTolerance,
            int arcSteps = DefaultArcSteps)
        {
            var loops = ClosedLoops(doc, weldTolerance, arcSteps);
            return loops.Count > 0 ? loops[0] : new List<Point2>();
        }

        /// <summary>Uçları <paramref name="tol"/> (mm) ızgarasında eşleşen
        /// parçalardan bağlantılı kapalı döngü(ler) kurar. En büyük döngü
        /// (mutlak alan) ilk sırada.</summary>
        public static List<List<Point2>> LoopsFromSegments(IEnumerable<Seg> segments,
            double tol)
        {
            // Segments no longer than tol/2 are dropped, since their two ends nearly coincide at
            // the grid's resolution.
            var segs = segments.Where(s => s.LengthSq > tol * tol * 0.25).ToList();
            if (segs.Count == 0)
                return new List<List<Point2>>();

            // uç → (parça, o parçada o uçta mı) eşlemesi; uç anahtarı tol-ızgarası.
            long Q(double v) => (long)Math.Round(v / tol);
            // Each grid key lists the segments touching it, flagged true when the segment's start
            // point is at that key.
            var adj = new Dictionary<(long, long), List<(int, bool)>>();
            void Add((long, long) key, int idx, bool atStart)
            {
                if (!adj.TryGetValue(key, out var lst)) adj[key] = lst =
                    new List<(int, bool)>();
                lst.Add((idx, atStart));
            }
            for (int i = 0; i < segs.Count; i++)
            {
                Add((Q(segs[i].X1), Q(segs[i].Y1)), i, true);
                Add((Q(segs[i].X2), Q(segs[i].Y2)), i, false);
            }

            var used = new bool[segs.Count];
            var loops = new List<List<Point2>>();
            // Each unused segment seeds a walk in its forward direction, which follows shared
            // endpoints until it returns to the seed's start key or runs out of unused neighbours.
            for (int start = 0; start < segs.Count; start++)
            {
                if (used[start]) continue;
                var pts = new List<Point2>();
                int cur = start;
                bool fwd = true;
                var startKey = (Q(segs[start].X1), Q(segs[start].Y1));
                // Every pass marks one segment used, so this guard caps the walk at the segment
                // count plus two passes.
                for (int guard = 0; guard++ <= segs.Count + 1;)
                {
                    used[cur] = true;
                    var seg = segs[cur];
                    // Only each segment's entry point is recorded, so the closing point is not
                    // repeated.
                    pts.Add(fwd ? new Point2(seg.X1, seg.Y1)
                                : new Point2(seg.X2, seg.Y2));
                    var nkey = fwd ? (Q(seg.X2), Q(seg.Y2)) : (Q(seg.X1), Q(seg.Y1));
                    // At least three points are required, so two segments that simply meet end to
                    // end do not close a loop.
                    if (nkey.Equals(startKey) && pts.Count >= 3)
                    {
                        loops.Add(pts);     // kapandı; noktasız, sırasıyla
                        break;
                    }
                    int next = -1; bool nextFwd = true;
                    if (adj.TryGetValue(nkey, out var cands))
                        foreach (var (cand, candStart) in cands)
                            if (!used[cand]) { next = cand; nextFwd = candStart; break; }
                    // At a dead end the partial chain is discarded, but its segments stay marked
                    // used and cannot seed or join a later loop.
                    if (next < 0) break;         // uçta kalmış
                    cur = next; fwd = nextFwd;
                }
            }
            // Sorting uses absolute area, so the largest ring comes first whichever way it winds.
            loops.Sort((a, b) => Math.Abs(SignedArea(b)).CompareTo(Math.Abs(SignedArea(a))));
            return loops;
        }

        /// <summary>Işın dökümü ile noktanın çokgenin içinde olup
        /// olmadığı.</summary>
        public static bool Inside(Point2 p, IReadOnlyList<Point2> poly)
        {
            bool inside = false;
            // Even-odd crossing test on a ray toward +X; j trails i so the last edge wraps to the
            // first vertex.
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                // The division runs only when the edge straddles p.Y, so pj.Y − pi.Y is never zero
                // there.
                if ((pi.Y > p.Y) != (pj.Y > p.Y) &&
                    p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>Dış kontürün içinde ve deliklerin dışında, tüm halkalara
        /// en uzak noktayı bir ızgara ve iki inceltme turuyla arar; etiket bu
        /// noktaya yerleştirilebilir. Hiç uygun yer yoksa false döner.</summary>
        public static bool TryLabelPoint(IReadOnlyList<Point2> outer,
            IEnumerable<IReadOnlyList<Point2>> holes,
            out Point2 at, out double clearance)
        {
            at = default; clearance = 0;
            if (outer == null || outer.Count < 3) return false;
            // A null hole list counts as empty, and holes with fewer than three points are
            // ignored.
            var delikler = (holes ?? Enumerable.Empty<IReadOnlyList<Point2>>())
                .Where(h => h.Count >= 3).ToList();
            var halkalar = new List<IReadOnlyList<Point2>>
            {
                outer,
            };

            // Returns −1 outside the outer ring or inside any hole, otherwise the distance to the
            // nearest edge of any ring in halkalar.
            double Uzaklik(Point2 p)
            {
                if (!Inside(p, outer)) return -1;
                if (delikler.Any(h => Inside(p, h))) return -1;
                double en = double.MaxValue;
                foreach (var h in halkalar)
                    for (int i = 0; i < h.Count; i++)
                        en = Math.Min(en, SegmentDistance(p, h[i], h[(i + 1) % h.Count]));
                return en;
            }

            // Uzaklik reads halkalar when it runs, so adding the holes here, before any call,
            // makes hole edges count toward clearance.
            halkalar.AddRange(delikler);

            double x0 = outer.Min(p => p.X), x1 = outer.Max(p => p.X);
            double y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
            // The outer bounding box is split into 24×24 cells and each cell centre is sampled;
            // the loops use DefaultArcSteps, which equals this divisor.
            double gx = (x1 - x0) / 24, gy = (y1 - y0) / 24;
            double bestD = -1; Point2 best = default;
            for (int i = 0; i < DefaultArcSteps; i++)
                for (int j = 0; j < DefaultArcSteps; j++)
                {
                    var c = new Point2(x0 + (i + 0.5) * gx, y0 + (j + 0.5) * gy);
                    double d = Uzaklik(c);
                    if (d > bestD) { bestD = d; best = c; }
                }
            // If no sampled centre lies in the material, the search reports failure.
            if (bestD <= 0) return false;

            // Each round samples 9×9 points around the best so far and then shrinks the cell size
            // by 4: with a 10-unit cell, round one steps 2.5 over ±10 and round two steps 0.625
            // over ±2.5.
            for (int round = 0; round < 2; round++)
            {
                double step = gx / 4, stepY = gy / 4;
                var c0 = best;
                for (int i = -4; i <= 4; i++)
                    for (int j = -4; j <= 4; j++)
                    {
                        var c = new Point2(c0.X + i * step, c0.Y + j * stepY);
                        double d = Uzaklik(c);
                        // Only a strictly larger clearance moves the best point.
                        if (d > bestD) { bestD = d; best = c; }
                    }
                gx /= 4; gy /= 4;
            }

            at = best;
            clearance = bestD;
            return true;
        }

        private static double SegmentDistance(Point2 p,
            Point2 a, Point2 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            // Projects p onto the segment and clamps to its ends; a zero-length segment measures
            // to a.
            double t = len2 > 0
                ? Math.Max(0, Math.Min(1,
                    ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2))
                : 0;
            double qx = a.X + t * dx - p.X, qy = a.Y + t * dy - p.Y;
            return Math.Sqrt(qx * qx + qy * qy);
        }

        /// <summary>İmzalı alan (CCW ⇒ pozitif).</summary>
        public static double SignedArea(IReadOnlyList<Point2> pts)
        {
            // Shoelace sum: the unit square (0,0),(1,0),(1,1),(0,1) gives terms 0+1+1+0 = 2, so
            // area 1.
            double a = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        /// <summary>Köprülü kontür sonucu: kesilecek yollar.</summary>
        public struct BridgedContour
        {
            /// <summary>
            /// Open point paths to cut, or the whole ring as a single run when no gaps are made.
            /// </summary>
            public List<List<Point2>> Runs;
            /// <summary>Kontür bölünmeden kapalı olarak mı döndü?</summary>
            public bool Closed;
            /// <summary>count × widthMm ≥ toplam çevre; bölünemedi.</summary>
            public bool TooWide;
        }

        /// <summary>Kapalı kontürü, çevre boyunca eşit aralıkla ortalanmış
        /// <paramref name="count"/> adet, <paramref name="widthMm"/>
        /// genişliğinde köprü boşluğuyla açık yollara böler. Toplam köprü
        /// genişliği çevreye ulaşırsa kontür bölünmeden döner.</summary>
        public static BridgedContour WithBridges(
            IReadOnlyList<Point2> closed,
            int count, double widthMm)
        {
            // Fallback result: a copy of the input as one closed run, also returned for null,
            // degenerate or non-positive arguments.
            var none = new BridgedContour
            {
                Runs = new List<List<Point2>>
                {
                    closed == null ? new List<Point2>() : closed.ToList(),
                },
                Closed = true, TooWide = false,
            };
            if (closed == null || closed.Count < 3 || count <= 0
                || widthMm <= 0) return none;

            int n = closed.Count;
            // boy[i] is the length of edge i to i+1, including the closing edge back to the first
            // point.
            var boy = new double[n];
            double cevre = 0;
            for (int i = 0; i < n; i++)
            {
                var p = closed[i]; var q = closed[(i + 1) % n];
                boy[i] = Math.Sqrt((q.X - p.X) * (q.X - p.X)
                    + (q.Y - p.Y) * (q.Y - p.Y));
                cevre += boy[i];
            }
            if (cevre <= 0) return none;
            // Example: a 100×100 square has a perimeter of 400; four gaps of 100 mm or more would
            // cover it, so it is returned unsplit and marked TooWide.
            if (count * widthMm >= cevre)
                return new BridgedContour { Runs = none.Runs, Closed = true, TooWide = true };

            double aralik = cevre / count;
            var delik = new List<(double Bas, double Son)>();
            for (int k = 0; k < count; k++)
            {
                // Gaps are centred at (k+0.5)·spacing; because the width is below the spacing,
                // every gap stays inside 0..perimeter. Example: perimeter 400, two 10 mm gaps give
                // [95,105] and [295,305].
                double merkez = (k + 0.5) * aralik;
                delik.Add((merkez - widthMm / 2, merkez + widthMm / 2));
            }

            Point2 Nokta(double at)
            {
                // Maps an arc-length position, wrapped into 0..perimeter even when negative, onto
                // the edge that contains it by linear interpolation.
                at = ((at % cevre) + cevre) % cevre;
                for (int i = 0; i < n; i++)
                {
                    if (at <= boy[i] || i == n - 1)
                    {
                        var p = closed[i]; var q = closed[(i + 1) % n];
                        double t = boy[i] > 0 ? at / boy[i] : 0;
                        // Clamps overshoot left by rounding when the last edge is chosen.
                        if (t > 1) t = 1;
                        return new Point2(p.X + (q.X - p.X) * t,
                            p.Y + (q.Y - p.Y) * t);
                    }
                    at -= boy[i];
                }
                return closed[0];
            }

            var parts = new List<List<Point2>>();
            for (int k = 0; k < count; k++)
            {
                // Run k goes from the end of gap k to the start of gap k+1; only the last run
                // wraps, so its end is pushed past the perimeter (in the example, 305 to 95+400 =
                // 495).
                double bas = delik[k].Son;
                double son = delik[(k + 1) % count].Bas;
                if (son < bas) son += cevre;
                var pts = new List<Point2> { Nokta(bas) };
                // orijinal köşe duraklarını, band içindeki sırayla ekle
                var duraklar = new List<(double, Point2)>();
                double birikim = 0;
                // birikim after edge i is the arc position of vertex i+1; it is also tested one
                // perimeter later for the wrapped run, and only vertices strictly between the
                // run's ends are kept.
                for (int i = 0; i < n; i++)
                {
                    birikim += boy[i];
                    for (double at = birikim; at < son; at += cevre)
                    {
                        if (at <= bas) continue;
                        duraklar.Add((at, closed[(i + 1) % n]));
                    }
                }
                // Sorting by position keeps vertices reached after the wrap in cut order.
                duraklar.Sort((x, y) => x.Item1.CompareTo(y.Item1));
                foreach (var d in duraklar) pts.Add(d.Item2);
                pts.Add(Nokta(son));
                parts.Add(pts);
            }

            return new BridgedContour { Runs = parts, Closed = false, TooWide = false };
        }

        /// <summary>Dış kontürü CCW yapar; dış kontürü ve delikleri, dış
        /// kontürün sınır kutusu köşesi sıfıra gelecek şekilde öteleyip
        /// 4 basamağa yuvarlar.</summary>
        public static NormalisedPart NormaliseWithHoles(
            IReadOnlyList<Point2> outer,
            IEnumerable<IReadOnlyList<Point2>> holes)
        {
            var o = outer.ToList();
            // Only the outer ring is reoriented; hole point order is kept as given.
            if (SignedArea(o) < 0) o.Reverse();   // dış kontür CCW

            // Both rings use the outer ring's minimum X and Y, so holes keep their position
            // relative to the outer contour.
            double x0 = o.Min(p => p.X);
            double y0 = o.Min(p => p.Y);
            Point2 Shift(Point2 p)
                => new Point2(Math.Round(p.X - x0, 4),
                    Math.Round(p.Y - y0, 4));

            return new NormalisedPart
            {
                Outer = o.Select(Shift).ToList(),
                Holes = (holes ?? Enumerable.Empty<IReadOnlyList<Point2>>())
                    .Select(h => h.Select(Shift).ToList()).ToList(),
            };
        }

        /// <summary>Noktaları köşeyi sıfıra oturtacak şekilde ve saat yönünün
        /// tersine (CCW) çevirerek yeniden yazar, 4-basamağa yuvarlar.</summary>
        public static List<Point2> Normalise(
            IReadOnlyList<Point2> pts)
        {
            var list = pts.ToList();
            if (SignedArea(list) < 0) list.Reverse();   // CCW
            double x0 = list.Min(p => p.X);
            double y0 = list.Min(p => p.Y);
            return list.Select(p => new Point2(
                Math.Round(p.X - x0, 4),
                Math.Round(p.Y - y0, 4))).ToList();
        }

        /// <summary>Birbirlerinden <paramref name="tol"/> mm'den yakın
        /// ardışık noktaları tekilleştirir.</summary>
        public static List<Point2> Simplify(
            IReadOnlyList<Point2> pts, double tol = 0.2)
        {
            // Inputs with fewer than three points are returned as an unchanged copy.
            if (pts.Count < 3) return pts.ToList();
            var result = new List<Point2> { pts[0] };
            foreach (var p in pts.Skip(1))
            {
                var last = result[result.Count - 1];
                // A point is kept only if it is strictly farther than tol from the last kept
                // point: with tol 0.2, (0.1,0) after (0,0) is dropped because 0.01 ≤ 0.04.
                if ((p.X - last.X) * (p.X - last.X)
                    + (p.Y - last.Y) * (p.Y - last.Y) > tol * tol)
                    result.Add(p);
            }
            // Son = ilktekiyle çok yakınsa son silinir
            if (result.Count > 2)
            {
                var first = result[0];
                var last = result[result.Count - 1];
                if ((first.X - last.X) * (first.X - last.X)
                    + (first.Y - last.Y) * (first.Y - last.Y) <= tol * tol)
                    result.RemoveAt(result.Count - 1);
            }
            return result;
        }

        /// <summary>
        /// Result of NormaliseWithHoles: a CCW outer ring and its holes after the same shift and
        /// rounding.
        /// </summary>
        public struct NormalisedPart
        {
            public List<Point2> Outer;
            /// <summary>Dış kontürle aynı ötelemeyle taşınmış delik
            /// döngüleri.</summary>
            public List<List<Point2>> Holes;
        }
    }
}
