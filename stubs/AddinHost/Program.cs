// STAND-IN EXAMPLE, not SOLIDWORKS: a short host that does what SOLIDWORKS does with the add-in, and
// no more. It creates the in-memory SOLIDWORKS of stubs/SolidWorks, opens the document named on the
// command line, creates SwAddin, calls ConnectToSW, calls the named command's callback by the name
// the add-in registered with AddCommandItem2 (as a click on the command would), then DisconnectFromSW.
//   addin-host <nest|settings|license|about> [document] [--lang <SOLIDWORKS language>]
using System;
using System.Linq;
using NestingExpert.AddIn;
using SolidWorks.Interop.sldworks;

namespace AddinHost
{
    internal static class Program
    {
        private const int Cookie = 1;

        [STAThread]
        private static int Main(string[] args)
        {
            string komut = args.FirstOrDefault(), belge = null;
            var sw = new SldWorks();
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--lang" && i + 1 < args.Length) sw.Language = args[++i];
                else belge = args[i];
            }
            if (komut == null)
            {
                Console.Error.WriteLine("usage: addin-host <nest|settings|license|about> [document] [--lang <language>]");
                return 2;
            }
            if (belge != null)
            {
                int hata = 0, uyari = 0;
                if (sw.OpenDoc6(belge, belge.EndsWith(".sldasm", StringComparison.OrdinalIgnoreCase) ? 2 : 1, 0, "", ref hata, ref uyari) == null)
                {
                    Console.Error.WriteLine("could not open " + belge + " (error " + hata + ")");
                    return 2;
                }
            }

            var eklenti = new SwAddin();
            if (!eklenti.ConnectToSW(sw, Cookie)) { Console.Error.WriteLine("ConnectToSW failed"); return 3; }
            try
            {
                var komutlar = (CommandManager)sw.GetCommandManager(Cookie);
                var oge = komutlar.Groups.Values.SelectMany(g => g.Items).FirstOrDefault(o =>
                    string.Equals(o.Callback, "On" + komut, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(o.Name, komut, StringComparison.OrdinalIgnoreCase));
                if (oge == null) { Console.Error.WriteLine("no command " + komut); return 2; }

                object hedef = sw.AddinCallbacks;
                object etkin = hedef.GetType().GetMethod(oge.EnableMethod)?.Invoke(hedef, null);
                Console.WriteLine($"{oge.Name}: {oge.Callback} (enabled: {etkin})");
                hedef.GetType().GetMethod(oge.Callback).Invoke(hedef, null);
                return 0;
            }
            finally { eklenti.DisconnectFromSW(); }
        }
    }
}
