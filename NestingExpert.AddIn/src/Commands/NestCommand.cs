/*
 * Runs the nesting command on the active SolidWorks document. It scans the model for parts inside
 * SwQuietScope and WaitCursor, both disposed before any message box appears. It asks the user
 * whether to go on when no parts were found or some non-sheet-metal parts were skipped. It then
 * builds a job from saved settings and shows the nesting dialog modally.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NestingExpert.AddIn.Licensing;
using NestingExpert.AddIn.UI;
using NestingExpert.Core.Contract;
using NestingExpert.Core.Localization;
using NestingExpert.Core.Settings;
using NestingExpert.Sw;
using Calvedor.Licensing;
using Calvedor.Sw;

namespace NestingExpert.AddIn.Commands
{
    public static class NestCommand
    {
        public static void Run(SolidWorks.Interop.sldworks.ISldWorks sw)
        {
            // A null sw, or an active document that is not an IModelDoc2, ends the command after
            // an information message.
            var model = sw?.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2;
            if (model == null)
            {
                MessageBox.Show(Loc.T("Msg_OpenDocFirst"), Product.Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var settings = NestSettings.Load();
            ScanResult scan;
            using (new SwQuietScope(sw))
            using (new WaitCursor())
            {
                scan = JobBuilder.Scan(sw, model);
            }

            if (scan.Parts.Count == 0)
            {
                var msg = Loc.T("Msg_NoParts") + "\n\n" + (scan.SkippedNonSheetMetal.Count > 0
                    ? Loc.T("Msg_Skipped") + "\n  " + string.Join("\n  ", scan.SkippedNonSheetMetal.Take(12))
                    : Loc.T("Msg_NoSheetMetal")) + "\n\n" + Loc.T("Ask_ContinueWithDxf");
                if (MessageBox.Show(msg, Product.Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                    != DialogResult.Yes) return;
            }
            else if (scan.SkippedNonSheetMetal.Count > 0)
            {
                // Lists at most 12 skipped names and appends an ellipsis only beyond that, so 15
                // skipped parts show 12 names and "...".
                if (MessageBox.Show(Loc.F("Ask_SkippedContinue",
                        scan.SkippedNonSheetMetal.Count, string.Join("\n  ", scan.SkippedNonSheetMetal.Take(12))
                        + (scan.SkippedNonSheetMetal.Count > 12 ? "\n  ..." : "")),
                        Product.Caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            }

            // The job name is the document file name without extension, so Bracket.SLDPRT gives
            // Bracket.
            var job = settings.ToJob(Path.GetFileNameWithoutExtension(model.GetPathName()), scan.Parts, scan.Warnings);
            job.SourceDocument = model.GetPathName();
            using (var dlg = new NestDialog(job, settings) { Holes = scan.Holes })
            {
                dlg.ShowDialog();
            }
        }
    }

    internal sealed class WaitCursor : IDisposable
    {
        /// <summary>
        /// Captures the cursor at construction so Dispose restores whatever was showing rather than
        /// a fixed default.
        /// </summary>
        private readonly Cursor _onceki = Cursor.Current;
        public WaitCursor() { Cursor.Current = Cursors.WaitCursor; }
        public void Dispose() { Cursor.Current = _onceki; }
    }
}
