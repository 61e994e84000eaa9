using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Calvedor.Sw
{
    /// <summary>
    /// The SOLIDWORKS session a run works in: how it was acquired, and what may be done
    /// with it when the run ends.
    /// </summary>
    public sealed class SwSession : IDisposable
    {
        const string ProgId = "SldWorks.Application";

        /// <summary>How long to wait for an instance whose process is alive but not yet answering COM.</summary>
        public static readonly TimeSpan DefaultSettleTimeout = TimeSpan.FromSeconds(45);

        /// <summary>The SOLIDWORKS application interface of this session.</summary>
        public SolidWorks.Interop.sldworks.ISldWorks App { get; private set; }
        public SwAcquisition Acquisition { get; private set; }

        SwSession(SolidWorks.Interop.sldworks.ISldWorks app, SwAcquisition how)
        {
            App = app; Acquisition = how;
        }

        public static SwSession Attach(out string error) { return Attach(DefaultSettleTimeout, out error); }

        /// <summary>
        /// Attach to a RUNNING session and nothing else - never launches one.
        ///
        /// A running SOLIDWORKS process that has not yet answered COM is normal just after
        /// startup, and a process can outlive its COM endpoint while it closes. So this
        /// polls until <paramref name="settleTimeout"/>, and if the process is still there
        /// but never becomes reachable it says exactly that - never claiming nothing is
        /// running. "Running, but not yet reachable" and "not running" are different
        /// instructions, and the message states which one here.
        /// </summary>
        public static SwSession Attach(TimeSpan settleTimeout, out string error)
        {
            // The outcome decides the message: only NoInstance gets the generic "not running"
            // text; Unreachable keeps the more specific error TryAttach already wrote.
            SwSession attached = TryAttach(settleTimeout, out AttachOutcome outcome, out error);
            if (attached != null) return attached;
            if (outcome == AttachOutcome.NoInstance)
                error = "No running SOLIDWORKS was found. Start SOLIDWORKS and try again.";
            return null;
        }

        /// <summary>
        /// Attach to the running session, or - ONLY when none is running at all - launch one.
        ///
        /// Launching happens when, and only when, TWO conditions both hold: (1) COM has no
        /// running instance to hand back, AND (2) no SLDWORKS process is alive at all. A
        /// process that IS alive but is not yet answering COM - startup, or the tail end of a
        /// shutdown - is NOT an invitation to start ANOTHER instance: that would race the one
        /// already opened. That process gets the "could not be reached" message instead.
        /// </summary>
        public static SwSession AttachOrLaunch(TimeSpan startupTimeout, out string error)
        {
            // This uses the default settle timeout, not startupTimeout; startupTimeout only
            // applies once a new instance has been launched.
            SwSession attached = TryAttach(DefaultSettleTimeout, out AttachOutcome outcome, out error);
            if (attached != null) return attached;

            // Already up and not answering COM: stop, rather than launch a second instance.
            if (outcome == AttachOutcome.Unreachable) return null;

            // Reached only for NoInstance, so at the time of the check no SLDWORKS process was
            // alive.
            return Launch(startupTimeout, out error);
        }

        /// <summary>
        /// One attach attempt: COM first, then a settle-poll while an instance is alive but
        /// not yet talking COM. Shared by Attach and AttachOrLaunch so both make the SAME
        /// distinction between "running" and "running but not reachable".
        /// </summary>
        static SwSession TryAttach(TimeSpan settleTimeout, out AttachOutcome outcome, out string error)
        {
            error = null;

            try
            {
                // The first attempt needs no live process. If it succeeds, the process count is
                // never checked.
                object obj = Marshal.GetActiveObject(ProgId);
                if (obj is SolidWorks.Interop.sldworks.ISldWorks sw)
                {
                    outcome = AttachOutcome.Ok;
                    return new SwSession(sw, SwAcquisition.Attached);
                }
            }
            catch (COMException) { /* not registered in the running object table */ }

            // Nothing on COM: is a process there that is just not answering yet?
            Stopwatch waited = Stopwatch.StartNew();
            // The poll runs only while a SLDWORKS process exists. If the process exits mid-wait,
            // the loop ends early and the result is NoInstance, not Unreachable.
            while (SolidWorksProcessCount() > 0)
            {
                // The timeout is checked before each sleep, so the wait can run up to about one
                // 500 ms step past settleTimeout.
                if (waited.Elapsed > settleTimeout) break;
                System.Threading.Thread.Sleep(500);   // COM can lag the process by a few seconds.
                try
                {
                    object obj = Marshal.GetActiveObject(ProgId);
                    if (obj is SolidWorks.Interop.sldworks.ISldWorks sw)
                    {
                        outcome = AttachOutcome.Ok;
                        return new SwSession(sw, SwAcquisition.Attached);
                    }
                }
                catch (COMException) { }
            }

            // The process count is checked again because the loop can end on a timeout or because
            // the process went away, and the two outcomes lead to different instructions.
            if (SolidWorksProcessCount() > 0)
            {
                outcome = AttachOutcome.Unreachable;
                error = "SOLIDWORKS is running but could not be reached within " + settleTimeout.TotalSeconds.ToString("0") +
                    " seconds. Likely causes: it is still starting up or shutting down, or it runs at a " +
                    "DIFFERENT ELEVATION (one as administrator, the other as a normal user). Wait until " +
                    "SOLIDWORKS has fully started, then try again.";
                return null;
            }

            outcome = AttachOutcome.NoInstance;
            return null;
        }

        enum AttachOutcome { Ok, NoInstance, Unreachable }

        /// <summary>Start a new session and wait until it answers.</summary>
        public static SwSession Launch(TimeSpan startupTimeout, out string error)
        {
            error = null;
            try
            {
                Type t = Type.GetTypeFromProgID(ProgId);
                if (t == null) { error = "SOLIDWORKS does not appear to be installed on this computer (no COM registration)."; return null; }

                // CreateInstance starts a new process. This path is reached only through the
                // checks in AttachOrLaunch, or by calling Launch directly.
                object obj = Activator.CreateInstance(t);
                if (!(obj is SolidWorks.Interop.sldworks.ISldWorks sw)) { error = "SOLIDWORKS started but its COM interface could not be obtained."; return null; }

                Stopwatch waited = Stopwatch.StartNew();
                while (true)
                {
                    // A non-empty revision string is the readiness signal; COMException while the
                    // instance starts up is expected, and the loop retries.
                    try { if (!string.IsNullOrEmpty(sw.RevisionNumber())) break; }
                    catch (COMException) { /* still initializing */ }

                    if (waited.Elapsed > startupTimeout)
                    {
                        error = "SOLIDWORKS did not become ready within " + startupTimeout.TotalSeconds.ToString("0") + " seconds.";
                        // An instance that never became ready is asked to exit, waited for and
                        // released, so a timed-out launch leaves no process behind for the next attempt.
                        try { sw.ExitApp(); } catch { }
                        WaitForShutdown(TimeSpan.FromSeconds(60));
                        try { Marshal.FinalReleaseComObject(sw); } catch { }
                        return null;
                    }
                    System.Threading.Thread.Sleep(500);
                }
                return new SwSession(sw, SwAcquisition.Launched);
            }
            catch (Exception ex)
            {
                // This also catches COM failures from CreateInstance itself, not just the
                // readiness loop.
                error = "SOLIDWORKS could not be started: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Make the session ready to be driven by the command, with the window choice left in
        /// the caller's hands.
        /// </summary>
        public void PrepareForAutomation(bool showWindow)
        {
            // Only a session this policy allows may have its visibility changed.
            if (!SessionPolicy.MayChangeVisibility(Acquisition)) return;

            // Each one wrapped on its own. Do NOT "simplify" this into a combined Try: these
            // are independent properties, and if a later SOLIDWORKS build renames or
            // removes one, only that one may be skipped - not the others.
            try { App.Visible = showWindow; } catch { }
            try { App.CommandInProgress = true; } catch { }            // one thread
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                // Only a session the policy allows to change is given back its CommandInProgress
                // flag. An attached user session is left as the policy decides.
                if (App != null && SessionPolicy.MayChangeVisibility(Acquisition))
                {
                    try { App.CommandInProgress = false; } catch { }
                }

                if (App != null && SessionPolicy.ShouldExitApp(Acquisition))
                {
                    try { App.ExitApp(); } catch { }
                    // Do not return until the process is actually gone - otherwise the NEXT
                    // launch can race a session that is still tearing down.
                    WaitForShutdown(TimeSpan.FromSeconds(60));
                }
            }
            finally
            {
                // The COM reference is always released and App is cleared, even when the exit or
                // the wait throws. Any use of App after Dispose therefore finds null.
                if (App != null)
                {
                    try { Marshal.FinalReleaseComObject(App); } catch { }
                    App = null;
                }
            }
        }

        /// <summary>Open a document in the session, re-using one already open rather than
        /// opening a second copy.</summary>
        public SolidWorks.Interop.sldworks.IModelDoc2 OpenDocument(string path, out bool weOpenedIt, out string error)
        {
            weOpenedIt = false; error = null;
            // A relative path is made absolute against the current directory, so the lookup and
            // the open both use the same full path.
            string full = System.IO.Path.GetFullPath(path);
            string name = System.IO.Path.GetFileName(full);

            try
            {
                if (App.GetOpenDocumentByName(full) is SolidWorks.Interop.sldworks.IModelDoc2 existing) return existing;
                // The fallback looks up the file name alone, and is taken only when the document it
                // finds has the requested path; a same-named file from another folder is not used.
                if (App.GetOpenDocumentByName(name) is SolidWorks.Interop.sldworks.IModelDoc2 byName
                    && string.Equals(byName.GetPathName(), full, StringComparison.OrdinalIgnoreCase)) return byName;
            }
            catch { }

            const int DocPart = 1, DocAssembly = 2;
            const int OpenDocSilent = 1, OpenDocReadOnly = 2;

            int docType = string.Equals(System.IO.Path.GetExtension(full), ".sldasm", StringComparison.OrdinalIgnoreCase)
                ? DocAssembly
                : DocPart;

            // The document is always opened silently and read-only. This command never saves it
            // through this handle.
            int opts = OpenDocSilent
                     | OpenDocReadOnly;

            int err = 0, warn = 0;
            // err and warn start at zero. Only err is used, and only when the open returns null.
            SolidWorks.Interop.sldworks.IModelDoc2 doc = App.OpenDoc6(full, docType, opts, "", ref err, ref warn);
            if (doc == null) { error = DescribeOpenError(err); return null; }

            // Set only on a successful OpenDoc6, so CloseDocument never closes a document that was
            // found already open.
            weOpenedIt = true;
            return doc;
        }

        /// <summary>Close a document, when the session policy says this command should close it.</summary>
        public void CloseDocument(SolidWorks.Interop.sldworks.IModelDoc2 doc, bool weOpenedIt)
        {
            if (doc == null) return;
            if (!SessionPolicy.ShouldCloseDocument(weOpenedIt)) return;
            // The document is closed by its title, so the close targets whichever open document
            // has that title.
            try { App.CloseDoc(doc.GetTitle()); } catch { }
        }

        /// <summary>
        /// NAME WHAT FAILED, instead of printing a bare number.
        ///
        /// swOpenDocErrorCodes_e is [Flags], so a code can legitimately carry more than one bit.
        /// </summary>
        public static string DescribeOpenError(int code)
        {
            // A zero code with a null document has no bits to name, so a generic message is
            // returned.
            if (code == 0) return "SOLIDWORKS could not open the file.";

            var parts = new System.Collections.Generic.List<string>();
            void Bit(int flag, string text) { if ((code & flag) != 0) parts.Add(text); }

            Bit(0x00000001, "generic open error");
            Bit(0x00000002, "file not found");
            Bit(0x00000004, "component ID mismatch");
            Bit(0x00000400, "not a SOLIDWORKS file type this command accepts");
            Bit(0x00002000, "saved by a NEWER SOLIDWORKS version than the one running");
            Bit(0x00004000, "a referenced configuration is missing");
            Bit(0x00010000, "another document with the SAME NAME is already open in SOLIDWORKS - close it first (a previous run that was interrupted can leave one open)");
            Bit(0x00020000, "document is locked by SOLIDWORKS Liquid Machine");
            Bit(0x00040000, "SOLIDWORKS is low on resources (memory)");
            Bit(0x00080000, "file contains no display data");
            Bit(0x00100000, "another add-in interrupted the open");
            Bit(0x00200000, "file needs repair");
            Bit(0x00400000, "file has critical data damage");
            Bit(0x00800000, "SOLIDWORKS is busy");
            Bit(0x01000000, "PDM connection is offline");

            // What remains is still named explicitly rather than dropped, so a NEW code shows up.
            const int known = 0x00010000 | 0x00000001 | 0x00000002 | 0x00000004 | 0x00000400 |
                              0x00002000 | 0x00004000 | 0x00020000 | 0x00040000 | 0x00080000 |
                              0x00100000 | 0x00200000 | 0x00400000 | 0x00800000 | 0x01000000;
            // Any bit outside the named set, or a code that matched no name, adds the raw number.
            // For example, 0x00010002 gives "file not found; another document with the SAME NAME…"
            // with no raw code, while 0x08000000 gives "SOLIDWORKS error code 134217728".
            if ((code & ~known) != 0 || parts.Count == 0)
                parts.Add("SOLIDWORKS error code " + code.ToString());

            return "could not be opened: " + string.Join("; ", parts);
        }

        static int SolidWorksProcessCount()
        {
            // Any failure to list processes counts as none running, which can make AttachOrLaunch
            // treat the case as NoInstance and launch.
            try { return System.Diagnostics.Process.GetProcessesByName("SLDWORKS").Length; }
            catch { return 0; }
        }

        static void WaitForShutdown(TimeSpan timeout)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (SolidWorksProcessCount() > 0)
            {
                // The wait gives up silently at the timeout. Dispose then continues, and a process
                // may still be alive.
                if (sw.Elapsed > timeout) return;
                System.Threading.Thread.Sleep(500);
            }
        }

        bool _disposed;
    }
}
