/*
 * Turns a nesting job and its takeoff into CSV text: a header row of localized column names, one
 * row per takeoff part, and a totals row. Each takeoff row is joined by PartId to the job's part
 * to get material and thickness, and every cell is formatted with one culture so the separator and
 * decimal mark agree. Text cells go through Alan for escaping and money cells through Para; Write
 * stores the result with a UTF-8 BOM.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Localization;

namespace NestingExpert.Core.Report
{
    /// <summary>
    /// Takeoff CSV'si. Ondalık ayırıcı ve liste ayırıcı kültürel: tr-TR'de
    /// Excel'in açabilmesi için ';' + virgül ondalık; en'de ',' + nokta. BOM
    /// eklenir (Türkçe karakter Excel'de doğru okunsun). '=', '+', '-', '@' ile
    /// başlayan alanlara ' öneki eklenir — aksi halde tüketici uygulama değeri
    /// formül olarak çalıştırıyor; ayırıcı, tırnak veya satır sonu içeren alanlar
    /// tırnak içine alınır.
    /// </summary>
    public static class TakeoffCsv
    {
        public static void Write(string path, NestJob job, Takeoff takeoff, CultureInfo culture = null)
            => File.WriteAllText(path, Text(job, takeoff, culture), new UTF8Encoding(true));

        public static string Text(NestJob job, Takeoff t, CultureInfo culture = null)
        {
            var c = culture ?? CultureInfo.CurrentCulture;
            string ayrac = c.TextInfo.ListSeparator;
            var sb = new StringBuilder();
            void Satir(IEnumerable<string> alanlar) => sb.Append(string.Join(ayrac, alanlar)).Append("\r\n");

            Satir(new[] { Loc.T("Col_Part"), Loc.T("Col_Material"), Loc.T("Col_Thickness"),
                Loc.T("Rep_ColOrdered"), Loc.T("Rep_ColCut"), Loc.T("Rep_ColNetKg"), Loc.T("Rep_CutLength"),
                Loc.T("Rep_Pierces"), Loc.T("Csv_UnitCost"), Loc.T("Csv_TotalCost") }
                .Select(a => Alan(a, ayrac)));
            // Duplicate part Ids in the job make ToDictionary throw, and a takeoff row whose
            // PartId is absent throws at the lookup below.
            var parcalar = job.Parts.ToDictionary(p => p.Id, p => p);
            foreach (var r in t.Parts)
            {
                var p = parcalar[r.PartId];
                // Numeric cells skip Alan, and none of their formats adds group separators. Cost
                // cells stay blank for unpriced or unplaced rows.
                Satir(new[]
                {
                    Alan(r.Name, ayrac),
                    Alan(p.Material, ayrac),
                    p.ThicknessMm.ToString("0.##", c),
                    r.Ordered.ToString(c),
                    r.Placed.ToString(c),
                    r.UnitNetKg.ToString("0.###", c),   // kg, üç ondalık (gram hassasiyeti)
                    (r.CutLengthMm / 1000.0).ToString("0.##", c),
                    r.Pierces.ToString(c),
                    r.Unpriced || r.Placed == 0 ? "" : Para(r.UnitCost, c),
                    r.Unpriced || r.Placed == 0 ? "" : Para(r.MaterialCost, c),
                });
            }
            // Empty strings keep the totals under their header columns, and an incomplete price
            // marks the label rather than the sum.
            Satir(new[]
            {
                Alan(t.Incomplete
                    ? Loc.T("Csv_Total") + " (" + Loc.T("Kpi_PriceIncomplete") + ")"
                    : Loc.T("Csv_Total"), ayrac),
                "", "",
                t.Parts.Sum(r => r.Ordered).ToString(c),
                t.Parts.Sum(r => r.Placed).ToString(c),
                "",
                (t.TotalCutLengthMm / 1000.0).ToString("0.##", c),
                t.TotalPierces.ToString(c),
                "",
                Para(t.Parts.Sum(r => r.MaterialCost), c),
            });
            return sb.ToString();
        }

        /// <summary>
        /// Amounts are in minor units: 12345 gives "123.45" under en and "123,45" under tr-TR.
        /// </summary>
        private static string Para(long minor, CultureInfo c)
            => (minor / 100m).ToString("0.00", c);

        private static string Alan(string s, string ayrac)
        {
            s = s ?? "";
            // Leading tab and carriage return get the prefix too.
            if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s;
            // Quotes are doubled inside the wrapped field, so a"b becomes "a""b".
            return (s.Contains(ayrac) || s.Contains("\"") || s.Contains("\n") || s.Contains("\r"))
                ? "\"" + s.Replace("\"", "\"\"") + "\""
                : s;
        }
    }
}
