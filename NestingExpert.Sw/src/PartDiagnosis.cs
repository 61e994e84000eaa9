/*
 * Holds a per-part record of flat-pattern extraction: bodies, feature types, plate thickness and
 * face size, contour points and a verdict.
 */
using System.Collections.Generic;

namespace NestingExpert.Sw
{
    /// <summary>Bir parcanin acinim ciktisinin denetlenebilir dokumu.</summary>
    public sealed class PartDiagnosis
    {
        public string Name;
        public int BodyCount;
        public bool HasSheetMetalFeature;
        public bool IsFlatPlate;
        public double PlateThicknessMm;
        public double FaceWidthMm, FaceHeightMm;
        public List<string> FeatureTypes = new List<string>();
        public string Path;
        public int ContourPoints;
        /// <summary>
        /// Uses the same three-point rule as Scan.
        /// </summary>
        public bool CanNest => ContourPoints >= 3;
        public string Verdict;
        public List<string> ExtractWarnings = new List<string>();
    }
}
