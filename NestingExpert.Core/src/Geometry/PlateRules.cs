using System;

namespace NestingExpert.Core.Geometry
{
    /// <summary>
    /// Eksen hizalı sınır kutusundan (AABB) plaka kuralları:
    ///  - "İnce eksen" = AABB'nin en kısa kenarının ekseni; plaka ⇔ en kısa kenar
    ///    ≤ (ortanca kenar) × PlateRatio (0.25).
    ///  - Plaka düzlemi = ince eksene dik iki eksen; noktalar bu düzleme izdüşürülür.
    /// Saf, arayüzden bağımsız.
    /// </summary>
    public static class PlateRules
    {
        /// <summary>Plaka ⇔ en kısa kenar ≤ ortanca kenar × PlateRatio.</summary>
        public const double PlateRatio = 0.25;

        /// <summary>Sıfır kenar eşiği (metre); bu kalınlığın altı plaka sayılmaz.</summary>
        public const double SifirEsigi = 1e-6;

        /// <summary>Geçerli AABB kontrolü.</summary>
        public static bool GecerliKutu(double[] box)
            => box != null && box.Length >= 6;

        /// <summary>AABB kenarları |Max−Min| (metre mutlak değer).</summary>
        public static double[] Kenarlar(double[] box)
        {
            if (!GecerliKutu(box)) return new double[3];
            return new[]
            {
                Math.Abs(box[3] - box[0]),
                Math.Abs(box[4] - box[1]),
                Math.Abs(box[5] - box[2]),
            };
        }

        /// <summary>
        /// İnce eksen: en kısa AABB kenarının eksen no'su (0=X,1=Y,2=Z).
        /// Eşitte en küçük eksen indeksi kazanır.
        /// </summary>
        public static int InceEksen(double[] box, int varsayilan = 2)
        {
            if (!GecerliKutu(box)) return varsayilan;
            var d = Kenarlar(box);
            int ix = 0;
            for (int i = 1; i < 3; i++)
                if (d[i] < d[ix]) ix = i;
            return ix;
        }

        /// <summary>
        /// Parça plaka mı? ⇔ ince kenar ≤ PlateRatio × ortanca kenar ve ince
        /// kenar &gt; sıfır eşiği. Kutu yok veya geçersiz: false, kalınlık 0 mm.
        /// </summary>
        public static bool PlakaMi(double[] box, out int inceEksen, out double kalinlikMm)
        {
            inceEksen = 0;
            kalinlikMm = 0.0;
            if (!GecerliKutu(box)) return false;
            var d = Kenarlar(box);
            inceEksen = InceEksen(box, 2);
            double ince = d[inceEksen];
            double orta = OrtancaKenar(d);
            if (ince <= SifirEsigi || ince > orta * PlateRatio)
            {
                inceEksen = 0;
                return false;
            }
            kalinlikMm = MmYap(ince);
            return true;
        }

        private static double OrtancaKenar(double[] d)
        {
            double a = d[0], b = d[1], c = d[2];
            double min = Math.Min(a, Math.Min(b, c));
            double max = Math.Max(a, Math.Max(b, c));
            return a + b + c - min - max;
        }

        /// <summary>
        /// AABB hacmi (L × B × H), metre³.
        /// </summary>
        public static double KutuHacmi(double[] box)
        {
            if (!GecerliKutu(box)) return 0.0;
            var d = Kenarlar(box);
            return d[0] * d[1] * d[2];
        }

        /// <summary>İnce eksene dik düzleme izdüşüm (metre).</summary>
        public static void Izdusum(double x, double y, double z, int inceEksen,
                                    out double u, out double v)
        {
            switch (inceEksen)
            {
                case 0: u = y; v = z; break;
                case 1: u = x; v = z; break;
                default: u = x; v = y; break;
            }
        }

        /// <summary>Düzlem normalinin ince eksen bileşeni mutlak değerce ≥ eşik mi.</summary>
        public static bool NormalEksendeMi(double[] planeParams, int inceEksen, double esik = 0.99)
        {
            if (planeParams == null || planeParams.Length < 3) return false;
            if (inceEksen < 0 || inceEksen > 2) return false;
            return Math.Abs(planeParams[inceEksen]) >= esik;
        }

        /// <summary>Metre → mm, dört ondalığa yuvarlanmış.</summary>
        public static double MmYap(double metre) => Math.Round(metre * 1000.0, 4);
    }
}
