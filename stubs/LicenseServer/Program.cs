// STAND-IN, not the licence server: the real one is not available. This small HTTP server on
// 127.0.0.1 answers POST /activate, /deactivate and /validate the way the server refuses: every key
// and activation is unknown to it (404 with a "detail" text). It never issues a licence.
//   license-server [--port N]     serve until Ctrl+C (default port 8765)
//   license-server --use [--port N]   point the product at it: HKCU\Software\NestingExpert ApiBaseUrl
//   license-server --forget           remove that ApiBaseUrl value again
using System;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Win32;

namespace LicenseServer
{
    internal static class Program
    {
        private const string AnahtarYolu = "Software\\NestingExpert";

        private static int Main(string[] args)
        {
            int i = Array.IndexOf(args, "--port");
            int port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8765;
            string adres = "http://127.0.0.1:" + port + "/";

            if (args.Contains("--use"))
            {
                using (var k = Registry.CurrentUser.CreateSubKey(AnahtarYolu)) k.SetValue("ApiBaseUrl", adres.TrimEnd('/'));
                Console.WriteLine("ApiBaseUrl = " + adres.TrimEnd('/'));
                return 0;
            }
            if (args.Contains("--forget"))
            {
                using (var k = Registry.CurrentUser.OpenSubKey(AnahtarYolu, true)) k?.DeleteValue("ApiBaseUrl", false);
                Console.WriteLine("ApiBaseUrl removed");
                return 0;
            }

            var dinleyici = new HttpListener();
            dinleyici.Prefixes.Add(adres);
            dinleyici.Start();
            Console.WriteLine("licence server stand-in on " + adres + " (refuses every key)");
            while (true)
            {
                var c = dinleyici.GetContext();
                string yol = c.Request.Url.AbsolutePath.TrimEnd('/');
                int durum; string detay;
                if (c.Request.HttpMethod != "POST") { durum = 405; detay = "use POST"; }
                else if (yol == "/activate" || yol == "/deactivate") { durum = 404; detay = "This licence key is not known."; }
                else if (yol == "/validate") { durum = 404; detay = "This activation is not known."; }
                else { durum = 404; detay = "no such endpoint"; }
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + yol + " -> " + durum);
                byte[] govde = Encoding.UTF8.GetBytes("{\"detail\":\"" + detay + "\"}");
                c.Response.StatusCode = durum;
                c.Response.ContentType = "application/json";
                c.Response.OutputStream.Write(govde, 0, govde.Length);
                c.Response.Close();
            }
        }
    }
}
