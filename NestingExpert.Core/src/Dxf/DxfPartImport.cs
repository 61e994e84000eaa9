/*
 * Turns one DXF file into an ImportedPart with a single-quantity NestPart and its holes. DxfReader
 * supplies the entities, and their unsupported entity types become warnings. DxfGeometry finds
 * closed loops, takes the first as the outer contour and the rest as holes, checks coverage and
 * containment, then normalises them. Every rejection, and any I/O, access or format exception,
 * sets Error and clears Part rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Dxf {
    public static class DxfPartImport {
        public static ImportedPart Read(string path, int id) {
            var r = new ImportedPart();
            string name = Path.GetFileNameWithoutExtension(path);
            try {
                DxfDocument doc = DxfReader.Read(path);
                foreach (KeyValuePair<string, int> u in doc.UnsupportedEntities) {
                    r.Warnings.Add(Loc.F("Sw_UnsupportedEnt", u.Key, u.Value));
                }
                var loops = DxfGeometry.ClosedLoops(doc, DxfGeometry.DefaultWeldTolerance, DxfGeometry.DefaultArcSteps);
                if (loops.Count == 0) {
                    return Hata(r, Loc.F("Imp_Failed", name, Loc.T("Sw_NoClosedContour")));
                }
                // The first loop must cover enough of the drawing. The message shows cover as a
                // rounded percentage, so 0.734 is reported as 73.
                double cover = DxfGeometry.OuterCoverage(doc, loops[0], DxfGeometry.DefaultArcSteps);
                if (cover < DxfGeometry.OuterCoverageThreshold) {
                    return Hata(r, Loc.F("Imp_Failed", name, Loc.F("Sw_OuterContourLost", Math.Round(cover * 100))));
                }
                // Contours are simplified with a tolerance of 0.2 before containment is tested, so
                // the test runs on the simplified shapes.
                List<Point2> outer = DxfGeometry.Simplify(loops[0], 0.2);
                var holes = loops.Skip(1).Select(h => DxfGeometry.Simplify(h, 0.2)).ToList();
                // Only each hole's first vertex is tested. A hole starting outside the outer
                // contour is read as the file holding several separate parts.
                if (holes.Any(h => !DxfGeometry.Inside(h[0], outer))) {
                    return Hata(r, Loc.F("Imp_Failed", name, Loc.T("Imp_MultipleParts")));
                }
                DxfGeometry.NormalisedPart part = DxfGeometry.NormaliseWithHoles(outer, holes.Select(h => (IReadOnlyList<Point2>)h));
                r.Part = new NestPart { Id = id, Name = name, Quantity = 1, OuterContour = part.Outer };
                r.Holes = part.Holes;
                return r;
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) {
                return Hata(r, Loc.F("Imp_Failed", name, e.Message));
            }
        }

        /// <summary>
        /// Keeps the warnings gathered so far, and nulls Part so callers can tell failure by either
        /// Error or a missing Part.
        /// </summary>
        static ImportedPart Hata(ImportedPart s, string metin) {
            s.Error = metin;
            s.Part = null;
            return s;
        }
    }
}
