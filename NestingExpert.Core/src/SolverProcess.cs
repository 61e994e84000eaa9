using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using NestingExpert.Core.Contract;

namespace NestingExpert.Core
{
    /// <summary>
    /// nesting-svc surecini calistirir: is JSON olarak stdin'e yazilir, sonuc
    /// stdout'tan NestResult olarak okunur. Hata ayrintisi stderr'den gelir.
    /// </summary>
    public static class SolverProcess
    {
        /// <summary>Ayarlanirsa solvere giden ham JSON bu dosyaya da yazilir.
        /// Normal yola DOKUNMAZ: yazim hatasi isi bozmaz.</summary>
        public const string DumpEnvVar = "NEX_DUMP_JOB";

        /// <summary>Plan sonucu + basarisizlik nedeni birarada.</summary>
        public sealed class Outcome
        {
            public NestResult Result;
            public string Error;
            public string SolverPath;
            /// <summary>
            /// Ok needs both a result and no error. A non-null Result alone is not enough.
            /// </summary>
            public bool Ok => Result != null && Error == null;
        }

        public static Outcome Run(NestJob job)
        {
            return Run(JsonContract.ToJson(job));
        }

        /// <summary>Ayni kabuk, HAZIR JSON govdesiyle.</summary>
        public static Outcome Run(string jobJson)
        {
            var yol = FindSolver();
            var cikti = new Outcome { SolverPath = yol };
            if (yol == null) { cikti.Error = "nesting-svc.exe bulunamadi."; return cikti; }

            var psi = new ProcessStartInfo(yol)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            try
            {
                using (var p = Process.Start(psi))
                {
                    // The job is written as raw UTF-8 bytes with no BOM, so the solver does not
                    // receive a byte-order mark before the JSON.
                    var girdi = new UTF8Encoding(false).GetBytes(jobJson);
                    var dokum = Environment.GetEnvironmentVariable(DumpEnvVar);
                    if (!string.IsNullOrEmpty(dokum))
                    {
                        // A failure while writing the dump is swallowed so that the solve itself
                        // still runs.
                        try { File.WriteAllBytes(dokum, girdi); } catch { /* tani yardimcisi */ }
                    }
                    p.StandardInput.BaseStream.Write(girdi, 0, girdi.Length);
                    p.StandardInput.BaseStream.Flush();
                    // Closing stdin signals the end of the job. Without it the solver could wait
                    // forever for more input.
                    p.StandardInput.Close();
                    // Stderr is read alongside stdout, so a solver that fills the stderr pipe
                    // before it finishes stdout does not block both processes.
                    var hataOkuma = p.StandardError.ReadToEndAsync();
                    string json = p.StandardOutput.ReadToEnd();
                    string err = hataOkuma.Result;
                    p.WaitForExit();
                    // An empty stdout counts as failure, and stderr is attached as the detail. The
                    // exit code is not checked.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        cikti.Error = "Cozucu cikti uretmedi. " + err;
                        return cikti;
                    }
                    // A non-empty stdout is parsed even if the process exited with an error code.
                    cikti.Result = JsonContract.ReadResult(json);
                    return cikti;
                }
            }
            catch (Exception ex)
            {
                cikti.Error = "Cozucu calistirilamadi: " + ex.Message;
                return cikti;
            }
        }

        /// <summary>
        /// Returns the first candidate that exists. Directories are walked up to the root, and each
        /// level is tried in the order listed.
        /// </summary>
        public static string FindSolver()
        {
            // Her baslangic klasorunden yukari dogru bilinen konumlar denenir.
            foreach (var baslangic in Baslangiclar())
            {
                for (var dizin = new DirectoryInfo(baslangic); dizin != null; dizin = dizin.Parent)
                {
                    foreach (var aday in new[] { "nesting-svc.exe", @"svc\nesting-svc.exe",
                                                 @"svc\target\release\nesting-svc.exe", @"svc\target\debug\nesting-svc.exe" })
                    {
                        var tam = Path.Combine(dizin.FullName, aday);
                        if (File.Exists(tam)) return tam;
                    }
                }
            }
            return null;
        }

        static IEnumerable<string> Baslangiclar()
        {
            // Once bu assembly'nin klasoru, sonra uygulama tabani (ayniysa bir kez).
            string ekAssembly = null;
            try
            {
                var konum = typeof(SolverProcess).Assembly.Location;
                if (!string.IsNullOrEmpty(konum)) ekAssembly = Path.GetDirectoryName(konum);
            }
            catch { /* yansima acilamadi; tabanlardan devam */ }
            if (!string.IsNullOrEmpty(ekAssembly)) yield return ekAssembly;
            string baz = null;
            try { baz = AppDomain.CurrentDomain.BaseDirectory; } catch { /* taban okunamadi */ }
            // The application base is skipped when it is the assembly folder, compared
            // case-insensitively and ignoring a trailing backslash, so the same tree is not
            // searched twice.
            if (!string.IsNullOrEmpty(baz) &&
                !string.Equals(baz.TrimEnd('\\'), ekAssembly?.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                yield return baz;
        }
    }
}
