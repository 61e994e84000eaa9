/*
 * Shared test helpers. Ortam points the config and data folders at one temporary root on its first
 * call, builds trial counters on temporary stores, walks control trees, answers windows opened
 * during an action, and pumps messages while waiting. CozucuYerine replaces the solver executable
 * with a shell script for one using block. YerelSunucu is a loopback HTTP server that answers
 * through a callback and records the requested paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Calvedor.Licensing;

namespace NestingExpert.Tests
{
    /// <summary>Testlerin ortak ortami: kullanicinin ayar ve veri klasorleri gecici bir klasore,
    /// deneme sayaci gecici depolara alinir.</summary>
    internal static class Ortam
    {
        /// <summary>
        /// Null until the first Hazirla call; it has no lock.
        /// </summary>
        private static string _kok;

        public static string Hazirla()
        {
            // Later calls return the same root, so every test in the run shares the same config
            // and data folders.
            if (_kok != null) return _kok;
            _kok = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nex-test-" + Guid.NewGuid().ToString("N"))).FullName;
            // XDG_CONFIG_HOME and XDG_DATA_HOME are set in this process, so code that reads them
            // here, and child processes started later, use the temporary folders.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_kok, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_kok, "data"));
            return _kok;
        }

        /// <summary>Bos, gecici depolu yeni bir deneme sayaci; eski kaynak verilen klasorde.</summary>
        public static TrialCounter YeniSayac(string eskiKlasor = null, List<string> tani = null) => YeniSayac(out _, eskiKlasor, tani);

        public static TrialCounter YeniSayac(out string k, string eskiKlasor = null, List<string> tani = null)
        {
            // Each counter gets a new folder. Unless a legacy folder is passed in, the legacy
            // source points at an empty path under it.
            k = Path.Combine(Hazirla(), "trial-" + Guid.NewGuid().ToString("N"));
            // Diagnostic lines go to tani when a list is given and are dropped otherwise.
            var sayac = new TrialCounter(new ILegacyTrialSource[] { new NestingExpert.AddIn.Licensing.NestingLegacyTrial(eskiKlasor ?? Path.Combine(k, "legacy"), false) },
                s => tani?.Add(s), Path.Combine(k, "common"), Path.Combine(k, "local"));
            // Registers the counter with the add-in's Trial, so dialog outputs are counted on it.
            NestingExpert.AddIn.Licensing.Trial.TestSayaci(sayac);
            return sayac;
        }

        /// <summary>
        /// Walks depth first, checking each child before its own descendants; the root control
        /// itself is not included.
        /// </summary>
        public static IEnumerable<T> Denetimler<T>(Control kok) where T : Control =>
            kok.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(Denetimler<T>(c)));

        /// <summary>Islemi calistirir; bu sirada acilan her pencereyi (ileti kutulari dahil) yanitla'ya verir,
        /// o da pencereyi kapatir. Acilan pencereler sirayla doner.</summary>
        public static List<Form> Pencerelerle(Action islem, Action<Form> yanitla)
        {
            var gorulen = new List<Form>();
            // Ticks only while islem pumps messages, for example inside a modal loop.
            var zamanlayici = new System.Windows.Forms.Timer { Interval = 100 };
            zamanlayici.Tick += (s, e) =>
            {
                foreach (var f in Application.OpenForms.Cast<Form>().ToList())
                    if (f.Visible && !gorulen.Contains(f)) { gorulen.Add(f); yanitla(f); }
            };
            zamanlayici.Start();
            try { islem(); }
            finally { zamanlayici.Stop(); zamanlayici.Dispose(); }
            return gorulen;
        }

        /// <summary>Ileti kutusunda verilen dugmeye basar.</summary>
        public static void Bas(Form kutu, string dugme) =>
            Denetimler<Button>(kutu).First(b => b.Text.Replace("&", "") == dugme).PerformClick();

        /// <summary>Pencere olaylarini kosul saglanana (en fazla 10 sn) dek isler.</summary>
        public static bool Bekle(Func<bool> kosul)
        {
            var bitis = DateTime.UtcNow.AddSeconds(10);
            // Pumps messages every 20 ms until the condition holds or 10 seconds pass.
            while (!kosul() && DateTime.UtcNow < bitis) { Application.DoEvents(); Thread.Sleep(20); }
            // The condition is checked once more, so it still counts if it became true right at
            // the deadline.
            return kosul();
        }
    }

    /// <summary>Test suresince bin/nesting-svc.exe'nin yerine verilen kabuk betigi konur (null: cozucu yok);
    /// asil cozucu nesting-svc-asil.exe olarak yaninda durur, Dispose onu geri koyar.</summary>
    internal sealed class CozucuYerine : IDisposable
    {
        private static readonly string Yol = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nesting-svc.exe");
        public static readonly string Asil = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nesting-svc-asil.exe");

        public CozucuYerine(string betik)
        {
            // The real solver is moved aside. Its .config is copied next to it so the moved
            // executable still finds its settings.
            File.Move(Yol, Asil);
            File.Copy(Yol + ".config", Asil + ".config", true);
            // With a null script there is no executable at Yol, which produces the "not found"
            // result.
            if (betik == null) return;
            File.WriteAllText(Yol, "#!/bin/sh\n" + betik + "\n");
            // The script needs the execute bit to be run as a program.
            System.Diagnostics.Process.Start("chmod", "+x \"" + Yol + "\"").WaitForExit();
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is missing, which covers the case of a null
            // script.
            File.Delete(Yol);
            File.Move(Asil, Yol);
            File.Delete(Asil + ".config");
        }
    }

    /// <summary>127.0.0.1 uzerinde, her istege verilen islevle yanit veren kucuk HTTP sunucu.</summary>
    internal sealed class YerelSunucu : IDisposable
    {
        private readonly HttpListener _dinleyici = new HttpListener();
        public readonly string Adres;
        public readonly List<string> Yollar = new List<string>();

        public YerelSunucu(Func<string, (int Durum, string Govde)> yanit)
        {
            // A free loopback port is picked before the listener starts.
            Adres = KapaliAdres();
            _dinleyici.Prefixes.Add(Adres);
            _dinleyici.Start();
            // A background thread, so it does not keep the process alive.
            new Thread(() =>
            {
                while (_dinleyici.IsListening)
                {
                    try
                    {
                        // GetContext blocks. Once the listener is stopped the call throws, the
                        // catch swallows it, and the loop ends because IsListening is false.
                        var c = _dinleyici.GetContext();
                        lock (Yollar) Yollar.Add(c.Request.Url.AbsolutePath);
                        var (durum, govde) = yanit(c.Request.Url.AbsolutePath);
                        // A null body is sent as an empty body.
                        byte[] b = Encoding.UTF8.GetBytes(govde ?? "");
                        c.Response.StatusCode = durum;
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Bos bir yerel port: dinleyen yoksa baglanti reddedilir.</summary>
        public static string KapaliAdres()
        {
            // Port 0 lets the system pick a free port. Stopping the listener frees it again, so
            // nothing listens there until it is used.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public void Dispose() { try { _dinleyici.Stop(); _dinleyici.Close(); } catch { } }
    }
}
