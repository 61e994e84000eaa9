using System;
using System.Collections.Generic;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;

namespace NestingExpert.Core
{
    /// <summary>
    /// Malzeme sinirli isi cozer. Parcalar malzeme AILESINE gore guruplanir,
    /// levhalar kendi ailesine ayrilir, her grup kalan stokla ayri cozulur.
    /// Sonuclar tek plana birlestirilir.
    /// </summary>
    public static class MaterialSolver
    {
        /// <summary>Kanit notunun kodu.</summary>
        private const string ProvenOptimal = "Slv_ProvenOptimal";

        /// <summary>
        /// Splits the job by material family and solves each group against the stock left by
        /// earlier groups. The optional solve delegate stands in for the external process, and null
        /// means SolverProcess.Run.
        /// </summary>
        public static SolverProcess.Outcome Run(NestJob job, Func<NestJob, SolverProcess.Outcome> solve = null)
        {
            solve = solve ?? SolverProcess.Run;
            // A part whose family is null forms its own group keyed by null. That group matches
            // every sheet through AileUyar.
            var gruplar = job.Parts.GroupBy(p => CostModel.Family(p.Material)).ToList();
            // ToDictionary throws on duplicate sheet Ids, so sheet Ids must be unique within a
            // job.
            var levhaAilesi = job.Sheets.ToDictionary(s => s.Id, s => CostModel.Family(s.Material));

            // Ailesi bilinmeyen parca ya da levha her aileyle uyumlu sayilir.
            bool AileUyar(string aile, int levha) =>
                aile == null || levhaAilesi[levha] == null || levhaAilesi[levha] == aile;

            // Ailesi belli parca ya da levha yoksa, veya tek aile tum levhalara uyuyorsa
            // is bolunmeden cozulur.
            bool tekFamilya =
                !job.Parts.Any(p => CostModel.Family(p.Material) != null) ||
                levhaAilesi.Values.All(a => a == null) ||
                (gruplar.Count == 1 &&
                 job.Sheets.All(s => AileUyar(gruplar[0].Key, s.Id)));
            // When there is a single family, or no family information at all, the job goes to the
            // solver unchanged and its outcome is returned as is.
            if (tekFamilya) return solve(job);

            // Stok gruplar arasinda paylasilir: bir grubun kullandigi levhalar
            // sonraki gruplarin stokundan duser.
            var stok = job.Sheets.ToDictionary(s => s.Id, s => s.Stock);
            var sonuclar = new List<NestResult>();
            var eslesmeyen = new List<UnplacedPart>();
            foreach (var g in gruplar)
            {
                // Each group sees only the sheets of a matching family that still have stock,
                // copied with the remaining count so the caller's sheets keep their original
                // Stock.
                var levhalar = job.Sheets
                    .Where(s => AileUyar(g.Key, s.Id))
                    .Where(s => stok[s.Id] > 0)
                    .Select(s => StoklaKopya(s, stok[s.Id])).ToList();
                // With no usable sheet left, the whole group is reported as unplaced instead of
                // calling the solver with an empty stock.
                if (levhalar.Count == 0)
                {
                    eslesmeyen.AddRange(g.Select(Eslesmedi));
                    continue;
                }
                var outcome = solve(new NestJob
                {
                    SchemaVersion = job.SchemaVersion, Name = job.Name,
                    SourceDocument = job.SourceDocument, Cutting = job.Cutting,
                    Solver = job.Solver, Parts = g.ToList(), Sheets = levhalar
                });
                // The first failed group ends the run and its outcome is returned. The results of
                // groups already solved are dropped.
                if (!outcome.Ok) return outcome;    // kismi sonucla devam etmek eksik bir plan verirdi
                // Each layout uses one sheet of its Id, so stock drops by one per layout. For
                // example, stock 3 with 2 layouts leaves 1 for later groups.
                foreach (var layout in outcome.Result.Layouts) stok[layout.SheetId]--;
                sonuclar.Add(outcome.Result);
            }
            // The merged plan always has Error null on the Outcome, even when a group's result has
            // Success false.
            return new SolverProcess.Outcome { Result = Birlestir(job, sonuclar, eslesmeyen) };
        }

        /// <summary>
        /// Copies every sheet field and replaces only Stock with the remaining count.
        /// </summary>
        static NestSheet StoklaKopya(NestSheet s, int kalan) => new NestSheet
        {
            Id = s.Id, Label = s.Label, WidthMm = s.WidthMm, HeightMm = s.HeightMm,
            Stock = kalan, Cost = s.Cost, Material = s.Material, ThicknessMm = s.ThicknessMm
        };

        /// <summary>
        /// ReasonCode and ReasonArgs carry the material for localized display, and Reason is the
        /// plain-English fallback.
        /// </summary>
        static UnplacedPart Eslesmedi(NestPart p) => new UnplacedPart
        {
            PartId = p.Id, Quantity = p.Quantity, ReasonCode = "Slv_NoMaterialSheet",
            Reason = "No sheet of this material: " + p.Material,
            ReasonArgs = new List<string> { p.Material }
        };

        // Gruplar ayri cozuldugu icin sonuclari tek plana burada birlestiriyoruz.
        static NestResult Birlestir(NestJob job, List<NestResult> parcalar, List<UnplacedPart> eslesmeyen)
        {
            var sonuc = new NestResult
            {
                Success = parcalar.All(p => p.Success),
                Strategy = parcalar.FirstOrDefault()?.Strategy,
                Error = parcalar.Select(p => p.Error).FirstOrDefault(e => !string.IsNullOrEmpty(e))
            };
            var levhaSayisi = new Dictionary<int, int>();
            foreach (var p in parcalar)
            {
                foreach (var l in p.Layouts)
                {
                    // Layout indexes are renumbered per sheet across all groups. Two groups each
                    // using sheet 0 once give indexes 1 and 2 rather than 1 and 1.
                    int say; levhaSayisi[l.SheetId] = (levhaSayisi.TryGetValue(l.SheetId, out say) ? say : 0) + 1;
                    l.Index = levhaSayisi[l.SheetId];
                    sonuc.Layouts.Add(l);
                }
                sonuc.Unplaced.AddRange(p.Unplaced);
                sonuc.StrategyTrials.AddRange(p.StrategyTrials);
                sonuc.TotalCost += p.TotalCost;
                sonuc.RuntimeMs += p.RuntimeMs;
                // Ayni not birden cok gruptan gelebilir; rapora bir kez yazilir.
                foreach (var not in p.Notes)
                    if (!sonuc.Notes.Any(n => n.Code == not.Code && n.Text == not.Text)) sonuc.Notes.Add(not);
            }
            // Parts with no matching sheet are appended after the solver's own unplaced entries.
            sonuc.Unplaced.AddRange(eslesmeyen);
            // Kanit notu yalniz her grup kanitliysa ve eslesmeyen parca yoksa kalir.
            if (eslesmeyen.Count > 0 || !parcalar.All(p => p.Notes.Any(n => n.Code == ProvenOptimal))) sonuc.Notes.RemoveAll(n => n.Code == ProvenOptimal);
            // Kullanim levha alanina gore agirlikli ortalamadir.
            double toplamAlan = sonuc.Layouts.Sum(l =>
            {
                // First throws if a layout names a sheet Id that is not in the job.
                var s = job.Sheets.First(x => x.Id == l.SheetId);
                return s.WidthMm * s.HeightMm;
            });
            // For example, a 6 m² sheet at 0.8 and a 2 m² sheet at 0.4 give (4.8 + 0.8) / 8 = 0.7.
            // With no layouts the value is 0, which avoids dividing by zero.
            sonuc.Utilization = toplamAlan > 0
                ? sonuc.Layouts.Sum(l =>
                {
                    var s = job.Sheets.First(x => x.Id == l.SheetId);
                    return l.Utilization * s.WidthMm * s.HeightMm;
                }) / toplamAlan
                : 0;
            return sonuc;
        }
    }
}
