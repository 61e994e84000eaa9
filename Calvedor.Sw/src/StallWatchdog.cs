using System;
using System.Diagnostics;
using System.Threading;

namespace Calvedor.Sw
{
    /// <summary>Progress source the stall watchdog reads.</summary>
    public interface IProgressHeartbeat
    {
        long Count { get; }
        TimeSpan SinceLastBeat { get; }
        string LastItem { get; }
    }

    /// <summary>Counting heartbeat. Beat(item) per completed item, one UTC
    /// timestamp. Thread-safe.</summary>
    public sealed class ProgressHeartbeat : IProgressHeartbeat
    {
        private readonly object _gate = new object();
        private long _count;
        private long _lastBeatTicks;
        private string _lastItem = "";
        private readonly Func<DateTime> _now;

        public ProgressHeartbeat() : this(() => DateTime.UtcNow) { }

        public ProgressHeartbeat(Func<DateTime> now)
        {
            _now = now ?? throw new ArgumentNullException(nameof(now));
            // Construction counts as the first beat, so SinceLastBeat measures from creation until
            // the first real item arrives.
            _lastBeatTicks = _now().Ticks;
        }

        /// <summary>Notified outside the lock (count, item).</summary>
        public event Action<long, string> Progress;

        public void Beat(string item)
        {
            long count;
            lock (_gate)
            {
                count = ++_count;
                _lastBeatTicks = _now().Ticks;
                _lastItem = item ?? "";
            }
            // Runs outside the lock, so a handler can read Count without deadlocking. The count
            // passed is the one this Beat set, taken inside the lock.
            Progress?.Invoke(count, item ?? "");
        }

        public long Count { get { lock (_gate) return _count; } }

        public TimeSpan SinceLastBeat
        {
            // The stored ticks are read as UTC. An injected clock must return UTC as well, or the
            // gap is off by the local offset.
            get { lock (_gate) return _now() - new DateTime(_lastBeatTicks, DateTimeKind.Utc); }
        }

        public string LastItem { get { lock (_gate) return _lastItem; } }
    }

    public static class StallDecision
    {
        /// <summary>True only when (a) the heartbeat is silent for a window
        /// AND (b) the CAD process burned less than cpuEpsilon of CPU in that
        /// same window.
        ///
        /// Requiring both is what stops this firing on genuinely long, but
        /// progressing, work - a big sheet is legitimately slow without
        /// erroring.</summary>
        public static bool IsStalled(
            TimeSpan sinceLastBeat, TimeSpan limit,
            TimeSpan cadCpuDelta, TimeSpan cpuEpsilon)
        {
            // A zero or negative limit never reports a stall. This matches Start, which does not
            // run the thread in that case.
            if (limit <= TimeSpan.Zero) return false;
            if (sinceLastBeat < limit) return false;
            // The comparison is strict, so CPU exactly equal to epsilon still counts as idle.
            if (cadCpuDelta > cpuEpsilon) return false;
            return true;
        }
    }

    /// <summary>Settings for StallWatchdog.</summary>
    public sealed class StallWatchdogOptions
    {
        /// <summary>Silence after which a stall may be reported; zero or less
        /// turns the watchdog off.</summary>
        public TimeSpan Limit { get; set; }
        public string WorkName { get; set; } = "run";
        public string ThreadName { get; set; } = "calvedor-stall-watchdog";

        /// <summary>Below this much SOLIDWORKS CPU over the silent period,
        /// nothing is computing.</summary>
        public TimeSpan CpuEpsilon { get; set; } = TimeSpan.FromSeconds(2);
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>Cumulative CPU time of the CAD process; the watchdog
        /// only uses the difference between two reads.</summary>
        public Func<TimeSpan> CadCpu { get; set; } = SolidWorksCpu;

        /// <summary>Total CPU time of all running SOLIDWORKS processes;
        /// zero when none can be read.</summary>
        internal static TimeSpan SolidWorksCpu()
        {
            var total = TimeSpan.Zero;
            try
            {
                // All SOLIDWORKS processes are summed, so CPU used by another instance also counts
                // as work and can hide a stall.
                foreach (var p in Process.GetProcessesByName("SLDWORKS"))
                {
                    using (p)
                    {
                        // The process can exit between enumeration and read.
                        try { total += p.TotalProcessorTime; }
                        catch { /* exited */ }
                    }
                }
            }
            catch { /* 0 */ }
            return total;
        }

        /// <summary>True when this run attached to a SOLIDWORKS that was
        /// already running; the remedies differ.</summary>
        public bool Attached { get; set; }

        /// <summary>Remedy line shown when the run attached.</summary>
        public string AttachedRemedy { get; set; }

        /// <summary>Remedy line shown when the run launched SOLIDWORKS.</summary>
        public string LaunchedRemedy { get; set; }

        /// <summary>Extra line at the end of the alert, caller-specific.</summary>
        public string ExtraHint { get; set; }

        /// <summary>Receives the alert text; exceptions from it are ignored.</summary>
        public Action<string> OnStall { get; set; }

        /// <summary>End the whole app. Tests set it.</summary>
        public Action Terminate { get; set; }

        /// <summary>Process exit code on stall.</summary>
        public int ExitCode { get; set; } = 5;
    }

    /// <summary>Background stall watchdog on its own thread: when the
    /// heartbeat is silent for Limit and SOLIDWORKS used no more than
    /// CpuEpsilon of CPU meanwhile, it reports through OnStall and ends the
    /// app.</summary>
    public sealed class StallWatchdog : IDisposable
    {
        private readonly IProgressHeartbeat _heartbeat;
        private readonly StallWatchdogOptions _opt;
        private readonly Thread _thread;
        private volatile bool _stop;

        public StallWatchdog(IProgressHeartbeat heartbeat, StallWatchdogOptions options)
        {
            _heartbeat = heartbeat ?? throw new ArgumentNullException(nameof(heartbeat));
            _opt = options ?? throw new ArgumentNullException(nameof(options));
            if (_opt.CadCpu == null)
                throw new ArgumentException("CadCpu bos olamaz.", nameof(options));

            // As a background thread it never keeps the process alive after the main work ends.
            _thread = new Thread(Loop) { IsBackground = true, Name = _opt.ThreadName };
        }

        public void Start()
        {
            // Limit 0 turns it off.
            if (_opt.Limit <= TimeSpan.Zero) return;
            // Start may be called only once. A second call throws, because a Thread cannot be
            // restarted.
            _thread.Start();
        }

        // New progress resets the CPU baseline; otherwise StallDecision
        // decides on the silence and the CPU used since the last progress.
        internal bool Tick(ref long lastCount, ref TimeSpan cpuAtProgress, ref DateTime timeAtProgress, DateTime now)
        {
            var count = _heartbeat.Count;
            if (count != lastCount)
            {
                lastCount = count;
                cpuAtProgress = _opt.CadCpu();
                timeAtProgress = now;
                return false;
            }
            var since = _heartbeat.SinceLastBeat;
            var cpu = _opt.CadCpu() - cpuAtProgress;
            if (!StallDecision.IsStalled(since, _opt.Limit, cpu, _opt.CpuEpsilon)) return false;
            Stalled(since, now - timeAtProgress, cpu);
            return true;
        }

        private void Loop()
        {
            // The baseline is taken when the thread starts, so CPU time used before Start never
            // counts toward a stall.
            var lastCount = _heartbeat.Count;
            var cpuAtProgress = _opt.CadCpu();
            var timeAtProgress = DateTime.UtcNow;

            while (!_stop)
            {
                // Dispose sets only the flag and does not wake the thread. Stopping can therefore
                // take up to one PollInterval, and the check after the sleep keeps a late tick
                // from reporting.
                Thread.Sleep(_opt.PollInterval);
                if (_stop) return;
                // Tick returns true only after Stalled has run. The loop then ends, so an injected
                // Terminate that does not exit the process is still called just once.
                if (Tick(ref lastCount, ref cpuAtProgress, ref timeAtProgress, DateTime.UtcNow)) return;
            }
        }

        private void Stalled(TimeSpan age, TimeSpan window, TimeSpan cpuDelta)
        {
            // LastItem and Count are read again here and may differ from the values that triggered
            // the stall.
            var last = string.IsNullOrEmpty(_heartbeat.LastItem) ? "(none yet)" : _heartbeat.LastItem;
            var message =
                "STALLED: no progress for " + Fmt(age) +
                " and SOLIDWORKS used only " +
                cpuDelta.TotalSeconds.ToString("F0") + "s CPU in the last " + Fmt(window) + ".\n" +
                "  items processed: " + _heartbeat.Count + "\n" +
                "  last item      : " + last + "\n" +
                "  This " + _opt.WorkName + " is not progressing.\n" +
                (_opt.Attached
                    ? "  MOST LIKELY CAUSE: this run attached to a SOLIDWORKS that was already\n" +
                      "  open. That is the one condition under which stalls have been reproduced.\n" +
                      Line(_opt.AttachedRemedy)
                    : "  SOLIDWORKS was started by this run, so an attached-session stall is ruled\n" +
                      "  out.\n" + Line(_opt.LaunchedRemedy)) +
                (string.IsNullOrEmpty(_opt.ExtraHint) ? "" : "  " + _opt.ExtraHint);

            // A failing OnStall must not stop the termination that follows it.
            try { _opt.OnStall?.Invoke(message); }
            catch { }
            (_opt.Terminate ?? (() => Environment.Exit(_opt.ExitCode))).Invoke();
        }

        private static string Line(string remedy) =>
            string.IsNullOrEmpty(remedy) ? "" : "  " + remedy + "\n";

        private static string Fmt(TimeSpan t) =>
            t.TotalMinutes >= 1 ? t.TotalMinutes.ToString("F1") + " min" : t.TotalSeconds.ToString("F0") + " s";

        public void Dispose() => _stop = true;
    }
}
