using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NestingExpert.Core.Contract;

namespace NestingExpert.Core
{
    /// <summary>
    /// Cikti dosya adlarinin TEK kaynagi: proje adi + levha sirasi + levha olcusu.
    /// </summary>
    public static class OutputNames
    {
        /// <summary>Her yerlesim icin bir DXF dosya adi.</summary>
        public static IReadOnlyList<string> DxfFiles(NestJob job, NestResult result)
        {
            var ad = Temiz(job.Name);
            // The number in the file name is the position in the merged layout list, not
            // Layout.Index. For example, two sheets of 3050x2050 give ..._levha1_3050x2050.dxf and
            // ..._levha2_3050x2050.dxf.
            return result.Layouts.Select((l, i) =>
            {
                var levha = job.Sheets.First(x => x.Id == l.SheetId);
                return $"{ad}_levha{i + 1}_{levha.WidthMm:0}x{levha.HeightMm:0}.dxf";
            }).ToList();
        }

        public static string Temiz(string ad)
        {
            // A blank or whitespace-only name falls back to "nest", so a file name never starts
            // with an underscore.
            if (string.IsNullOrWhiteSpace(ad)) return "nest";
            var yasak = Path.GetInvalidFileNameChars();
            // Each invalid file-name character becomes '_' one for one, so the length is kept.
            return new string(ad.Select(c => yasak.Contains(c) ? '_' : c).ToArray());
        }
    }
}
