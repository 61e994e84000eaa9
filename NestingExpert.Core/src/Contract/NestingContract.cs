/*
 * Defines the JSON contract exchanged with the solver. A NestJob (parts, sheets, cutting and
 * solver settings) is sent out, and a NestResult (layouts, unplaced parts, costs, strategy trials,
 * notes) comes back. JsonContract builds two option sets that differ only in indentation: jobs are
 * written indented and results are read with the compact set. NestNote and UnplacedPart turn a
 * message code plus arguments into localized text through Loc, falling back to the text the solver
 * sent. PartKey builds string keys from a path and a configuration, and SampleJobs builds a fixed
 * example job.
 */
namespace NestingExpert.Core.Contract
{
    using System;
    using System.Collections.Generic;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using NestingExpert.Core.Localization;

    // ------------------------------------------------------------------
    // NestJob / NestResult — çözücüye giden iş ve dönen sonuç şemaları.
    //
    // JSON alan adları snake_case'tir (tool_diameter_mm, part_gap_x_mm,
    // placed_all...); enum'lar metin olarak yazılır.
    // ------------------------------------------------------------------

    public static class JsonContract
    {
        static JsonSerializerOptions Create(bool indented) => new JsonSerializerOptions
        {
            WriteIndented = indented,
            // Null alanlar da yazılır.
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            PropertyNameCaseInsensitive = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
            Converters = { new JsonStringEnumConverter() }
        };

        public static readonly JsonSerializerOptions Options = Create(indented: false);
        public static readonly JsonSerializerOptions Pretty = Create(indented: true);

        /// <summary>
        /// Writes whatever values the job holds. Corrections from CuttingSettings.Validate appear
        /// only if it was called before this.
        /// </summary>
        public static string ToJson(NestJob job) => JsonSerializer.Serialize(job, Pretty);
        /// <summary>
        /// Deserialize returns null when the input is the JSON literal null, and throws
        /// JsonException on malformed input.
        /// </summary>
        public static NestResult ReadResult(string json) => JsonSerializer.Deserialize<NestResult>(json, Options);
    }

    public sealed class NestJob
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("source_document")] public string SourceDocument { get; set; }
        [JsonPropertyName("parts")] public List<NestPart> Parts { get; set; } = new List<NestPart>();
        [JsonPropertyName("sheets")] public List<NestSheet> Sheets { get; set; } = new List<NestSheet>();
        [JsonPropertyName("cutting")] public CuttingSettings Cutting { get; set; } = new CuttingSettings();
        [JsonPropertyName("solver")] public SolverSettings Solver { get; set; } = new SolverSettings();
    }

    public sealed class NestPart
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("name")] public string Name { get; set; }
        [JsonPropertyName("quantity")] public int Quantity { get; set; }

        /// <summary>
        /// Null is kept and written as JSON null, because the options never skip null values.
        /// </summary>
        [JsonPropertyName("allowed_rotations")] public List<double> AllowedRotations { get; set; }

        /// <summary>
        /// Treated as a closed polygon: the perimeter code joins the last point back to the first,
        /// so the first point is not repeated.
        /// </summary>
        [JsonPropertyName("outer_contour")] public List<Point2> OuterContour { get; set; } = new List<Point2>();
        [JsonPropertyName("material")] public string Material { get; set; }
        [JsonPropertyName("thickness_mm")] public double ThicknessMm { get; set; }

        /// <summary>Parça yerleşime dahil mi; JSON'a yazılmaz.</summary>
        [JsonIgnore] public bool Include { get; set; } = true;
    }

    public sealed class NestSheet
    {
        /// <summary>
        /// NestLayout.SheetId refers to this value, and Takeoff finds a sheet's cost by it.
        /// </summary>
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("label")] public string Label { get; set; }
        [JsonPropertyName("width_mm")] public double WidthMm { get; set; }
        [JsonPropertyName("height_mm")] public double HeightMm { get; set; }
        /// <summary>
        /// The default 999 applies when neither code nor JSON sets a stock.
        /// </summary>
        [JsonPropertyName("stock")] public int Stock { get; set; } = 999;

        /// <summary>Ham sayfa maliyeti (kuruş). 0 = bilinmiyor.</summary>
        [JsonPropertyName("cost")] public long Cost { get; set; }
        /// <summary>1 kg fiyatı (kuruş/kg).</summary>
        [JsonPropertyName("price_per_kg")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public long PricePerKg { get; set; }
        [JsonPropertyName("material")] public string Material { get; set; }
        [JsonPropertyName("thickness_mm")] public double ThicknessMm { get; set; }
    }

    public sealed class SolverSettings
    {
        /// <summary>
        /// Defaults to 1 so that a job without an explicit seed still sends a fixed value.
        /// </summary>
        [JsonPropertyName("seed")] public ulong Seed { get; set; } = 1;
        [JsonPropertyName("time_budget_sec")] public int TimeBudgetSec { get; set; }
        [JsonPropertyName("force_strategy")]
        public string ForceStrategy { get; set; }
    }

    /// <summary>
    /// A value type, so assigning or reading it from a list gives a copy, not a reference.
    /// </summary>
    public struct Point2
    {
        [JsonPropertyName("x")] public double X { get; set; }
        [JsonPropertyName("y")] public double Y { get; set; }

        public Point2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public sealed class NestLayout
    {
        [JsonPropertyName("sheet_id")] public int SheetId { get; set; }
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("placements")] public List<Placement> Placements { get; set; } = new List<Placement>();
        [JsonPropertyName("utilization")] public double Utilization { get; set; }
    }

    public sealed class Placement
    {
        /// <summary>
        /// Matches a NestPart.Id in the job. Takeoff ignores placements whose id is not among the
        /// job's parts.
        /// </summary>
        [JsonPropertyName("part_id")] public int PartId { get; set; }
        /// <summary>Yerleşimde uygulanan döndürme (derece).</summary>
        [JsonPropertyName("rotation_deg")] public double RotationDeg { get; set; }
        [JsonPropertyName("x_mm")] public double XMm { get; set; }
        [JsonPropertyName("y_mm")] public double YMm { get; set; }
    }

    public sealed class NestResult
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;
        [JsonPropertyName("success")] public bool Success { get; set; }
        [JsonPropertyName("layouts")] public List<NestLayout> Layouts { get; set; } = new List<NestLayout>();
        [JsonPropertyName("unplaced")] public List<UnplacedPart> Unplaced { get; set; } = new List<UnplacedPart>();

        [JsonPropertyName("total_cost")] public long TotalCost { get; set; }

        [JsonPropertyName("utilization")] public double Utilization { get; set; }

        /// <summary>Kazanan strateji.</summary>
        [JsonPropertyName("strategy")] public string Strategy { get; set; }

        [JsonPropertyName("runtime_ms")] public long RuntimeMs { get; set; }
        [JsonPropertyName("strategy_trials")] public List<StrategyTrial> StrategyTrials { get; set; } = new List<StrategyTrial>();

        [JsonPropertyName("notes")] public List<NestNote> Notes { get; set; } = new List<NestNote>();

        /// <summary>Çözücünün bildirdiği hata.</summary>
        [JsonPropertyName("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Display, Code'un yerelleştirilmiş metnini Args ile biçimlendirir;
    /// Code boşsa, çevirisi yoksa ya da biçim hatalıysa Text'e düşer.
    /// </summary>
    public sealed class NestNote
    {
        /// <summary>
        /// Defaults to empty so Display returns Text when the solver sends no code.
        /// </summary>
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("args")] public List<string> Args { get; set; } = new List<string>();
        [JsonPropertyName("text")] public string Text { get; set; } = "";

        [JsonIgnore]
        public string Display
        {
            // Order of fallbacks: with no code, Text is returned. A "!!" prefix from Loc.T is
            // treated as a missing translation and also returns Text. Otherwise the format is
            // filled from Args.
            get
            {
                if (string.IsNullOrEmpty(Code)) return Text;
                var fmt = Loc.T(Code);
                if (fmt.StartsWith("!!", StringComparison.Ordinal)) return Text;
                // Arguments arrive as strings. If the format uses a placeholder beyond the
                // supplied arguments, for example "{1}" with one argument, string.Format throws
                // and Text is returned.
                try { return string.Format(fmt, (Args ?? new List<string>()).ToArray()); }
                catch (FormatException) { return Text; }
            }
        }

        /// <summary>
        /// Lets a note be shown directly in lists and string joins with its localized text.
        /// </summary>
        public override string ToString() => Display;
    }

    public sealed class UnplacedPart
    {
        [JsonPropertyName("part_id")] public int PartId { get; set; }
        [JsonPropertyName("quantity")] public int Quantity { get; set; }
        [JsonPropertyName("reason_code")] public string ReasonCode { get; set; } = "";
        [JsonPropertyName("reason_args")] public List<string> ReasonArgs { get; set; } = new List<string>();

        [JsonPropertyName("reason")] public string Reason { get; set; }

        /// <summary>
        /// Builds a temporary NestNote so the same fallback rules apply. If Reason is null and no
        /// translation is used, the result is null.
        /// </summary>
        [JsonIgnore]
        public string ReasonDisplay => new NestNote { Code = ReasonCode, Args = ReasonArgs, Text = Reason }.Display;
    }

    public sealed class StrategyTrial
    {
        [JsonPropertyName("strategy")] public string Strategy { get; set; }
        [JsonPropertyName("total_cost")] public long TotalCost { get; set; }
        [JsonPropertyName("sheets_used")] public int SheetsUsed { get; set; }
        [JsonPropertyName("utilization")] public double Utilization { get; set; }
        [JsonPropertyName("runtime_ms")] public long RuntimeMs { get; set; }
        [JsonPropertyName("placed_all")] public bool PlacedAll { get; set; }
    }

    /// <summary>Parça kimliği satır indeksi değil, yol ve konfigürasyondan üretilen anahtardır.</summary>
    public static class PartKey
    {
        /// <summary>
        /// Of("a.sldprt", "Default") gives "a.sldprt::Default".
        /// </summary>
        public const string Ayirac = "::";
        public static string Of(string yol, string konfigurasyon) => yol + Ayirac + konfigurasyon;

        /// <summary>Parça anahtarlarının eşitlik karşılaştırıcısı (büyük/küçük harf duyarsız).</summary>
        public static StringComparer Karsilastirici => StringComparer.OrdinalIgnoreCase;

        /// <summary>Sıralama için ordinal karşılaştırıcı.</summary>
        public static StringComparer SiralamaKarsilastirici => StringComparer.Ordinal;
    }

    /// <summary>
    /// Builds a fixed job entirely in code: two rectangular parts and one sheet type, with router
    /// settings equal to the CuttingSettings defaults.
    /// </summary>
    public static class SampleJobs
    {
        /// <summary>Parite karşılaştırması için örnek iş.</summary>
        public static NestJob Tordefen170_1476() => new NestJob
        {
            Name = "170-1476",
            SourceDocument = "170-1476.SLDASM",
            Parts = new List<NestPart>
            {
                new NestPart
                {
                    // 36 rectangles of 190×724 mm and 2 of 1314×102 mm, both 2 mm, placed on the
                    // same sheet type.
                    Id = 0, Name = "170-1476", Quantity = 36,
                    Material = "DKP", ThicknessMm = 2.0,
                    OuterContour = Rect(190, 724),
                },
                new NestPart
                {
                    Id = 1, Name = "125-2371", Quantity = 2,
                    Material = "DKP", ThicknessMm = 2.0,
                    OuterContour = Rect(1314, 102),
                },
            },
            Sheets = new List<NestSheet>
            {
                new NestSheet
                {
                    // Cost is in kuruş, as documented on NestSheet.Cost.
                    Id = 0, Label = "3050x2050 · 2 mm DKP",
                    WidthMm = 3050, HeightMm = 2050, Stock = 20,
                    Cost = 625300L, Material = "DKP", ThicknessMm = 2.0,
                },
            },
            Cutting = new CuttingSettings
            {
                Method = CuttingMethod.Router,
                ToolDiameterMm = 8, PartGapXMm = 25, PartGapYMm = 20,
                MarginLeftMm = 15, MarginRightMm = 15, MarginBottomMm = 15, MarginTopMm = 15,
                AllowedRotations = new List<double> { 0, 90, 180, 270 },
                AllowCommonLine = false,
            },
        };

        /// <summary>
        /// Counter-clockwise corners starting at the origin. The closing point is not repeated.
        /// </summary>
        static List<Point2> Rect(double w, double h) => new List<Point2>
        {
            new Point2(0, 0), new Point2(w, 0), new Point2(w, h), new Point2(0, h),
        };
    }
}
