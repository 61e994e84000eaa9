/*
 * Runs the scan and probe code through the SOLIDWORKS interop types on sample parts and assemblies
 * from the repository. It also unit-tests the session helpers: the policy for launched and
 * attached sessions, the text for open errors, the stall decision, a stall watchdog driven by an
 * injected clock and CPU reading, and a scope that restores application flags.
 */
using System;
using System.IO;
using System.Linq;
using Calvedor.Sw;
using NestingExpert.Sw;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace NestingExpert.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// The path is built from the repository root given by LocalizationTests.KokKlasor.
        /// </summary>
        internal static string Ornek(string ad) => Path.Combine(LocalizationTests.KokKlasor(), "stubs", "SolidWorks", "samples", ad);

        internal static IModelDoc2 Ac(SldWorks sw, string ad)
        {
            int e = 0, w = 0;
            // The document type is 2 for files ending in .sldasm and 1 otherwise. The error and
            // warning outputs are not checked.
            return sw.OpenDoc6(Ornek(ad), ad.EndsWith(".sldasm") ? 2 : 1, 0, "", ref e, ref w);
        }

        [Fact]
        public void ScanCountsInstancesAndSkipsWhatIsNoPlate()
        {
            var sw = new SldWorks();
            var scan = JobBuilder.Scan(sw, Ac(sw, "frame.sldasm"));

            // Counts every component instance in the assembly, including those that are skipped.
            Assert.Equal(8, scan.TotalComponents);
            Assert.Equal(new[] { "bracket-1", "plate-1" }, scan.Parts.Select(p => p.Name));
            // Instances of the same part are merged into one nest part, with 3 bracket instances
            // and 2 plate instances.
            Assert.Equal(new[] { 3, 2 }, scan.Parts.Select(p => p.Quantity));
            var bracket = scan.Parts[0];
            Assert.Equal(2, bracket.ThicknessMm);
            Assert.Equal("DKP", bracket.Material);
            Assert.Equal(240, bracket.OuterContour.Max(p => p.X), 3);
            Assert.Equal(150, bracket.OuterContour.Max(p => p.Y), 3);
            Assert.Equal(5, scan.Parts[1].ThicknessMm);
            // Holes are keyed by part id: the plate's single hole has 6 points and the bracket's
            // has 4.
            Assert.Equal(6, scan.Holes[1].Single().Count);
            Assert.Equal(4, scan.Holes[bracket.Id].Single().Count);
            // The non-sheet-metal block is listed with its instance count instead of being nested.
            Assert.StartsWith("block-1 (1 adet)", scan.SkippedNonSheetMetal.Single());

            // Ayni parca iki konfigurasyonda: her biri kendi seklini alir, etkin konfigurasyon yerinde kalir.
            string klasor = Ortam.Hazirla(), parca = Path.Combine(klasor, "iki.sldprt"), montaj = Path.Combine(klasor, "iki.sldasm");
            // The default configuration is 100 x 50, and the "Long" configuration is 300 x 50.
            File.WriteAllText(parca, "material DKP\nthickness 2\nsheetmetal\nouter 0,0 100,0 100,50 0,50\nconfig Long\nouter 0,0 300,0 300,50 0,50\n");
            // One default instance and two Long instances are expected to become (1, 100) and (2,
            // 300).
            File.WriteAllText(montaj, "component iki.sldprt\ncomponent iki.sldprt config=Long\ncomponent iki.sldprt config=Long\n");
            int e = 0, w = 0;
            scan = JobBuilder.Scan(sw, sw.OpenDoc6(montaj, 2, 0, "", ref e, ref w));
            Assert.Equal(new[] { (1, 100.0), (2, 300.0) }, scan.Parts.Select(p => (p.Quantity, Math.Round(p.OuterContour.Max(q => q.X), 3))));
            // Reopening the part shows that the scan left Default as the active configuration.
            Assert.Equal("Default", sw.OpenDoc6(parca, 1, 0, "", ref e, ref w).ConfigurationManager.ActiveConfiguration.Name);
        }

        [Fact]
        public void ProbeTellsPlateFromBlock()
        {
            var sw = new SldWorks();
            var plaka = PartProbe.Diagnose(sw, Ac(sw, "plate.sldprt"));
            Assert.True(plaka.CanNest);
            Assert.True(plaka.IsFlatPlate);
            Assert.Equal("duz plaka", plaka.Path);
            Assert.Equal(5, plaka.PlateThicknessMm);
            Assert.Equal(300, plaka.FaceWidthMm);
            Assert.StartsWith("NEST EDILEBILIR", plaka.Verdict);

            var blok = PartProbe.Diagnose(sw, Ac(sw, "block.sldprt"));
            Assert.False(blok.CanNest);
            Assert.False(blok.IsFlatPlate);
            Assert.Equal(new[] { "Extrusion" }, blok.FeatureTypes);
            Assert.StartsWith("NEST EDILEMEZ — " + NestingExpert.Core.Localization.Loc.T("Sw_NotFlatPlate"), blok.Verdict);

            // The bracket is recognized by its sheet-metal feature.
            Assert.True(PartProbe.Diagnose(sw, Ac(sw, "bracket.sldprt")).HasSheetMetalFeature);
        }
    }

    public class CalvedorSwTests
    {
        [Fact]
        public void SessionPolicyLeavesAnAttachedSessionAlone()
        {
            // Only a session that was launched is closed at the end; an attached session is left
            // running and its visibility is kept.
            Assert.True(SessionPolicy.ShouldExitApp(SwAcquisition.Launched));
            Assert.False(SessionPolicy.ShouldExitApp(SwAcquisition.Attached));
            Assert.False(SessionPolicy.MayChangeVisibility(SwAcquisition.Attached));
            Assert.False(SessionPolicy.ShouldCloseDocument(false));
        }

        [Fact]
        public void OpenErrorsAreNamed()
        {
            // Code 0 gives a generic sentence. Known codes are named, and a combined code lists
            // each part it contains.
            Assert.Equal("SOLIDWORKS could not open the file.", SwSession.DescribeOpenError(0));
            Assert.Equal("could not be opened: file not found", SwSession.DescribeOpenError(2));
            Assert.StartsWith("could not be opened: file not found; another document with the SAME NAME", SwSession.DescribeOpenError(0x10002));
            // An unknown code is printed in decimal: 0x08000000 is 134217728.
            Assert.Equal("could not be opened: SOLIDWORKS error code 134217728", SwSession.DescribeOpenError(0x08000000));
            Assert.EndsWith("SOLIDWORKS is busy; SOLIDWORKS error code 142606336", SwSession.DescribeOpenError(0x08800000));
        }

        [Fact]
        public void StallNeedsSilenceAndIdleCpu()
        {
            // A stall needs both silence longer than the limit and CPU growth no greater than the
            // threshold. 9 minutes under a 10-minute limit is not a stall. 11 minutes with 3 s of
            // CPU is not a stall, but 11 minutes with 2 s of CPU is.
            Assert.False(StallDecision.IsStalled(TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10), TimeSpan.Zero, TimeSpan.FromSeconds(2)));
            Assert.False(StallDecision.IsStalled(TimeSpan.FromMinutes(11), TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(2)));
            Assert.True(StallDecision.IsStalled(TimeSpan.FromMinutes(11), TimeSpan.FromMinutes(10), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2)));
            // A zero limit never reports a stall, however long the silence.
            Assert.False(StallDecision.IsStalled(TimeSpan.FromHours(1), TimeSpan.Zero, TimeSpan.Zero, TimeSpan.FromSeconds(2)));
        }

        [Fact]
        public void WatchdogTickResetsOnProgressAndReportsAStallOnce()
        {
            var saat = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var cpu = TimeSpan.Zero;
            string mesaj = null; int bitti = 0;
            // The heartbeat reads the injected clock, so moving saat moves time.
            var hb = new ProgressHeartbeat(() => saat);
            // The limit is 10 s. Terminate only counts how many times it is called, so the test
            // can check that a stall is reported once.
            var wd = new StallWatchdog(hb, new StallWatchdogOptions
            {
                Limit = TimeSpan.FromSeconds(10), CadCpu = () => cpu, Attached = true, AttachedRemedy = "restart SOLIDWORKS",
                OnStall = m => mesaj = m, Terminate = () => bitti++,
            });
            // The count, the CPU baseline and the time mark are carried between ticks through ref
            // arguments.
            long sayi = 0; var cpuAnı = TimeSpan.Zero; var an = saat;

            hb.Beat("bracket-1");
            Assert.False(wd.Tick(ref sayi, ref cpuAnı, ref an, saat));
            saat = saat.AddSeconds(30); cpu += TimeSpan.FromSeconds(5);      // sessiz ama SOLIDWORKS calisiyor
            // After 30 s of silence, the 5 s of CAD CPU time shows that SOLIDWORKS is still
            // working, so there is no stall.
            Assert.False(wd.Tick(ref sayi, ref cpuAnı, ref an, saat));
            hb.Beat("plate-1");                                                // ilerleme: CPU tabani yenilenir
            Assert.False(wd.Tick(ref sayi, ref cpuAnı, ref an, saat));
            saat = saat.AddSeconds(30);                                        // sessiz ve bos
            // After another 30 s with no new CPU time, a stall is reported once. The message names
            // the last item beaten and the remedy for an attached session.
            Assert.True(wd.Tick(ref sayi, ref cpuAnı, ref an, saat));
            Assert.Equal(1, bitti);
            Assert.Contains("last item      : plate-1", mesaj);
            Assert.Contains("restart SOLIDWORKS", mesaj);
        }

        [Fact]
        public void QuietScopePutsTheSettingsBack()
        {
            // The three flags start at values opposite to what the scope sets.
            var sw = new SldWorks { UserControl = true, CommandInProgress = false, UserControlBackground = true };
            using (new SwQuietScope(sw))
            {
                Assert.False(sw.UserControl);
                Assert.True(sw.CommandInProgress);
                Assert.False(sw.UserControlBackground);
            }
            // Dispose restores each flag to its value from before the scope.
            Assert.True(sw.UserControl);
            Assert.False(sw.CommandInProgress);
            Assert.True(sw.UserControlBackground);
        }
    }
}
