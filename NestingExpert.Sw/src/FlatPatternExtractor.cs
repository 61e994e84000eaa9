/*
 * Turns a part, or each distinct part of an assembly, into 2D nesting input. Extract shows the
 * requested configuration and then picks one of two paths. Sheet-metal parts are exported by
 * SolidWorks to a temporary DXF, which is read back as closed loops. Other parts have a plate face
 * found on the body with the largest box, and that face is projected to 2D. Both paths fill a
 * FlatPattern made by NewFp, simplify and normalise the outline and its holes, and report problems
 * as localised warnings instead of throwing. JobBuilder.Scan counts instances per
 * file-and-configuration key, extracts once per key and gives each nestable part an id shared by
 * Parts and Holes; Build wraps that result in a NestJob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Geometry;
using NestingExpert.Core.Localization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NestingExpert.Sw
{
    /// <summary>
    /// Bir parcanin acinim sonucu: dis kontur, delikler, kalinlik, malzeme, olculer ve uyarilar.
    /// </summary>
    public sealed class FlatPattern
    {
        public string FilePath, Name;
        /// <summary>
        /// Stays empty when extraction fails; JobBuilder treats fewer than three points as not
        /// nestable.
        /// </summary>
        public List<Point2> OuterContour = new List<Point2>();
        public List<List<Point2>> Holes = new List<List<Point2>>();
        public double ThicknessMm;
        public string Material;
        /// <summary>
        /// Set to the largest X and Y of the final outer contour; they stay 0 when no contour is
        /// produced.
        /// </summary>
        public double WidthMm, HeightMm;
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// Set only when the DXF outer contour's coverage is below the threshold; JobBuilder
        /// appends it to the part's skipped entry.
        /// </summary>
        public string SkipReason;
    }

    /// <summary>
    /// Sac metal ozelligi olan parcalarda DXF ihracati + DXF okuyucu; duz kati cisimde
    /// FlatFaceExtractor kullanilir.
    /// </summary>
    public sealed class FlatPatternExtractor
    {
        private readonly ISldWorks _sw;
        private readonly string _tempDir;

        public FlatPatternExtractor(ISldWorks sw, string tempDir = null)
        {
            _sw = sw ?? throw new ArgumentNullException(nameof(sw));
            // Without a given folder, a NestingExpert\flat folder under the user temp path is
            // used; it is created here, so later exports can write to it directly.
            _tempDir = tempDir ?? Path.Combine(Path.GetTempPath(), "NestingExpert", "flat");
            Directory.CreateDirectory(_tempDir);
        }

        /// <summary>Parcanin sac metal ozelligine sahip olup olmadigini soyler.</summary>
        public static bool IsSheetMetal(IModelDoc2 doc)
        {
            // Assemblies, drawings and any other non-part documents are reported as not sheet
            // metal.
            if (!(doc is PartDoc)) return false;
            var f = (IFeature)doc.FirstFeature();
            // Walks the feature tree from the first feature; either a SheetMetal or a FlatPattern
            // feature is enough to take the DXF export path.
            while (f != null)
            {
                var t = f.GetTypeName2();
                if (t == "SheetMetal" || t == "FlatPattern") return true;
                f = (IFeature)f.GetNextFeature();
            }
            return false;
        }

        /// <summary>Sac kalinligini mm olarak verir; ozellikten cekilir, bulunamazsa 0.</summary>
        public static double ThicknessMm(IModelDoc2 doc)
        {
            var f = (IFeature)doc.FirstFeature();
            while (f != null)
            {
                // The first SheetMetal feature decides: its feature-data thickness is preferred,
                // and its Thickness dimension is the fallback, both passed through MmYap.
                if (f.GetTypeName2() == "SheetMetal")
                {
                    var data = f.GetSpecificFeature2() as SheetMetalFeatureData;
                    if (data != null) return PlateRules.MmYap(data.Thickness);
                    var p = (IDimension)f.Parameter("Thickness");
                    if (p != null) return PlateRules.MmYap(p.SystemValue);
                }
                f = (IFeature)f.GetNextFeature();
            }
            return 0;
        }

        /// <summary>
        /// Extraction reads the active configuration; a configuration given here is shown for the
        /// extraction, and the one that was active is shown again afterwards.
        /// </summary>
        public FlatPattern Extract(IModelDoc2 doc, string configuration = null)
        {
            // Remembered so the finally block can show this configuration again.
            string onceki = doc.ConfigurationManager?.ActiveConfiguration?.Name;
            // Switches only for a non-empty name that differs from the active one, and restores
            // only if ShowConfiguration2 reported success; a null configuration leaves the
            // document untouched.
            bool gosterildi = !string.IsNullOrEmpty(configuration) && configuration != onceki && doc.ShowConfiguration2(configuration);
            try
            {
                if (!IsSheetMetal(doc)) return ExtractFlatSolid(doc);
                return ExtractSheetMetal(doc);
            }
            finally { if (gosterildi) doc.ShowConfiguration2(onceki); }
        }

        /// <summary>
        /// Duz kati parca (sac metal ozelligi yok): plaka yuzu FlatFaceExtractor ve PlateRules ile bulunur.
        /// </summary>
        private FlatPattern ExtractFlatSolid(IModelDoc2 doc)
        {
            var plate = NewFp(doc);
            // Only visible solid bodies are considered; a null array from the API counts as no
            // bodies.
            var bodies = ((object[])((IPartDoc)doc).GetBodies2((int)swBodyType_e.swSolidBody, true) ?? new object[0])
                .OfType<IBody2>().ToList();
            if (bodies.Count == 0) { plate.Warnings.Add(Loc.T("Sw_NoSolidBody")); return plate; }
            // Several bodies only add a warning; extraction goes on with one of them.
            if (bodies.Count > 1) plate.Warnings.Add(Loc.F("Sw_MultipleBodies", bodies.Count));
            // En buyuk kutu hacimli cisim.
            var plak = bodies.OrderByDescending(b => PlateRules.KutuHacmi((double[])b.GetBodyBox())).First();

            // Fails when the body box does not pass the plate rules or no planar face has its
            // normal along the thin axis; only a warning is returned then.
            if (!FlatFaceExtractor.TryFindPlateFace(plak, out var face, out double kal, out var normal))
            { plate.Warnings.Add(Loc.T("Sw_NotFlatPlate")); return plate; }
            plate.ThicknessMm = kal;

            // The projection axis comes from ThinAxis, computed apart from the axis PlakaMi used
            // to choose the face.
            int thinAxis = FlatFaceExtractor.ThinAxis(plak);
            var contour = FlatFaceExtractor.OuterContour(face, thinAxis, 0.05);
            // An outer loop with fewer than three points cannot be nested, so the pattern keeps
            // only its thickness and a warning.
            if (contour.Count < 3) { plate.Warnings.Add(Loc.T("Sw_FaceContourFail")); return plate; }

            var holes = FlatFaceExtractor.Holes(face, thinAxis, 0.05);
            // Only the outer contour is simplified here (0.2 mm); holes go in as extracted, unlike
            // the sheet-metal path.
            var part = DxfGeometry.NormaliseWithHoles(DxfGeometry.Simplify(contour, 0.2), holes);
            plate.OuterContour = part.Outer;
            plate.Holes = part.Holes;

            plate.WidthMm = plate.OuterContour.Max(p => p.X);
            plate.HeightMm = plate.OuterContour.Max(p => p.Y);
            return plate;
        }

        private FlatPattern NewFp(IModelDoc2 doc)
        {
            // Name is the file name without extension, e.g. Bracket.SLDPRT gives Bracket.
            var fp = new FlatPattern { FilePath = doc.GetPathName(), Name = Path.GetFileNameWithoutExtension(doc.GetPathName()) };
            // A failing material read is ignored and leaves Material null.
            try { fp.Material = doc.MaterialIdName; } catch { }
            return fp;
        }

        /// <summary>
        /// Sac metal parca: DXF ihracati + DXF okuyucu.
        /// </summary>
        private FlatPattern ExtractSheetMetal(IModelDoc2 doc)
        {
            var fp = NewFp(doc);
            fp.ThicknessMm = ThicknessMm(doc);

            // The 8-hex-digit GUID suffix keeps repeated exports of one name from colliding, e.g.
            // Bracket_1a2b3c4d.dxf.
            var outFile = Path.Combine(_tempDir, SafeName(fp.Name) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".dxf");
            bool ok;
            try
            {
                // Asks SolidWorks to write the flat pattern as DXF; an exception becomes a warning
                // and an empty pattern.
                ok = ((PartDoc)doc).ExportToDWG2(outFile, fp.FilePath, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                    true, null, false, false, 1, null);
            }
            catch (Exception ex) { fp.Warnings.Add(Loc.F("Sw_ExportFailed", ex.Message)); return fp; }
            // A false return and a missing file both count as export failure.
            if (!ok || !File.Exists(outFile)) { fp.Warnings.Add(Loc.T("Sw_SwExportFailed")); return fp; }

            try
            {
                var dxf = DxfReader.Read(outFile);
                // Entities the reader could not use become warnings, one per entry.
                foreach (var u in dxf.UnsupportedEntities) fp.Warnings.Add(Loc.F("Sw_UnsupportedEnt", u.Key, u.Value));

                // The first loop is treated as the outer contour and all later loops as holes.
                var loops = DxfGeometry.ClosedLoops(dxf, DxfGeometry.DefaultWeldTolerance, DxfGeometry.DefaultArcSteps);
                if (loops.Count == 0) { fp.Warnings.Add(Loc.T("Sw_NoClosedContour")); return fp; }

                // Dis konturun kapsamasi %90'in altindaysa parca atlanir.
                double coverage = DxfGeometry.OuterCoverage(dxf, loops[0], DxfGeometry.DefaultArcSteps);
                // E.g. a coverage of 0.834 below the threshold gives a skip reason showing 83 and
                // an empty contour.
                if (coverage < DxfGeometry.OuterCoverageThreshold)
                {
                    fp.SkipReason = Loc.F("Sw_OuterContourLost", Math.Round(coverage * 100));
                    fp.Warnings.Add(fp.SkipReason);
                    return fp;
                }
                // Each hole loop is simplified with the same 0.2 mm tolerance as the outline.
                var part = DxfGeometry.NormaliseWithHoles(
                    DxfGeometry.Simplify(loops[0], 0.2),
                    loops.Skip(1).Select(l => DxfGeometry.Simplify(l, 0.2)));
                fp.OuterContour = part.Outer;
                fp.Holes = part.Holes;

                fp.WidthMm = fp.OuterContour.Max(p => p.X);
                fp.HeightMm = fp.OuterContour.Max(p => p.Y);
            }
            catch (Exception ex) { fp.Warnings.Add(Loc.F("Sw_DxfReadFailed", ex.Message)); }
            finally { try { File.Delete(outFile); } catch { } }

            return fp;
        }

        private static string SafeName(string s)
        {
            // Each character invalid in file names becomes an underscore, so the temp path can be
            // built from any part name.
            foreach (var ch in Path.GetInvalidFileNameChars()) s = s.Replace(ch, '_');
            return s;
        }
    }

    public sealed class ScanResult
    {
        /// <summary>
        /// Length of the component array from the assembly, suppressed and envelope components
        /// included; 1 for a single part.
        /// </summary>
        public int TotalComponents;
        public List<NestPart> Parts = new List<NestPart>();
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Entries read "label (n adet)", plus the skip reason when one was set.
        /// </summary>
        public List<string> SkippedNonSheetMetal = new List<string>();

        /// <summary>Parca kimligine (Parts[i].Id ile ayni anahtar) gore delik konturlari.</summary>
        public Dictionary<int, List<List<Point2>>> Holes = new Dictionary<int, List<List<Point2>>>();
    }

    /// <summary>Aktif dokumandan kesim/yerlestirme isi girdisi olusturur.</summary>
    public static class JobBuilder
    {
        /// <summary>
        /// Parca ya da montajdaki parcalari dosya+konfigurasyon anahtarina gore sayar, her essiz parca
        /// icin acinim cikarir ve yerlestirilebilir parcalari listeler.
        /// </summary>
        public static ScanResult Scan(ISldWorks sw, IModelDoc2 doc, Action<string> progress = null)
        {
            var res = new ScanResult();
            var extractor = new FlatPatternExtractor(sw);
            // All four maps use PartKey.Karsilastirici, so one part key finds its count, document,
            // label and configuration alike.
            var counts = new Dictionary<string, int>(PartKey.Karsilastirici);
            var docs = new Dictionary<string, IModelDoc2>(PartKey.Karsilastirici);
            var names = new Dictionary<string, string>(PartKey.Karsilastirici);
            var configs = new Dictionary<string, string>(PartKey.Karsilastirici);

            void Tally(IModelDoc2 md, string cfg, string label)
            {
                var k = PartKey.Of(md.GetPathName(), cfg);
                // Each instance with the same file and configuration adds one to the quantity.
                counts[k] = counts.TryGetValue(k, out var n) ? n + 1 : 1;
                // The first instance seen supplies the document, the label and the configuration
                // for all its duplicates.
                if (!docs.ContainsKey(k)) { docs[k] = md; names[k] = label; configs[k] = cfg; }
            }

            if (doc is AssemblyDoc asm)
            {
                var comps = (object[])(asm.GetComponents(false) ?? new object[0]);
                res.TotalComponents = comps.Length;
                foreach (var c in comps.OfType<IComponent2>())
                {
                    // Suppressed and envelope components are neither counted nor extracted.
                    if (c.IsSuppressed() || c.IsEnvelope()) continue;
                    // Components whose model is not a part document, such as subassemblies, are
                    // skipped.
                    if (!(c.GetModelDoc2() is IModelDoc2 md) || !(md is PartDoc)) continue;
                    Tally(md, c.ReferencedConfiguration, c.Name2);
                }
            }
            else if (doc is PartDoc)
            {
                res.TotalComponents = 1;
                // A single part uses its active configuration and its file name as label.
                Tally(doc, doc.ConfigurationManager?.ActiveConfiguration?.Name, Path.GetFileNameWithoutExtension(doc.GetPathName()));
            }
            else { res.Warnings.Add(Loc.T("Sw_NotPartOrAsm")); return res; }

            int id = 0;
            // Keys are visited in SiralamaKarsilastirici order, so ids follow that order, not the
            // component order.
            foreach (var kv in counts.OrderBy(k => k.Key, PartKey.SiralamaKarsilastirici))
            {
                var md = docs[kv.Key];
                var label = names[kv.Key];
                progress?.Invoke($"acinim: {label} ({kv.Value} adet)");
                // Extraction runs once per key, on the first instance's document and
                // configuration.
                var fp = extractor.Extract(md, configs[kv.Key]);
                foreach (var w in fp.Warnings) res.Warnings.Add($"{label}: {w}");
                // Parts without a usable outline are listed as skipped and take no id, so ids stay
                // contiguous over nestable parts.
                if (fp.OuterContour.Count < 3)
                {
                    res.SkippedNonSheetMetal.Add($"{label} ({kv.Value} adet)" + (string.IsNullOrEmpty(fp.SkipReason) ? "" : $" — {fp.SkipReason}"));
                    continue;
                }
                // Stored under the id before it is incremented, matching the NestPart added next.
                res.Holes[id] = fp.Holes;
                res.Parts.Add(new NestPart
                {
                    Id = id++, Name = label, Quantity = kv.Value,
                    OuterContour = fp.OuterContour, Material = fp.Material, ThicknessMm = fp.ThicknessMm
                });
            }

            return res;
        }

        public static NestJob Build(IModelDoc2 doc, ScanResult scan, IEnumerable<NestSheet> sheets,
                                     CuttingSettings cutting)
        {
            // Parts is the scan's own list, not a copy.
            var job = new NestJob
            {
                Name = Path.GetFileNameWithoutExtension(doc.GetPathName()),
                SourceDocument = doc.GetPathName(),
                Parts = scan.Parts,
                Sheets = sheets.ToList()
            };
            // A null cutting setting is replaced by defaults; Validate is given the scan's warning
            // list.
            job.Cutting = cutting ?? new CuttingSettings();
            job.Cutting.Validate(scan.Warnings);
            return job;
        }
    }
}
