/*
 * Checks localization keys against the sources, and checks the language switch. The key test
 * climbs from the test binaries to the folder holding NestingExpert.slnx and collects the literal
 * first argument of every Loc.T and Loc.F call outside the tests. It then adds keys that are built
 * at runtime or used without such a call, and requires every key to exist in Loc.Keys with Turkish
 * text. Dispose sets English again so that no test leaves another language behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Cost;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using Xunit;

namespace NestingExpert.Tests
{
    public class LocalizationTests : IDisposable
    {
        public void Dispose() => Loc.Set(Loc.Lang.English);

        internal static string KokKlasor()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "NestingExpert.slnx"))) d = d.Parent;
            return d.FullName;
        }

        [Fact]
        public void EveryKeyTheSourcesLookUpHasEnglishAndTurkishText()
        {
            var anahtarlar = Directory.EnumerateFiles(KokKlasor(), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains(Path.DirectorySeparatorChar + "tests" + Path.DirectorySeparatorChar) && !f.Contains("/obj/"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), "Loc\\.[TF]\\(\"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value))
                .Where(k => k != "Mach_")
                .Concat(Enum.GetNames(typeof(CuttingMethod)).Select(m => "Mach_" + m))
                .Concat(new[] { PriceText.ErrEmpty, PriceText.ErrNegative, PriceText.ErrFormat, PriceText.ErrDecimals, PriceText.ErrTooLarge,
                                "Slv_NoMaterialSheet", "Slv_ProvenOptimal", "Lbl_LayerOuter", "Lbl_LayerInner", "Lbl_LayerText", "Lbl_LayerSheet" })
                .Distinct().ToList();
            // The count floor fails the test if the scan found few or no keys.
            Assert.True(anahtarlar.Count > 200);
            Assert.Equal(new string[0], anahtarlar.Where(k => !Loc.Keys.Contains(k)));
            Assert.Equal(new string[0], Loc.Keys.Except(Loc.TurkishKeys));
            Assert.DoesNotContain("", anahtarlar);
        }

        [Fact]
        public void TurkishChoiceGivesTurkishText()
        {
            Loc.Set(Loc.Lang.Turkish);
            Assert.Equal("Kaydet", Loc.T("Btn_Save"));
            Assert.Equal("tr", Loc.Code);
            Loc.Set(Loc.Lang.Auto, "Turkish");
            Assert.Equal("Levhalar", Loc.T("Tab_Sheets"));
            Loc.Set(Loc.Lang.Auto);                      // ayarlar okunurken SOLIDWORKS dili korunur
            Assert.Equal("tr", Loc.Code);
            Loc.Set(Loc.Lang.Auto, "English");
            Assert.Equal("Sheets", Loc.T("Tab_Sheets"));
            Assert.Equal("!!Yok_Boyle!!", Loc.T("Yok_Boyle"));
            Assert.Equal("Levha 2 / 3", Turkce(() => Loc.F("Rep_SheetOf", 2, 3)));
            Assert.StartsWith("Freze", Turkce(() => MachinePresets.Describe(CuttingMethod.Router)));
        }

        /// <summary>
        /// The finally block restores English even if f throws.
        /// </summary>
        static string Turkce(Func<string> f) { Loc.Set(Loc.Lang.Turkish); try { return f(); } finally { Loc.Set(Loc.Lang.English); } }
    }
}
