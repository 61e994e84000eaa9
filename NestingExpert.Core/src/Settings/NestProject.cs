/*
 * Saves and loads a project document as JSON. Save writes through a temporary file, and Load
 * rejects null, newer-schema or job-less documents and fills in missing holes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Settings
{
    /// <summary>
    /// Proje belgesi (.nexproj) -- kaydedilen eksiksiz bir plan: is, cozucunun
    /// sonucu ve elle cizilmis ic delikler.
    ///
    ///     {"schema_version": 1,
    ///      "job":    { ... NestJob ... },
    ///      "result": { ... NestResult ... } | null,
    ///      "holes":  { "3227": [[{"x":..,"y":..}, ...], ...] }}
    /// </summary>
    public sealed class NestProject
    {
        /// <summary>Dosya uzantisi.</summary>
        public const string Extension = ".nexproj";

        /// <summary>
        /// Load rejects files whose schema_version is above this value; equal or lower versions
        /// load.
        /// </summary>
        public const int CurrentSchema = 1;

        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = CurrentSchema;
        [JsonPropertyName("job")] public NestJob Job { get; set; }
        [JsonPropertyName("result")] public NestResult Result { get; set; }
        [JsonPropertyName("holes")] public Dictionary<int, List<List<Point2>>> Holes { get; set; }

        public void Save(string path)
        {
            string tmp = path + ".tmp";
            // Writing to a sibling .tmp file first leaves the existing project intact if
            // serialization or writing fails; the encoding writes no byte-order mark.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonContract.Pretty), new System.Text.UTF8Encoding(false));
            // File.Move does not overwrite an existing target, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static NestProject Load(string path)
        {
            var p = JsonSerializer.Deserialize<NestProject>(File.ReadAllText(path, System.Text.Encoding.UTF8), JsonContract.Options);
            // A file containing only the JSON literal null deserializes to null.
            if (p == null) throw new InvalidDataException(Loc.T("Prj_Unreadable"));
            if (p.SchemaVersion > CurrentSchema) throw new InvalidDataException(Loc.T("Prj_TooNew"));
            if (p.Job == null) throw new InvalidDataException(Loc.T("Prj_Unreadable"));
            // After Load, callers can use Holes without a null check.
            p.Holes = p.Holes ?? new Dictionary<int, List<List<Point2>>>();
            return p;
        }
    }
}
