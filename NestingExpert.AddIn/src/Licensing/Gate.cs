using Microsoft.Win32;
using Calvedor.Licensing;

namespace NestingExpert.AddIn.Licensing
{
    /// <summary>
    /// Lisans kapısı. Nest sınırlanmaz; DXF çıktısı lisansa ya da deneme durumuna bağlıdır.
    /// </summary>
    public static class Gate
    {
        /// <summary>Nest'e engel yok: neden null.</summary>
        public static bool NestEdebilir(out string neden)
        {
            neden = null;
            return true;
        }

        /// <summary>DXF üretiminden önce: lisans/deneme KONTROLÜ, SAYMA YOK.</summary>
        public static bool CiktiAlabilir(out string neden)
        {
            neden = null;
            // A licensed install returns before the trial is read, so trial expiry never blocks it
            // and the reason stays null.
            if (LicenseStore.Current().Licensed) return true;
            var d = Trial.Durum();
            if (!d.Expired) return true;
            // Reason comes from the trial state only when it has expired; callers show it instead
            // of writing DXF.
            neden = d.Reason;
            return false;
        }

        /// <summary>Üretilen DXF çıktısı, lisans yoksa denemeye sayılır.</summary>
        public static void CiktiYazildi()
        {
            // Licensed output is never counted, so only trial runs use up the trial allowance.
            if (LicenseStore.Current().Licensed) return;
            Trial.CiktiSayildi();
        }
    }
}
