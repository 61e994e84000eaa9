/*
 * Attaches to a running SOLIDWORKS session, scans an assembly or part for sheet-metal parts,
 * builds a nesting job, solves it through an external solver process over stdin and stdout, and
 * prints a console report. Main parses the options and then picks one path. The settings, licence
 * and about windows and saved-job runs (on the console or in the nest window) need no SOLIDWORKS;
 * the default path opens the document, then scans, builds and solves it. Coz sends every solve
 * through MaterialSolver, which calls RunSolver once per sub-job, and RunSolver finds the
 * executable with FindSolver. The exit code reports the outcome: 0 success, 2 input or connection
 * error, 3 nothing to nest, 4 solver failure, 5 result without success, 6 trial used up, 7 output
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Calvedor.Sw;
using NestingExpert.AddIn.Licensing;
using NestingExpert.AddIn.UI;
using NestingExpert.Core;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Dxf;
using NestingExpert.Core.Report;
using NestingExpert.Core.Settings;
using NestingExpert.Sw;
using SolidWorks.Interop.sldworks;

namespace NestingExpert.Cli
{
    /// <summary>
    /// nex.exe — konsoldan Nesting Expert: SOLIDWORKS montaj/parçasını tarar →
    /// nest eder → rapor basar. SolidWorks açık olmalı; açık dokümanlarınıza
    /// DOKUNULMAZ (salt okunur açılır, iş bitince kapatılır).
    ///
    ///   nex -i montaj.sldasm                      → çözer, rapor basar
    ///   nex -i montaj.sldasm -o is.json           → iş emrini de kaydeder
    /// </summary>
    internal static class Program
    {
        // Üretim çıktısı (DXF/PDF) bu sürümde kapalı.
        internal static readonly bool UretimCiktisiAcik = false;

        /// <summary>
        /// Returns the process exit code. Identity setup and settings loading run first, before the
        /// help check, so every invocation performs them.
        /// </summary>
        private static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            NestingIdentity.Kur();
            NestSettings.Load();

            // Help is recognised only as the first argument; a later -h matches no case in the
            // loop below and has no effect.
            if (args.Length > 0 && (args[0] == "-h" || args[0] == "--help"))
            {
                Usage();
                return 0;
            }

            // Null means the option was not given; the branches below test these for null to
            // choose a path.
            string input = null, outJob = null, dxfDir = null, pdfFile = null, jobFile = null, ui = null;
            double sheetW = 3050, sheetH = 2050, sheetT = 0;   // 0 = kalınlık denetimi atlanır
            double gapX = 25, gapY = 20, margin = 15;
            double tool = 8;
            // Per the usage text this is in kuruş; Report divides costs by 100, so 625300 stands
            // for 6253.00.
            long sheetCost = 625300;
            bool keepJob = false, probe = false, uiMode = false, runFlag = false;

            // Arguments that match no case are skipped without a message. Options that take a
            // value read it through Next, which advances i, so the value is not read again as an
            // option; Next returns null past the end and leaves i at args.Length, which ends the
            // loop.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-i": case "--input": input = Next(args, ref i); break;
                    case "-o": case "--out": outJob = Next(args, ref i); break;
                    case "--sheet": {
                        // Example: "3000X1500x3" lowercases to "3000x1500x3" and splits into three
                        // parts, giving width 3000, height 1500 and thickness 3. A lone "3000" or
                        // a missing value yields one part and leaves all three defaults unchanged.
                        var p = (Next(args, ref i) ?? "").ToLowerInvariant().Split('x');
                        if (p.Length >= 2) { sheetW = D(p[0]); sheetH = D(p[1]); }
                        if (p.Length >= 3) sheetT = D(p[2]);
                        break;
                    }
                    // "--gap 30" sets both gaps to 30, and "--gap 30/10" sets X to 30 and Y to 10;
                    // an unparsable number becomes 0 through D.
                    case "--gap": { var p = (Next(args, ref i) ?? "").Split('/'); gapX = D(p[0]); gapY = p.Length > 1 ? D(p[1]) : gapX; break; }
                    case "--margin": margin = D(Next(args, ref i)); break;
                    case "--tool": tool = D(Next(args, ref i)); break;
                    // The value is parsed as a double and truncated toward zero, so "1999.9"
                    // becomes 1999.
                    case "--cost": sheetCost = (long)D(Next(args, ref i)); break;
                    case "--keep-job": keepJob = true; break;
                    case "--run": runFlag = true; break;
                    case "--probe": probe = true; break;
                    case "--dxf": dxfDir = Next(args, ref i); break;
                    case "--pdf": pdfFile = Next(args, ref i); break;
                    case "--job": jobFile = Next(args, ref i); break;
                    case "--ui":
                        // Sonraki argüman pencere adıysa onu al.
                        uiMode = true;
                        // An argument after --ui that does not start with "-" is taken as the
                        // window name. Otherwise ui stays null and only uiMode is set, so "--ui
                        // --job f" opens f in the nest window.
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) ui = Next(args, ref i);
                        break;
                }
            }

            // Üretim çıktısı (DXF/PDF) bu sürümde kapalı — bilinmeyen seçenek hatası
            // yerine açıklayıcı mesaj verilir.
            if ((dxfDir != null || pdfFile != null) && !UretimCiktisiAcik)
            {
                Err("nex bu surumde uretim ciktisi (DXF/PDF) yazmaz. Ciktiyi eklentinin " +
                    "Nest penceresinden alin; is emrini ayni pencerede acmak icin: " +
                    "nex --ui nest --job <dosya>. (Toplu/pencere-siz uretim: Faz 7, Pro.)");
                return 7;
            }

            // Ayar/hakkında/lisans ekranı — SolidWorks gerekmez.
            if (ui != null && ui != "nest")
                return RunUiForm(ui);

            // Kaydedilmiş iş emri: --ui ile pencerede açılır, yoksa doğrudan çözülür.
            if (jobFile != null)
            {
                // Without --ui the saved job is solved on the console. With --ui it opens in the
                // nest window, and the --run flag is passed on as AutoRun.
                if (!uiMode) return RunFromJob(jobFile, dxfDir, pdfFile);
                return RunUi(jobFile, runFlag);
            }

            // Reached only when no saved job was given. The session is disposed at the end of this
            // using block, after the inner scope and the document cleanup have finished.
            string why;
            using (var sw = SwSession.Attach(out why))
            {
                // Attach returns null on failure and reports the reason through why, which is
                // printed as the error.
                if (sw == null) { Err(why); return 2; }
                Info($"SOLIDWORKS'e baglanildi ({sw.Acquisition}).");

                // Dokümanı bul — açık değilse SALT OKUNUR aç.
                // Zaten açıksa olduğu gibi kullan; o doküman kapatılmaz.
                IModelDoc2 doc;
                bool weOpened = false;
                // With no -i the active document is used as it is and weOpened stays false, so the
                // cleanup below never closes it.
                if (string.IsNullOrEmpty(input))
                {
                    doc = sw.App.ActiveDoc as IModelDoc2;
                    if (doc == null) { Err("Aktif dokuman yok. -i ile dosya verin."); return 2; }
                    Info("aktif dokuman: " + Path.GetFileName(doc.GetPathName()));
                }
                else
                {
                    // Open documents are looked up by the given name first, so a file the user
                    // already has open is reused and never reopened or closed; a same-named file
                    // from another folder is not that file.
                    var already = sw.App.GetOpenDocumentByName(input) as IModelDoc2;
                    // Example: if the user has "parca.sldprt" open from one folder and -i names a
                    // file of the same name in another folder, the full paths differ, so the given
                    // file is opened again read-only and closed at the end.
                    if (already != null && string.Equals(already.GetPathName(), Path.GetFullPath(input), StringComparison.OrdinalIgnoreCase))
                    {
                        doc = already;
                        Info("zaten acik, kullaniliyor: " + Path.GetFileName(input) + " (bu dokuman KAPATILMAYACAK)");
                    }
                    else
                    {
                        // t is the document type code passed to OpenDoc6: 2 for a name ending in
                        // .sldasm and 1 for anything else. oe and ow receive the error and warning
                        // codes, and oe is shown when the open fails.
                        int oe = 0, ow = 0, t = input.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                        doc = sw.App.OpenDoc6(input, t, 2 /* salt okunur */, "", ref oe, ref ow);
                        if (doc == null) { Err($"Dosya acilamadi (hata {oe}): {input}"); return 2; }
                        weOpened = true;
                        Info("acildi (salt okunur): " + Path.GetFileName(input));
                    }
                }

                // Probing, scanning, solving and output all run inside this scope. The try/finally
                // within it closes a document this run opened on every exit, including each return
                // below.
                using (new SwQuietScope(sw.App))
                {
                    try
                    {
                        // Probe prints its diagnosis and returns 0 without building or solving a
                        // job.
                        if (probe)
                        {
                            Probe(sw.App, doc);
                            return 0;
                        }

                        // Tara
                        var scanTimer = Stopwatch.StartNew();
                        // Progress messages from the scan are printed indented as they arrive.
                        ScanResult scan = JobBuilder.Scan(sw.App, doc, m => Info("  " + m));
                        Info($"tarama: {scanTimer.ElapsedMilliseconds} ms · {scan.TotalComponents} bilesen");

                        foreach (var n in scan.SkippedNonSheetMetal) Warn("sac degil, atlandi: " + n);
                        foreach (var w in scan.Warnings) Warn(w);

                        // Exit code 3 when the scan found no part to nest; skipped parts and
                        // warnings have already been printed above.
                        if (scan.Parts.Count == 0) { Err("Nest edilecek sac parca bulunamadi."); return 3; }

                        // Ayarlar + levha
                        var cutting = new CuttingSettings
                        {
                            Method = CuttingMethod.Router,
                            ToolDiameterMm = tool,
                            PartGapXMm = gapX,   // --gap X/Y ayrıdır
                            PartGapYMm = gapY,
                            AllowedRotations = new List<double> { 0, 90, 180, 270 },
                        };
                        cutting.SetUniformMargin(margin);

                        // Only one sheet type is offered. Its label comes from the size rounded to
                        // whole millimetres (for example 3050x2050), with a stock of 999 and the
                        // given cost and thickness.
                        var sheets = new List<NestSheet>
                        { new NestSheet { Id = 0, Label = $"{sheetW:0}x{sheetH:0}", WidthMm = sheetW, HeightMm = sheetH, Stock = 999, Cost = sheetCost, ThicknessMm = sheetT } };

                        var job = JobBuilder.Build(doc, scan, sheets, cutting);

                        var jsonOut = JsonContract.ToJson(job);
                        // -o takes priority. --keep-job alone writes to the temp folder under the
                        // job name plus ".nestjob.json".
                        if (keepJob || outJob != null)
                        {
                            string jp = outJob ?? Path.Combine(Path.GetTempPath(), job.Name + ".nestjob.json");
                            File.WriteAllText(jp, jsonOut);
                            Info("is emri yazildi: " + jp);
                        }

                        // Özet
                        Console.WriteLine();
                        Console.WriteLine($"  PARCA ({job.Parts.Count} tip, {job.Parts.Sum(x => x.Quantity)} adet)");
                        foreach (var p in job.Parts)
                        {
                            // Width and height are the largest X and Y of the outer contour, so
                            // they equal the part's size when its lowest point lies at zero on
                            // both axes.
                            double w = p.OuterContour.Max(q => q.X), h = p.OuterContour.Max(q => q.Y);
                            Console.WriteLine($"    {p.Name,-28} {p.Quantity,4} adet  {w,7:0.#} x {h,-7:0.#} mm  {p.ThicknessMm,4:0.#} mm  {p.Material}");
                        }

                        // Çöz
                        var res = Coz(job, out var err);
                        // Exit code 4 only when no result came back at all; a result whose Success
                        // is false is still reported and ends with code 5.
                        if (res == null) { Err(err); return 4; }

                        // The scan's hole data is passed so the report's cost summary can take
                        // holes into account.
                        Report(res, job, scan.Holes);

                        // Ücretsiz deneme kapısı: çıktı yazılmadan önce denetlenir.
                        if ((dxfDir != null || pdfFile != null) && res.Success &&
                            !Gate.CiktiAlabilir(out var odemeIlk)) {
                            // The trial gate is asked once here for the whole output, and
                            // CiktiKapisi asks it again before each file. If the gate refuses
                            // between the DXF and the PDF, the run stops before the second file.
                            Err("Deneme hakki doldu: " + odemeIlk +
                                "  (cozum calisti, cikti dosyasi yazilmadi)");
                            return 6;
                        }

                        if (dxfDir != null && res.Success)
                        {
                            if (!CiktiKapisi()) return 6;
                            WriteDxf(dxfDir, job, scan, res);
                            // Each file is recorded with the gate right after it is written, so
                            // the next check takes it into account.
                            Gate.CiktiYazildi();
                        }

                        if (pdfFile != null && res.Success)
                        {
                            if (!CiktiKapisi()) return 6;
                            WritePdf(pdfFile, job, scan, res);
                            Gate.CiktiYazildi();
                        }

                        // Success alone chooses between exit codes 0 and 5.
                        return res.Success ? 0 : 5;
                    }
                    finally
                    {
                        // Only a document this run opened is closed, and it is found by its title.
                        // A failure while closing is swallowed, so it cannot replace the exit code
                        // already being returned.
                        if (weOpened) { try { sw.App.CloseDoc(doc.GetTitle()); } catch { /* ignore */ } }
                    }
                }
            }
        }

        /// <summary>
        /// --probe: her parçanın neden nest edilip edilemediğini raporlar.
        /// </summary>
        private static void Probe(ISldWorks sw, IModelDoc2 doc)
        {
            // Montajın içindeki BENZERSİZ dokümanlar — aynı parça birden çok
            // örnek verildiyse yalnız bir kez raporlanır.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = new List<IModelDoc2>();
            // For an assembly, suppressed and envelope components are skipped and only part
            // documents are kept. Any other document is probed on its own.
            if (doc is AssemblyDoc asm)
            {
                // Passing false asks for components at every level, not only the top level; a null
                // return is treated as an empty list.
                var comps = asm.GetComponents(false) as object[] ?? Array.Empty<object>();
                foreach (var c in comps.OfType<IComponent2>())
                {
                    if (c.IsSuppressed() || c.IsEnvelope()) continue;
                    var m = c.GetModelDoc2() as IModelDoc2;
                    // seen.Add returns false for a path already recorded, so a part used several
                    // times is probed once; paths are compared without regard to case.
                    if (m is PartDoc && seen.Add(m.GetPathName())) parts.Add(m);
                }
            }
            else parts.Add(doc);

            Console.WriteLine();
            foreach (var p in parts)
            {
                // Each part is diagnosed and printed as one block of fields followed by a blank
                // line.
                PartDiagnosis d = PartProbe.Diagnose(sw, p);
                Console.WriteLine("  " + d.Name);
                Console.WriteLine($"    govde     : {d.BodyCount}   kutu: {d.FaceWidthMm:0.#} x {d.FaceHeightMm:0.#} mm");
                Console.WriteLine($"    sac metal : {(d.HasSheetMetalFeature ? "EVET" : "hayir")}   yol: {d.Path}");
                Console.WriteLine($"    duz plaka : {(d.IsFlatPlate ? $"EVET ({d.PlateThicknessMm:0.##} mm)" : "hayir")}");
                Console.WriteLine($"    kontur    : {d.ContourPoints} nokta");
                Console.WriteLine($"    ozellikler: {string.Join(", ", d.FeatureTypes)}");
                foreach (var e in d.ExtractWarnings) Console.WriteLine("    uyari     : " + e);
                // The verdict is green when the part can be nested and yellow otherwise; the
                // previous colour is restored afterwards.
                var eski = Console.ForegroundColor;
                Console.ForegroundColor = d.CanNest ? ConsoleColor.Green : ConsoleColor.Yellow;
                Console.WriteLine("    KARAR     : " + d.Verdict);
                Console.ForegroundColor = eski;
                Console.WriteLine();
            }
        }

        /// <summary>
        /// MaterialSolver hands sub-jobs to the callback, which serialises each one and runs a
        /// separate solver process for it. Returns the combined result, or null with error set when
        /// MaterialSolver reports failure.
        /// </summary>
        private static NestResult Coz(NestJob job, out string error)
        {
            // Çözüm kuralı tek yerde (MaterialSolver); her alt iş nesting-svc'ye gider.
            var r = MaterialSolver.Run(job,
                j => { var o = RunSolver(JsonContract.ToJson(j), out var e); return new SolverProcess.Outcome { Result = o, Error = e }; });
            error = r.Error;
            return r.Ok ? r.Result : null;
        }

        /// <summary>
        /// One solver process per call: the job JSON goes in on stdin and the result JSON comes
        /// back on stdout. Returns null with error set when the executable is missing, stdout is
        /// empty, or the output cannot be parsed.
        /// </summary>
        private static NestResult RunSolver(string jobJson, out string error)
        {
            error = null;
            // The executable is searched for again on every call, so once per sub-job.
            string svc = FindSolver();
            if (svc == null) { error = "nesting-svc.exe bulunamadi."; return null; }

            var psi = new ProcessStartInfo(svc)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };

            using (var p = Process.Start(psi))
            {
                // BOM'SUZ UTF-8 baytları.
                byte[] bytes = new UTF8Encoding(false).GetBytes(jobJson);

                // Tanılama: NEX_DUMP_JOB tanımlıysa gönderilen iş emri o dosyaya dökülür.
                string rec = Environment.GetEnvironmentVariable(SolverProcess.DumpEnvVar);
                // If the dump variable is set but the file cannot be written, only a warning is
                // printed and the solve still goes ahead.
                if (!string.IsNullOrEmpty(rec))
                {
                    try { File.WriteAllBytes(rec, bytes); Info("is emri dokuldu: " + rec); }
                    catch (Exception ex) { Warn("dokum yazilamadi: " + ex.Message); }
                }

                // Raw bytes go to the base stream, so the solver receives exactly the BOM-less
                // encoding built above. Closing stdin marks the end of the input.
                p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
                p.StandardInput.BaseStream.Flush();
                p.StandardInput.Close();
                if (!string.IsNullOrEmpty(rec))
                    Info($"cozucu: {svc} · {bytes.Length} bayt yazildi");

                // Stderr is read alongside stdout, and both before WaitForExit, so the tool does not
                // wait on a process that is still writing, nor block it on a full stderr pipe.
                var eOkuma = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                string e = eOkuma.Result;
                p.WaitForExit();

                // Stderr text is added to the error only when stdout is empty or whitespace.
                // Non-empty output that fails to parse reports the parse error instead.
                if (string.IsNullOrWhiteSpace(o)) { error = "Cozucu cikti uretmedi. " + e; return null; }
                try { return JsonContract.ReadResult(o); }
                catch (Exception ex) { error = "Cozucu ciktisi okunamadi: " + ex.Message; return null; }
            }
        }

        /// <summary>
        /// Walks from the executable's folder up to the drive root. At each level it checks the
        /// folder itself, then svc/target/release, then svc/target/debug, so the nearest folder
        /// wins and, within one folder, a plain copy beats release and release beats debug. Returns
        /// null when no candidate exists.
        /// </summary>
        private static string FindSolver()
        {
            // CLI normal klasörden ya da geliştirme ağacından (target/release|debug) koşabilir.
            for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string p = Path.Combine(dir.FullName, "nesting-svc.exe");
                if (File.Exists(p)) return p;
                p = Path.Combine(dir.FullName, "svc", "target", "release", "nesting-svc.exe");
                if (File.Exists(p)) return p;
                p = Path.Combine(dir.FullName, "svc", "target", "debug", "nesting-svc.exe");
                if (File.Exists(p)) return p;
            }
            return null;
        }

        // ------------------------------------------------------------ UI yolu

        /// <summary>
        /// Eklentinin ayarlar / lisans / hakkında penceresini açar. SolidWorks gerekmez.
        /// </summary>
        private static int RunUiForm(string which)
        {
            // Visual styles are set before any form is created. Each window opens modally and is
            // disposed when it closes. An unknown name returns 2 without showing anything; "nest"
            // never arrives here because Main routes it elsewhere.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            NestSettings.Load();

            switch (which)
            {
                case "about":
                    using (var form = new AboutForm()) form.ShowDialog();
                    break;
                case "settings":
                    using (var form = new SettingsForm()) form.ShowDialog();
                    break;
                case "license":
                    using (var form = new LicenseForm()) form.ShowDialog();
                    break;
                default:
                    Err("Bilinmeyen pencere: " + which + " (nest|settings|license|about)");
                    return 2;
            }
            return 0;
        }

        /// <summary>
        /// Loads the saved job and merges its sheets and cutting settings into the loaded settings.
        /// It then runs the nest dialog as the main window until the dialog closes, and returns 0
        /// once the dialog has run.
        /// </summary>
        private static int RunUi(string jobPath, bool autoRun = false)
        {
            // Code 2 for a missing job file, and likewise for one that cannot be read or
            // deserialised.
            if (!File.Exists(jobPath)) { Err("Is emri bulunamadi: " + jobPath); return 2; }

            NestJob job;
            try
            {
                var json = File.ReadAllText(jobPath);
                job = JsonSerializer.Deserialize<NestJob>(json, JsonContract.Options);
            }
            catch (Exception ex) { Err("Is emri okunamadi: " + ex.Message); return 2; }

            // İşin levhaları ayarlarda yoksa listenin başına eklenir.
            var settings = NestSettings.Load();

            foreach (var s in job.Sheets)
            {
                // Width is compared with width and height with height, within 0.5 mm, so 3050x2050
                // matches 3050.3x2049.8 but not a rotated 2050x3050. With existing Ids up to 4,
                // two missing sheets receive Ids 5 and 6.
                bool haveType = settings.Sheets.Any(
                    x => Math.Abs(x.WidthMm - s.WidthMm) < 0.5 && Math.Abs(x.HeightMm - s.HeightMm) < 0.5);
                // Each missing sheet gets an Id of its own and is inserted at index 0, so with several missing sheets the
                // last one in the job ends up first.
                if (!haveType) { s.Id = settings.Sheets.Max(x => x.Id) + 1; settings.Sheets.Insert(0, s); }
            }
            // When the job carries cutting settings, they replace the loaded ones in the settings
            // object handed to the dialog.
            if (job.Cutting != null) settings.Cutting = job.Cutting;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var dlg = new NestDialog(job, settings))
            {
                dlg.AutoRun = autoRun;
                // Application.Run blocks until the dialog closes, and the using block then
                // disposes it.
                Application.Run(dlg);
            }
            return 0;
        }

        /// <summary>
        /// SOLIDWORKS'tan BAĞIMSIZ çözme yolu: kaydedilmiş iş emrini oku, çöz, rapor
        /// bas (+ istenirse DXF/PDF yaz).
        /// </summary>
        private static int RunFromJob(string path, string dxfDir, string pdfFile)
        {
            // Follows the same steps as Main's SOLIDWORKS path after job building (solve, report,
            // gated output) with the same exit codes, but no scan has run, so no hole data is
            // passed to Report.
            if (!File.Exists(path)) { Err("Is emri bulunamadi: " + path); return 2; }

            NestJob job;
            try { job = JsonSerializer.Deserialize<NestJob>(File.ReadAllText(path), JsonContract.Options); }
            catch (Exception ex) { Err("Is emri okunamadi: " + ex.Message); return 2; }

            Info($"is emri: {Path.GetFileName(path)} · {job.Parts.Count} tip, " +
                 $"{job.Parts.Sum(p => p.Quantity)} adet, {job.Sheets.Count} levha tipi");

            NestResult res = Coz(job, out string err);
            if (res == null) { Err(err); return 4; }
            Report(res, job);

            // Ücretsiz deneme kapısı: çıktı yazılmadan önce denetlenir.
            bool yaz = dxfDir != null || pdfFile != null;
            if (yaz && res.Success && !Gate.CiktiAlabilir(out var odemeIlk))
            {
                Err("Deneme hakki doldu: " + odemeIlk + "  (cozum calisti, cikti dosyasi yazilmadi)");
                return 6;
            }

            // Output from a saved job gets an empty ScanResult, so the DXF and PDF writers receive
            // no hole data.
            if (dxfDir != null && res.Success) { if (!CiktiKapisi()) return 6; WriteDxf(dxfDir, job, new ScanResult(), res); Gate.CiktiYazildi(); }
            if (pdfFile != null && res.Success) { if (!CiktiKapisi()) return 6; WritePdf(pdfFile, job, new ScanResult(), res); Gate.CiktiYazildi(); }
            return res.Success ? 0 : 5;
        }

        // Her çıktı dosyasından önce deneme hakkını denetler.
        private static bool CiktiKapisi()
        {
            // Returns true when the gate allows another file. Otherwise it prints the gate's
            // message and returns false, and the caller exits with code 6.
            if (Gate.CiktiAlabilir(out var odeme)) return true;
            // Çözüm çalıştı, bu çıktı atlanıyor --- sessizce değil söylenerek.
            Err("Ucretsiz cikti hakki doldu: " + odeme + "  (cozum calisti, kalan cikti yazilmadi)");
            return false;
        }

        private static void WritePdf(string path, NestJob job, ScanResult scan, NestResult res)
        {
            // Cost and takeoff are both computed from the job, the result and the scan's holes.
            // The timestamp uses the invariant culture in day.month.year hour:minute form.
            var cost = CostModel.Summarise(job, res, null, scan.Holes);
            var rpt = new ReportInput
            {
                Job = job, Result = res, Cost = cost, Holes = scan.Holes,
                GeneratedAt = DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                Takeoff = Takeoff.Compute(job, res, scan.Holes, null),
            };
            NestReport.Write(path, rpt);
            Info("PDF: " + path);
        }

        private static void WriteDxf(string dir, NestJob job, ScanResult scan, NestResult res)
        {
            Directory.CreateDirectory(dir);
            // Contours and names are keyed by part Id. ToDictionary throws on a repeated key, so
            // part Ids must be unique.
            var contours = job.Parts.ToDictionary(p => p.Id, p => p.OuterContour);
            var names = job.Parts.ToDictionary(p => p.Id, p => p.Name);
            // File names come back as a list, and n pairs the n-th layout with the n-th name, so
            // the list must hold at least one name per layout in the same order.
            var files = OutputNames.DxfFiles(job, res);

            int n = 0;
            foreach (var lay in res.Layouts)
            {
                // Each layout's sheet size is taken from the job sheet whose Id equals the
                // layout's SheetId.
                var sheet = job.Sheets.First(s => s.Id == lay.SheetId);
                var input = new DxfLayoutInput
                {
                    SheetWidthMm = sheet.WidthMm, SheetHeightMm = sheet.HeightMm,
                    Contours = contours, Holes = scan.Holes, Names = names, Layout = lay,
                    Bridges = job.Cutting?.Bridges
                };
                string f = Path.Combine(dir, files[n++]);
                DxfWriter.Write(f, input, withLabels: true);
                Info("DXF: " + f);
            }
        }

        /// <summary>
        /// Prints layout count, placed against requested quantity, and utilisation as a percentage
        /// (0.873 shows as 87.3 %). Total cost is divided by 100, so 625300 shows as 6,253.00 under
        /// an English culture. Runtime follows, then weights, notes, unplaced parts and any error.
        /// </summary>
        private static void Report(NestResult r, NestJob job, IReadOnlyDictionary<int, List<List<Point2>>> holes = null)
        {
            Console.WriteLine();
            Console.WriteLine("  SONUC");
            Console.WriteLine($"    levha        : {r.Layouts.Count}");
            Console.WriteLine($"    yerlesen     : {r.Layouts.Sum(l => l.Placements.Count)} / {job.Parts.Sum(p => p.Quantity)}");
            Console.WriteLine($"    doluluk      : {r.Utilization * 100:0.0} %");
            Console.WriteLine($"    maliyet      : {r.TotalCost / 100.0:N2}");
            Console.WriteLine($"    sure         : {r.RuntimeMs} ms");

            // Fire: parça (net) ve levha (brüt) ağırlığı.
            var cost = CostModel.Summarise(job, r, null, holes);
            // The weight block is printed only when the cost summary finds a positive part weight.
            if (cost.PartWeightKg > 0)
            {
                Console.WriteLine($"    net agirlik  : {cost.PartWeightKg:N1} kg");
                Console.WriteLine($"    brut (levha) : {cost.SheetWeightKg:N1} kg");
                Console.WriteLine($"    FIRE         : {cost.ScrapWeightKg:N1} kg  ({CostModel.Money(cost.ScrapCost)})");
            }
            foreach (var n in cost.Notes) Console.WriteLine("    not: " + n);
            foreach (var n in r.Notes) Console.WriteLine("    not: " + n.Display);

            // Each unplaced entry becomes a yellow warning showing its part Id, quantity and
            // reason.
            foreach (var u in r.Unplaced)
                Warn($"yerlesmedi: parca {u.PartId} x{u.Quantity} — {u.ReasonDisplay}");

            // The result's own error, if any, is printed last in red on stderr.
            if (!string.IsNullOrEmpty(r.Error)) Err(r.Error);
        }

        // ---------------------------------------------------------------- yardımcı

        private static string Next(string[] a, ref int i) => ++i < a.Length ? a[i] : null;
        /// <summary>
        /// Parses with the invariant culture and the Float style, so "2.5" gives 2.5, while "2,5",
        /// an empty string or null give 0.
        /// </summary>
        private static double D(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

        private static void Info(string m) => Console.WriteLine("  " + m);
        /// <summary>
        /// Warnings go to stdout and errors to stderr; both set the console colour first and then
        /// restore the previous colour.
        /// </summary>
        private static void Warn(string m) { var c = Console.ForegroundColor; Console.ForegroundColor = ConsoleColor.Yellow; Console.WriteLine("  ! " + m); Console.ForegroundColor = c; }
        private static void Err(string m) { var c = Console.ForegroundColor; Console.ForegroundColor = ConsoleColor.Red; Console.Error.WriteLine("  HATA: " + m); Console.ForegroundColor = c; }

        private static void Usage()
        {
            // The usage text is printed as one verbatim string, and --help exits with code 0 right
            // after it.
            Console.WriteLine(@"
nex — Nesting Expert komut satiri

  nex -i <montaj.sldasm> [secenekler]
  nex                          (aktif SOLIDWORKS dokumanini kullanir)

Secenekler
  -i, --input <yol>     Montaj/parca dosyasi (yoksa aktif dokuman)
  -o, --out <yol>       Uretilen is emrini (NestJob JSON) buraya yaz
      --sheet WxH[xT]   Levha ebadi mm (T = kalinlik, istege bagli)
                        varsayilan 3050x2050; kalinlik verilmezse denetim atlanir
      --gap X/Y         Parca boslugu mm, varsayilan 25/20  (X ve Y AYRIDIR)
      --margin N        Kenar payi mm, varsayilan 15
      --tool N          Kesici capi mm, varsayilan 8 (router)
      --cost N          Levha maliyeti (kurus), varsayilan 625300
      --keep-job        Is emrini gecici klasore de yaz
      --dxf <klasor>    (bu surumde KAPALI — cikti eklentinin Nest penceresinden)
      --pdf <dosya>     (bu surumde KAPALI — cikti eklentinin Nest penceresinden)
      --job <dosya>     SOLIDWORKS ACMADAN, kaydedilmis is emrinden coz
                        (destek/tekrar uretim icin)
      --ui [ad]         Add-in penceresini ac: nest|settings|license|about
                        (nest icin --job gerekir).
                        Add-in'dekiyle AYNI pencere; musterinin is emri
                        birebir ayni arayuzde acilabilir.

Not: SOLIDWORKS ACIK olmali. Dosya SALT OKUNUR acilir; sizin acik
dokumanlariniza dokunulmaz.");
        }
    }
}
