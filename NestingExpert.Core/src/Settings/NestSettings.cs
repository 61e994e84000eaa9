using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Settings
{
    /// <summary>
    /// Kurulum ayarlari -- dil, kesim makinesi, levha katalogu ve cikti tercihi.
    ///
    ///     {"language": "en",
    ///      "cutting": {"method": "router", "machine": "cnc_router", "tool_diameter_mm": 3},
    ///      "sheets": [{"width_mm": 3050, "height_mm": 2050, "stock": 10,
    ///                  "cost": 625300, "material": "DKP", "thickness_mm": 2.0}],
    ///      "output": {"format": "dxf", "folder": null, "merge_sheets": false,
    ///                 "precise_geometry": false}}
    /// </summary>
    public sealed class NestSettings
    {
        [JsonPropertyName("schema_version")] public int SchemaVersion { get; set; } = 1;

        [JsonPropertyName("cutting")] public CuttingSettings Cutting { get; set; } = MachinePresets.For(CuttingMethod.Router);
        [JsonPropertyName("sheets")] public List<NestSheet> Sheets { get; set; } = DefaultSheets();
        [JsonPropertyName("output")] public OutputSettings Output { get; set; } = new OutputSettings();

        [JsonPropertyName("language")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public Loc.Lang Language { get; set; }

        /// <summary>Ayar dosyasi okunamadiysa kullaniciya gosterilecek aciklama.</summary>
        [JsonIgnore] public string LoadNote { get; set; }

        public static List<NestSheet> DefaultSheets() => new List<NestSheet>
        {
            // Id: levha anahtari.
            new NestSheet { Id = 0, Label = "3050x2050", WidthMm = 3050, HeightMm = 2050,
                Stock = 100, Cost = 625300, Material = "DKP", ThicknessMm = 2.0 },
            new NestSheet { Id = 1, Label = "2000x1000", WidthMm = 2000, HeightMm = 1000,
                Stock = 100, Cost = 200000, Material = "DKP", ThicknessMm = 2.0 }
        };

        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "NestingExpert", "settings.json");

        /// <summary>Okunamayan ayar varsayilana duser; neden <see cref="LoadNote"/>'ta
        /// aciklanir, baska komutlara dokunulmaz.</summary>
        public static NestSettings Load(string path = null)
        {
            path = path ?? DefaultPath;
            // A missing file is not an error, so LoadNote stays null and the language is still
            // applied.
            if (!File.Exists(path)) { var yok = new NestSettings(); Loc.Set(yok.Language); return yok; }
            try
            {
                // A file holding only JSON null is treated like any other unreadable file.
                var okunan = JsonSerializer.Deserialize<NestSettings>(File.ReadAllText(path, System.Text.Encoding.UTF8), JsonContract.Options) ?? throw new InvalidDataException("bos dosya");
                okunan.Repair();
                Loc.Set(okunan.Language);
                return okunan;
            }
            catch (Exception ex)
            {
                // Bozuk dosyaya yazilmaz: varsayilana dus, nedenini acikla.
                var varsayilan = new NestSettings();
                // The language from the broken file is not applied, and the file is left untouched
                // until the next Save.
                varsayilan.LoadNote = Loc.F("Msg_SettingsUnreadable", Path.GetFileName(path), ex.Message);
                return varsayilan;
            }
        }

        public void Save(string path = null)
        {
            path = path ?? DefaultPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            // Encoding.UTF8 writes a BOM here, unlike the project file. The load path reads with
            // UTF8, which accepts both.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonContract.Pretty), System.Text.Encoding.UTF8);
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>Bozuk/eski ayar dosyasinda bos kalan alanlari varsayilanla doldurur.</summary>
        private void Repair()
        {
            Cutting = Cutting ?? MachinePresets.For(CuttingMethod.Router);
            Output = Output ?? new OutputSettings();
            if (Sheets == null || Sheets.Count == 0) Sheets = DefaultSheets();
            // Bozuk ya da elle duzenlenmis dosyada Id'ler yineleyebiliyor;
            // levha anahtari tekil olmali.
            int next = 0; var gorulen = new HashSet<int>(); var tumu = new HashSet<int>(Sheets.Select(x => x.Id));
            foreach (var s in Sheets)
            {
                // The first sheet with an Id keeps it. Later duplicates get the lowest Id from next
                // upward that no sheet holds. For example, Ids 0, 0, 1 become 0, 2, 1.
                if (!gorulen.Add(s.Id)) { while (tumu.Contains(next) || !gorulen.Add(next)) next++; s.Id = next; }
            }
        }

        public NestJob ToJob(string name, IEnumerable<NestPart> parts, IList<string> notes)
        {
            // Only sheets judged usable by the catalog go into the job, and reasons are added to
            // notes.
            var sheets = SheetCatalog.Usable(Sheets, notes);
            var job = new NestJob { Name = name, Parts = parts.ToList(), Sheets = sheets,
                                    Cutting = Cutting };
            // Validate runs on the settings' own CuttingSettings instance, which the job shares
            // rather than copies.
            job.Cutting.Validate(notes);
            return job;
        }
    }
}
