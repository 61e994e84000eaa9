using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using NestingExpert.Core;
using NestingExpert.Core.Localization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace NestingExpert.Sw;

/// <summary>
/// Kullanici tarafindan acilmis olan BIR parca dokumaninin, cikarim
/// hattindan nasil gecirildigini calisan SolidWorks icinde olcer ve
/// "gercekten kesim icin cikarilabiliyor mu" diye cikarimin kendisine bakar.
/// </summary>
public static class PartProbe
{
    public static PartDiagnosis Diagnose(ISldWorks sw, IModelDoc2 doc)
    {
        var d = new PartDiagnosis
        {
            Name = System.IO.Path.GetFileNameWithoutExtension(doc.GetPathName()),
        };
        var part = doc as IPartDoc;
        if (part == null)
        {
            d.Verdict = "parca dokumani degil";
            return d;
        }

        // 1) Feature agaci.
        for (IFeature? f = (IFeature?)doc.FirstFeature(); f != null; f = (IFeature?)f.GetNextFeature())
        {
            var t = f.GetTypeName2();
            // Each feature type is kept once, in the order it first appears in the tree.
            if (!d.FeatureTypes.Contains(t)) d.FeatureTypes.Add(t);
        }

        // 2) Govde + olcu kutusu.
        var bodies = ((object[])part.GetBodies2((int)swBodyType_e.swSolidBody, true) ?? Array.Empty<object>())
            .OfType<IBody2>().ToList();
        d.BodyCount = bodies.Count;
        if (bodies.Count > 0)
        {
            // Only the first solid body is measured and tested for a plate face. Any further
            // bodies count toward BodyCount only.
            OlcuKutusu(bodies[0], d);
        }

        // 3) Sac metal / duz plaka ayirimi.
        d.HasSheetMetalFeature = FlatPatternExtractor.IsSheetMetal(doc);
        d.Path = d.HasSheetMetalFeature ? "sac metal" : "duz plaka";

        // 4) Yassi plaka yuzeyi ve kalinligi.
        if (bodies.Count > 0 && FlatFaceExtractor.TryFindPlateFace(
                bodies[0], out _, out var th, out _))
        {
            d.IsFlatPlate = true;
            d.PlateThicknessMm = Math.Round(th, 3);
        }

        // 5) ASIL KARAR: cikarim hatti bu parca icin gercekten sonuc vermiyor mu.
        try
        {
            var pattern = new FlatPatternExtractor(sw).Extract(doc);
            d.ContourPoints = pattern.OuterContour.Count;
            d.ExtractWarnings.AddRange(pattern.Warnings);
            // Extractor values replace the body-box estimates only when positive, so a failed or
            // empty extraction leaves the step 2 and step 4 figures in place.
            if (pattern.ThicknessMm > 0) d.PlateThicknessMm = Math.Round(pattern.ThicknessMm, 3);
            if (pattern.WidthMm > 0)
            {
                d.FaceWidthMm = Math.Round(pattern.WidthMm, 1);
                d.FaceHeightMm = Math.Round(pattern.HeightMm, 1);
            }
        }
        catch (Exception ex)
        {
            d.ExtractWarnings.Add(Loc.F("Sw_ExtractThrew", ex.Message));
        }

        d.Verdict = Karar(d);
        return d;
    }

    /// <summary>
    /// Verdict order matters: a missing body wins over everything, then CanNest, then the joined
    /// extraction warnings. When nothing was warned, a fixed fallback reason is used so the verdict
    /// is never left bare.
    /// </summary>
    private static string Karar(PartDiagnosis d)
    {
        if (d.BodyCount == 0) return "govde yok";
        if (d.CanNest)
        {
            return $"NEST EDILEBILIR — {d.Path} yolu, {d.ContourPoints} noktali kontur"
                 + (d.PlateThicknessMm > 0 ? $", {d.PlateThicknessMm:0.##} mm" : "");
        }
        var why = d.ExtractWarnings.Count > 0
            ? string.Join(" | ", d.ExtractWarnings)
            : "kontur uretilemedi (sebep bildirilmedi)";
        return "NEST EDILEMEZ — " + why;
    }

    /// <summary>
    /// GetBodyBox() ile alinan uc eksen olcusunu (mm) buyuklukce siralar;
    /// en buyugu yukseklik, ikincisi en olarak yazilir.
    /// </summary>
    private static void OlcuKutusu(IBody2 body, PartDiagnosis d)
    {
        var box = body.GetBodyBox() as double[];
        if (box == null || box.Length < 6) return;
        // GetBodyBox returns min xyz then max xyz in metres, so each span is max minus min. Abs
        // keeps the sizes positive even if the corners come back swapped.
        double dx = Math.Abs(box[3] - box[0]), dy = Math.Abs(box[4] - box[1]), dz = Math.Abs(box[5] - box[2]);
        var size = new[] { dx * 1000, dy * 1000, dz * 1000 };
        // After sorting, the smallest axis is taken as thickness and dropped. A 0.5 x 0.003 x 0.2
        // m box becomes 500 and 200 mm, with the 3 mm axis ignored.
        Array.Sort(size);
        d.FaceHeightMm = Math.Round(size[2], 1);
        d.FaceWidthMm = Math.Round(size[1], 1);
    }
}
