/*
 * Holds the cutting parameters of a nesting job as a JSON-serialisable object with working
 * defaults, and corrects invalid values in place. Validate applies the router-only rules first:
 * common-line cutting is switched off, a missing tool diameter gets 8 mm, and both part gaps are
 * raised to the tool diameter. After that it clamps negative gaps and margins to zero, warns about
 * bridges no wider than the tool, makes sure at least one rotation remains and removes rotations
 * that are not multiples of 90°. Each correction adds a localized message to the caller's notes
 * list.
 */
namespace NestingExpert.Core.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json.Serialization;
    using NestingExpert.Core.Localization;

    public sealed class CuttingSettings
    {
        [JsonPropertyName("method")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public CuttingMethod Method { get; set; } = CuttingMethod.Router;

        [JsonPropertyName("tool_diameter_mm")]
        public double ToolDiameterMm { get; set; } = 8.0;

        [JsonPropertyName("part_gap_x_mm")]
        public double PartGapXMm { get; set; } = 25.0;

        [JsonPropertyName("part_gap_y_mm")]
        public double PartGapYMm { get; set; } = 20.0;

        [JsonPropertyName("margin_left_mm")]
        public double MarginLeftMm { get; set; } = 15.0;

        [JsonPropertyName("margin_right_mm")]
        public double MarginRightMm { get; set; } = 15.0;

        [JsonPropertyName("margin_bottom_mm")]
        public double MarginBottomMm { get; set; } = 15.0;

        [JsonPropertyName("margin_top_mm")]
        public double MarginTopMm { get; set; } = 15.0;

        /// <summary>X ve Y parça aralığının büyüğü.</summary>
        public double IsotropicSeparationMm => Math.Max(PartGapXMm, PartGapYMm);

        /// <summary>Ortak hat kesimi. Router modunda Validate bunu kapatır.</summary>
        [JsonPropertyName("allow_common_line")]
        public bool AllowCommonLine { get; set; } = false;

        /// <summary>İzin verilen döndürme açıları. Öntanımlı tüm 90° katları serbesttir.</summary>
        [JsonPropertyName("allowed_rotations")]
        public List<double> AllowedRotations { get; set; } = new List<double> { 0, 90, 180, 270 };

        /// <summary>
        /// A JSON null leaves this property null, which is why Validate checks for null before
        /// reading it.
        /// </summary>
        [JsonPropertyName("bridges")]
        public BridgeSettings Bridges { get; set; } = new BridgeSettings();

        [JsonPropertyName("keepout_zones")]
        public List<KeepoutZone> KeepoutZones { get; set; } = new List<KeepoutZone>();

        /// <summary>
        /// The chained assignment gives all four margins the same value. A negative value is kept
        /// until Validate sets each of them to zero.
        /// </summary>
        public void SetUniformMargin(double mm) => MarginLeftMm = MarginRightMm = MarginBottomMm = MarginTopMm = mm;

        /// <summary>Geçersiz ayarı sessizce düzeltip her düzeltmeyi notlara yazar.</summary>
        public void Validate(IList<string> notes)
        {
            // The router rules run before the negative checks. A negative gap is therefore raised
            // to the tool diameter here (for example -5 becomes 8, with a Vld_GapXRaised note),
            // and the Vld_NegGapX note is never produced in router mode.
            if (Method == CuttingMethod.Router)
            {
                // Router modunda ortak hat yok.
                if (AllowCommonLine)
                {
                    AllowCommonLine = false;
                    notes.Add(Loc.T("Vld_CommonLineOff"));
                }
                // Router frezin Ø'sü parçalar arası minimum boşluktur.
                if (ToolDiameterMm <= 0) { ToolDiameterMm = 8.0; notes.Add(Loc.F("Vld_NoTool", 8.0)); }
                // The note is added before the assignment so that it reports the old gap together
                // with the new one.
                if (PartGapXMm < ToolDiameterMm) { notes.Add(Loc.F("Vld_GapXRaised", PartGapXMm, ToolDiameterMm)); PartGapXMm = ToolDiameterMm; }
                if (PartGapYMm < ToolDiameterMm) { notes.Add(Loc.F("Vld_GapYRaised", PartGapYMm, ToolDiameterMm)); PartGapYMm = ToolDiameterMm; }
            }
            // For other methods only negative values are corrected, so a gap of zero is kept.
            if (PartGapXMm < 0) { PartGapXMm = 0; notes.Add(Loc.T("Vld_NegGapX")); }
            if (PartGapYMm < 0) { PartGapYMm = 0; notes.Add(Loc.T("Vld_NegGapY")); }
            if (MarginLeftMm < 0) { MarginLeftMm = 0; notes.Add(Loc.T("Vld_NegLeft")); }
            if (MarginRightMm < 0) { MarginRightMm = 0; notes.Add(Loc.T("Vld_NegRight")); }
            if (MarginBottomMm < 0) { MarginBottomMm = 0; notes.Add(Loc.T("Vld_NegBottom")); }
            if (MarginTopMm < 0) { MarginTopMm = 0; notes.Add(Loc.T("Vld_NegTop")); }

            // Frez çapından dar köprü için uyar.
            if (Bridges != null && Bridges.Enabled && Bridges.WidthMm <= ToolDiameterMm)
                notes.Add(Loc.F("Vld_BridgeTooNarrow", Bridges.WidthMm, ToolDiameterMm));

            // Hiç açı seçilmemişse yalnız 0° ile devam et.
            if (AllowedRotations == null || AllowedRotations.Count == 0)
            {
                // Falling back to 0° alone means parts can still be placed, just without rotation.
                AllowedRotations = new List<double> { 0 };
                notes.Add(Loc.T("Vld_NoRotation"));
            }

            // Runs last, so a list that was just replaced with {0} passes through unchanged.
            AcilariDenetle(notes);
        }

        /// <summary>90°'nin katı olmayan rotasyonları listeden çıkarır ve bunu notlara yazar.</summary>
        void AcilariDenetle(IList<string> notes)
        {
            // Guard for calls where no rotation list exists. Validate always supplies a non-empty
            // list before calling.
            if (AllowedRotations == null || AllowedRotations.Count == 0) return;
            // -90° / 450° gibi açılar 270° / 90° sayılır.
            var atilan = AllowedRotations
                .Where(a => !DikMi(a))
                .Select(TamTura)
                .Distinct()
                .OrderBy(d => d)
                .ToList();
            // If every angle is valid, the list is left as it is, including duplicates and values
            // outside 0–359 such as -90 or 450.
            if (atilan.Count == 0) return;
            // Kept angles keep their original form. For example, {0, -90, 45} becomes {0, -90},
            // and the note lists "45°".
            AllowedRotations = AllowedRotations.Where(DikMi).ToList();
            notes.Add(Loc.F("Vld_RotationDropped", string.Join(", ", atilan.Select(d => d.ToString("0") + "°"))));
        }

        /// <summary>
        /// Rounds to the nearest integer, then wraps into 0–359. C# % keeps the sign of the
        /// dividend, so -90 % 360 is -90, which becomes 270. 450 becomes 90, and 89.6 rounds to 90.
        /// </summary>
        static double TamTura(double a)
        {
            double m = Math.Round(a) % 360;
            return m < 0 ? m + 360 : m;
        }

        /// <summary>
        /// Because of the rounding in TamTura, an angle such as 89.6 counts as perpendicular and
        /// stays in the list.
        /// </summary>
        static bool DikMi(double a)
        {
            double m = TamTura(a);
            return m == 0 || m == 90 || m == 180 || m == 270;
        }
    }

    /// <summary>Dekupaj’ın küçük iç parçaları pakette tutmak için bıraktığı kısa bağlantılar.</summary>
    public sealed class BridgeSettings
    {
        /// <summary>
        /// Off by default. With the 5 mm default width and the 8 mm default tool, enabling bridges
        /// triggers the narrow-bridge note in Validate.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; }

        [JsonPropertyName("width_mm")]
        public double WidthMm { get; set; } = 5.0;

        [JsonPropertyName("count_per_part")]
        public int CountPerPart { get; set; } = 2;
    }

    /// <summary>Yerleşime kapalı dikdörtgen bölge.</summary>
    public sealed class KeepoutZone
    {
        [JsonPropertyName("label")]
        public string Label { get; set; }

        [JsonPropertyName("x_mm")]
        public double XMm { get; set; }

        [JsonPropertyName("y_mm")]
        public double YMm { get; set; }

        [JsonPropertyName("width_mm")]
        public double WidthMm { get; set; }

        [JsonPropertyName("height_mm")]
        public double HeightMm { get; set; }

        [JsonPropertyName("sheet_id")]
        public int? SheetId { get; set; }
    }
}
