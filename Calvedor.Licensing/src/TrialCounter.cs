using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Calvedor.Licensing
{
    /// <summary>Urunun eski surumlerinin deneme sayaci; yeni sayac onu devralir.</summary>
    public interface ILegacyTrialSource
    {
        /// <summary>Eski sayac; hic yoksa null.</summary>
        int? ReadUsed();
        /// <summary>Eski sayaci siler.</summary>
        void Purge();
    }

    /// <summary>
    /// Deneme sayaci: kullanilan cikti sayisi urunun veri klasoru altindaki birden cok depoda
    /// tutulur, biri silinse de hak geri gelmez. Sayi, depolarin ve eski kaynaklarin en buyugudur;
    /// okunamayan depo tukenmis sayilir.
    /// </summary>
    public sealed class TrialCounter
    {
        /// <summary>Okunamayan depo bu kadar kullanilmis sayilir: deneme biter.</summary>
        private const int Tukenmis = 5;
        private const string DosyaAdi = "trial.dat";

        private readonly ILegacyTrialSource[] _eski;
        private readonly Action<string> _tani;
        private readonly string[] _depolar;
        private readonly object _kilit = new object();

        /// <summary>Depolar: ortak veri (ProgramData) ve kullanicinin yerel veri klasoru altinda,
        /// urunun veri klasoru adiyla.</summary>
        public TrialCounter(IEnumerable<ILegacyTrialSource> legacy, Action<string> diagnostic = null)
            : this(legacy, diagnostic,
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LicenseContext.Product.DataFolderName),
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LicenseContext.Product.DataFolderName))
        {
        }

        /// <summary>Test kancasi: depolari verilen klasorlere koyar.</summary>
        internal TrialCounter(IEnumerable<ILegacyTrialSource> legacy, Action<string> diagnostic, params string[] klasorler)
        {
            _eski = (legacy ?? Enumerable.Empty<ILegacyTrialSource>()).ToArray();
            _tani = diagnostic ?? (_ => { });
            _depolar = klasorler.Select(k => Path.Combine(k, DosyaAdi)).ToArray();
            EskiyiDevral();
        }

        /// <summary>Kullanilan cikti sayisi: depolarin ve eski kaynaklarin en buyugu.</summary>
        public int Used
        {
            get { lock (_kilit) return Kullanilan(); }
        }

        /// <summary>Sayaci her depoda bir ilerletir.</summary>
        public TrialRecordResult RecordSuccessfulOutput()
        {
            lock (_kilit)
            {
                int yeni = Kullanilan() + 1;
                int yazilan = HepsineYaz(yeni);
                if (yazilan == 0) _tani("sayac hicbir depoya yazilamadi; " + yeni + " kaydedilmedi");
                return new TrialRecordResult(yazilan > 0, yazilan > 0 ? yeni : yeni - 1, yazilan, _depolar.Length);
            }
        }

        /// <summary>Her deponun ve eski kaynagin ne tuttugu, satir satir.</summary>
        public string Diagnose()
        {
            lock (_kilit)
            {
                var s = new StringBuilder();
                foreach (var d in _depolar) s.AppendLine("depo " + d + ": " + Metin(Oku(d)));
                foreach (var e in _eski) s.AppendLine("eski " + e.GetType().Name + ": " + Metin(e.ReadUsed()));
                s.AppendLine("kullanilan: " + Kullanilan());
                return s.ToString();
            }
        }

        // Eski sayac buyukse depolara yazilir; depolar onu tutunca eski kaynaklar silinir.
        private void EskiyiDevral()
        {
            int? eski = EskiEnBuyuk();
            if (eski == null) return;
            int depo = DepoEnBuyuk();
            if (eski.Value > depo && HepsineYaz(eski.Value) == 0)
            {
                _tani("eski sayac (" + eski + ") depolara yazilamadi; eski kaynaklar korunuyor");
                return;
            }
            foreach (var e in _eski)
            {
                try { e.Purge(); }
                catch (Exception ex) { _tani("eski kaynak silinemedi: " + ex.Message); }
            }
        }

        private int? EskiEnBuyuk()
        {
            int? enBuyuk = null;
            foreach (var e in _eski)
            {
                int? n;
                try { n = e.ReadUsed(); }
                catch (Exception ex) { _tani("eski kaynak okunamadi: " + ex.Message); n = Tukenmis; }
                if (n != null && (enBuyuk == null || n > enBuyuk)) enBuyuk = n;
            }
            return enBuyuk;
        }

        private int Kullanilan() => Math.Max(DepoEnBuyuk(), EskiEnBuyuk() ?? 0);

        private int DepoEnBuyuk() => _depolar.Select(Oku).Max(n => n ?? 0);

        // Dosya yoksa null; okunamayan ya da negatif deger tukenmis sayilir.
        private int? Oku(string dosya)
        {
            try
            {
                if (!File.Exists(dosya)) return null;
                string ham = File.ReadAllText(dosya, Encoding.UTF8).Trim();
                if (ham.StartsWith("used=", StringComparison.Ordinal)
                    && int.TryParse(ham.Substring(5), NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                    return n;
                _tani("depo okunamadi, tukenmis sayildi: " + dosya);
                return Tukenmis;
            }
            catch (IOException ex) { _tani("depo acilamadi: " + dosya + " (" + ex.Message + ")"); return null; }
            catch (UnauthorizedAccessException ex) { _tani("depoya erisilemedi: " + dosya + " (" + ex.Message + ")"); return null; }
        }

        private int HepsineYaz(int n)
        {
            int yazilan = 0;
            foreach (var d in _depolar)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(d));
                    File.WriteAllText(d, "used=" + n.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
                    yazilan++;
                }
                catch (Exception ex) { _tani("depo yazilamadi: " + d + " (" + ex.Message + ")"); }
            }
            return yazilan;
        }

        private static string Metin(int? n) => n == null ? "yok" : n.Value.ToString(CultureInfo.InvariantCulture);
    }
}
