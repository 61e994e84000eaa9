using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Cost
{
    // Sayfa katalogu ayiklama + tablo yapistirma: yalniz saf veri kurallari.
    public static class SheetCatalog
    {
        // Stogu olan sayfalar (sira korunur), kg fiyati varsa sayfa fiyati hesaplanir.
        // notes: kg fiyati kullanilamayan ve fiyatsiz oldugu icin atlanan sayfalar icin uyari alir.
        public static List<NestSheet> Usable(IEnumerable<NestSheet> sheets, IList<string> notes,
            IEnumerable<MaterialSpec> library = null)
        {
            var sonuc = sheets.Where(s => s.Stock > 0).Select(s => Fiyatla(s, notes, library)).ToList();
            // Ayni sacin (ayni et, ayni aile) fiyatli bir sayfasi varsa fiyatsiz sayfayi SECENEGE KOYMA.
            var atlanan = sonuc.Where(s => s.Cost <= 0 && sonuc.Any(k => k.Cost > 0 && AyniSac(k, s, library))).ToList();
            foreach (var s in atlanan) notes.Add(Loc.F("Sht_UnpricedSkipped", s.Label));
            return sonuc.Except(atlanan).ToList();
        }

        static NestSheet Fiyatla(NestSheet s, IList<string> notes, IEnumerable<MaterialSpec> library)
        {
            var fiyatli = new NestSheet
            {
                Id = s.Id, Label = s.Label, WidthMm = s.WidthMm, HeightMm = s.HeightMm,
                Stock = s.Stock, Cost = s.Cost, Material = s.Material,
                ThicknessMm = s.ThicknessMm, PricePerKg = s.PricePerKg,
            };
            if (s.PricePerKg <= 0) return fiyatli;        // Cost neyse odur — degistirme
            var spec = CostModel.Match(s.Material, library);
            if (spec == null || spec.DensityGPerCm3 <= 0 || s.ThicknessMm <= 0)
            { notes.Add(Loc.F("Sht_KgPriceUnusable", s.Label)); return fiyatli; }
            fiyatli.Cost = (long)Math.Round(WeightKg(s, spec.DensityGPerCm3) * s.PricePerKg);
            return fiyatli;
        }

        // Ayni et ve ayni malzeme ailesi = ayni sac
        static bool AyniSac(NestSheet a, NestSheet b, IEnumerable<MaterialSpec> library)
        {
            return a.ThicknessMm == b.ThicknessMm
                && CostModel.Family(a.Material, library) == CostModel.Family(b.Material, library);
        }

        // Excel'den yapistirilmis etiket/en/boy/et/malzeme/fiyat/fiyat-kg/stok: cok satirli, sekmeli metin.
        // errors: okunamayan satir basina birer uyari.
        public static List<NestSheet> ParseTable(string text, CultureInfo culture, out List<string> errors)
        {
            errors = new List<string>();
            var sonuc = new List<NestSheet>();
            var satirlar = (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < satirlar.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(satirlar[i])) continue;
                var h = satirlar[i].Split('\t').Select(x => x.Trim()).ToArray();
                string Hucre(int n) { return n < h.Length ? h[n] : ""; }

                double w, l;
                if (!Sayi(Hucre(1), culture, out w) || !Sayi(Hucre(2), culture, out l) || w <= 0 || l <= 0)
                {
                    if (i > 0) errors.Add(Loc.F("Sht_PasteBadRow", i + 1)); // ilk satir baslik olabilir, hata sayilmaz
                    continue;
                }
                var s = new NestSheet { Label = Hucre(0), WidthMm = w, HeightMm = l, Material = Hucre(4), Stock = 999 };
                double v;
                if (Sayi(Hucre(3), culture, out v)) s.ThicknessMm = v;
                int k;
                if (int.TryParse(Hucre(7), NumberStyles.Integer, culture, out k)) s.Stock = k;
                s.Cost = FiyatHucre(Hucre(5), culture, errors, i);
                s.PricePerKg = FiyatHucre(Hucre(6), culture, errors, i);
                sonuc.Add(s);
            }
            return sonuc;
        }

        // bos = 0 (sessiz); doluysa ve okunamadiysa satir uyariya duser.
        static long FiyatHucre(string h, CultureInfo culture, List<string> errors, int i)
        {
            if (h.Length == 0) return 0;
            long a; string k;
            if (PriceText.TryParse(h, culture, out a, out k)) return a;
            errors.Add(Loc.F("Sht_PasteBadRow", i + 1));
            return 0;
        }

        static bool Sayi(string s, CultureInfo culture, out double v)
        {
            return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, culture, out v);
        }

        // Tam plaka agirligi (kg) = en × boy × et × yogunluk
        public static double WeightKg(NestSheet s, double densityGPerCm3)
        {
            return (s.WidthMm * s.HeightMm * s.ThicknessMm / 1000.0) * densityGPerCm3 / 1000.0;
        }
    }
}
