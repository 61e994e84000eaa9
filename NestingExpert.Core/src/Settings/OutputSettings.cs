/*
 * Holds which output formats to produce and where. It is serialized with System.Text.Json under
 * snake_case property names, and every format flag defaults to on.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Dxf;

namespace NestingExpert.Core.Settings
{
    /// <summary>
    /// Çıktı tercihleri — hangi formatlar üretilsin, nereye.
    /// </summary>
    public sealed class OutputSettings
    {
        [JsonPropertyName("write_dxf")] public bool WriteDxf { get; set; } = true;
        [JsonPropertyName("write_pdf")] public bool WritePdf { get; set; } = true;
        [JsonPropertyName("dxf_labels")] public bool DxfLabels { get; set; } = true;
        [JsonPropertyName("write_csv")] public bool WriteCsv { get; set; } = true;
        /// <summary>
        /// Defaults to a new DxfLayers instance, so the property is non-null unless JSON sets it to
        /// null.
        /// </summary>
        [JsonPropertyName("layers")] public DxfLayers Layers { get; set; } = new DxfLayers();
        [JsonPropertyName("folder")] public string Folder { get; set; } = "";
    }
}
