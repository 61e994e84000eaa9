using System;

namespace Calvedor.Sw
{
    /// <summary>
    /// Keeps SOLIDWORKS quiet while the command runs, and restores the previous settings
    /// afterwards.
    ///
    /// The rule is per session. It is the same answer for every SOLIDWORKS call the command
    /// makes, so it is one scope that the command wraps around the whole run.
    ///
    /// WHAT IT SETS:
    ///
    ///   CommandInProgress = true
    ///       Holds SOLIDWORKS to one thread while the command runs.
    ///
    ///   UserControl = false
    ///       Keeps the session under API control for the run.
    ///
    ///   UserControlBackground = false
    ///       Held false for the whole run.
    /// </summary>
    public sealed class SwQuietScope : IDisposable
    {
        readonly SolidWorks.Interop.sldworks.ISldWorks _sw;
        readonly bool _prevUserControl, _prevCommandInProgress, _prevBackground;
        bool _disposed;

        public SwQuietScope(SolidWorks.Interop.sldworks.ISldWorks sw)
        {
            if (sw == null) throw new ArgumentNullException("sw");
            _sw = sw;
            // The previous values are read before anything is changed, so Dispose can put back
            // what the session had. A read that throws falls back to a default: UserControl true,
            // the other two false.
            _prevUserControl = Safe(() => _sw.UserControl, true);
            _prevCommandInProgress = Safe(() => _sw.CommandInProgress, false);
            _prevBackground = Safe(() => _sw.UserControlBackground, false);

            // Each one wrapped on its own. Do NOT "simplify" this into a combined Try: these
            // are three independent properties, and if a later SOLIDWORKS build renames or
            // removes one, only that one may be skipped - not the others.
            Try(() => _sw.CommandInProgress = true);                   // one thread
            // Applied in the same order as the fields were read; Dispose undoes them in reverse.
            Try(() => _sw.UserControl = false);
            Try(() => _sw.UserControlBackground = false);
        }

        public void Dispose()
        {
            // A second Dispose does nothing, so the saved values are restored at most once.
            if (_disposed) return;
            _disposed = true;
            // Reverse order, each independent.
            Try(() => _sw.UserControlBackground = _prevBackground);
            Try(() => _sw.UserControl = _prevUserControl);
            Try(() => _sw.CommandInProgress = _prevCommandInProgress);
        }

        /// <summary>
        /// Any exception is swallowed, so one failed property never stops the others from being set
        /// or restored.
        /// </summary>
        static void Try(Action a) { try { a(); } catch { } }
        static T Safe<T>(Func<T> f, T dflt) { try { return f(); } catch { return dflt; } }
    }
}
