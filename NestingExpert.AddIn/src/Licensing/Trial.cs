/*
 * Static front for a trial limited to five outputs, backed by one TrialCounter that reads the
 * legacy sources and writes diagnostics only to Trace. Baslat creates the counter early, but Sayac
 * also creates it on first use. Both do so under the same lock, so either order works and only one
 * counter exists. Durum turns the used count into a TrialState, and CiktiSayildi records each
 * successful output.
 */
using System;
using System.Diagnostics;
using Calvedor.Licensing;

namespace NestingExpert.AddIn.Licensing
{
    public static class Trial
    {
        /// <summary>Deneme parca degil cikti sayar: 5 DXF.</summary>
        public const int MaxOutputs = 5;

        private static readonly object Kilit = new object();

        private static TrialCounter _sayac;

        public static void Baslat()
        {
            lock (Kilit)
            {
                // A later call keeps the existing counter, including one injected through
                // TestSayaci.
                if (_sayac != null) return;
                _sayac = new TrialCounter(
                    new ILegacyTrialSource[] { new NestingLegacyTrial() }, Tani);
            }
        }

        private static TrialCounter Sayac
        {
            get
            {
                lock (Kilit)
                    return _sayac ?? (_sayac = new TrialCounter(
                        new ILegacyTrialSource[] { new NestingLegacyTrial() }, Tani));
            }
        }

        /// <summary>Test kancasi — sayaci disaridan degistirir.</summary>
        internal static void TestSayaci(TrialCounter sayac)
        {
            lock (Kilit) _sayac = sayac;
        }

        /// <summary>Tanilama satiri yalniz Trace izleyicisine yazilir.</summary>
        private static void Tani(string satir)
        {
            Trace.WriteLine("[NestingExpert deneme] " + satir);
        }

        public static TrialState Durum()
        {
            int kullanilan = Sayac.Used;
            // Example: 3 used gives 2 left, and 7 used gives 0 left, not -2.
            var d = new TrialState { OutputsUsed = kullanilan, OutputsLeft = Math.Max(0, MaxOutputs - kullanilan) };
            // Reason is set only on expiry; otherwise it keeps TrialState's empty default.
            if (kullanilan >= MaxOutputs) { d.Expired = true; d.Reason = "count"; }
            return d;
        }

        public static void CiktiSayildi()
        {
            Sayac.RecordSuccessfulOutput();
        }

        /// <summary>Ekranda gosterilmeyen tanilama metni.</summary>
        public static string Tanila()
        {
            return Sayac.Diagnose();
        }
    }
}
