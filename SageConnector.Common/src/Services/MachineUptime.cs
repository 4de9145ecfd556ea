using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// Records when the machine was on, so the agent can learn when it is usually
/// switched on and off, and decides when an owed full reconciliation may run.
/// </summary>
public sealed class MachineUptime
{
    /// <summary>A gap between heartbeats longer than this means the machine was off.</summary>
    public static readonly TimeSpan GapThatMeansOff = TimeSpan.FromMinutes(20);

    /// <summary>An off period at least this long counts as a switch-off when learning.</summary>
    public static readonly TimeSpan LongOff = TimeSpan.FromHours(2);

    /// <summary>How much history the agent keeps.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);

    /// <summary>How long after switch-on, or before the usual switch-off, an owed reconciliation may run.</summary>
    public static readonly TimeSpan EdgeLength = TimeSpan.FromMinutes(30);

    /// <summary>How recent the boot time has to be to anchor a span.</summary>
    public static readonly TimeSpan BootTrust = TimeSpan.FromMinutes(30);

    /// <summary>How many switch-offs must be seen before a time is learned.</summary>
    public const int MinEventsToLearn = 3;

    private readonly object _lock = new object();
    private readonly List<UptimeSpan> _spans = new List<UptimeSpan>();
    private readonly Func<DateTime, DateTime> _toLocal;
    private DateTime? _lastFullReconUtc;

    public MachineUptime(Func<DateTime, DateTime>? toLocal = null)
    {
        // By default this gives the machine's local wall-clock time with Unspecified kind; a
        // caller can pass a different conversion instead.
        _toLocal = toLocal ?? (utc => DateTime.SpecifyKind(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified));
    }

    /// <summary>Copies the timings into a snapshot.</summary>
    public MachineUptimeState Export()
    {
        lock (_lock)
        {
            return new MachineUptimeState
            {
                Spans = _spans.Select(s => new UptimeSpan { StartUtc = s.StartUtc, EndUtc = s.EndUtc }).ToList(),
                LastFullReconUtc = _lastFullReconUtc
            };
        }
    }

    /// <summary>Replaces the in-memory timings with a copy of a snapshot.</summary>
    public void Import(MachineUptimeState? state)
    {
        if (state == null)
        {
            // A null snapshot leaves the current state untouched.
            return;
        }

        lock (_lock)
        {
            _spans.Clear();
            // Drops spans whose end is before their start and sorts by start, because Touch and
            // LastOffUtc treat the last element as the latest.
            foreach (UptimeSpan s in state.Spans.Where(s => s.EndUtc >= s.StartUtc).OrderBy(s => s.StartUtc))
            {
                // A DateTime with Unspecified kind is taken to already be UTC.
                _spans.Add(new UptimeSpan { StartUtc = Utc(s.StartUtc), EndUtc = Utc(s.EndUtc) });
            }

            _lastFullReconUtc = state.LastFullReconUtc == null ? (DateTime?)null : Utc(state.LastFullReconUtc.Value);
        }
    }

    /// <summary>When the last full reconciliation completed, UTC.</summary>
    public DateTime? LastFullReconUtc
    {
        get { lock (_lock) { return _lastFullReconUtc; } }
    }

    /// <summary>The observations, for the log.</summary>
    public IReadOnlyList<UptimeSpan> Spans
    {
        get { lock (_lock) { return _spans.Select(s => new UptimeSpan { StartUtc = s.StartUtc, EndUtc = s.EndUtc }).ToList(); } }
    }

    /// <summary>
    /// Records that the machine was on at <paramref name="nowUtc"/>, the boot time
    /// anchoring a new span when it is trustworthy (else the span starts now).
    /// </summary>
    public bool Touch(DateTime nowUtc, DateTime? bootUtc = null)
    {
        lock (_lock)
        {
            UptimeSpan? run = _spans.Count == 0 ? null : _spans[_spans.Count - 1];
            bool startedNow = false;
            // A gap longer than GapThatMeansOff since the last heartbeat starts a new span;
            // anything shorter extends the current one.
            if (run == null || nowUtc - run.EndUtc > GapThatMeansOff)
            {
                // The boot time must not be in the future and must be no more than BootTrust old;
                // otherwise the new span starts at nowUtc.
                bool trusted = bootUtc.HasValue && bootUtc.Value <= nowUtc && nowUtc - bootUtc.Value <= BootTrust;
                DateTime start = nowUtc;
                // The boot time is used only if it falls after the previous span ended, so spans
                // never overlap.
                if (trusted && (run == null || bootUtc!.Value > run.EndUtc))
                {
                    start = bootUtc!.Value;
                }

                _spans.Add(new UptimeSpan { StartUtc = start, EndUtc = nowUtc });
                startedNow = true;
            }
            else if (nowUtc > run.EndUtc)
            {
                // Only moves the end forward, so an earlier nowUtc never shrinks the span.
                run.EndUtc = nowUtc;
            }

            DateTime cutoff = nowUtc - KeepFor;
            // Drops spans that ended more than KeepFor ago. The current span always ends at or
            // after nowUtc - KeepFor here, so it survives.
            _spans.RemoveAll(s => s.EndUtc < cutoff);
            return startedNow;
        }
    }

    public void RecordFullReconCompleted(DateTime nowUtc)
    {
        lock (_lock)
        {
            _lastFullReconUtc = nowUtc;
        }
    }

    /// <summary>When the machine came on for the run it is in now, UTC.</summary>
    public DateTime? UpSinceUtc
    {
        get
        {
            lock (_lock)
            {
                return _spans.Count == 0 ? (DateTime?)null : _spans[_spans.Count - 1].StartUtc;
            }
        }
    }

    /// <summary>When the run before the present one ended, UTC.</summary>
    public DateTime? LastOffUtc
    {
        get
        {
            lock (_lock)
            {
                // Needs at least two spans, since the last span is the current run.
                return _spans.Count <= 1 ? (DateTime?)null : _spans[_spans.Count - 2].EndUtc;
            }
        }
    }

    /// <summary>How far back the history reaches, in whole days from now.</summary>
    public int HistoryDays(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Whole days rounded down. For example, 3.9 days gives 3.
            return _spans.Count == 0 ? 0 : (int)Math.Floor((nowUtc - _spans[0].StartUtc).TotalDays);
        }
    }

    /// <summary>
    /// The till's on-window (median switch-on, median switch-off) as local times,
    /// each null until <see cref="MinEventsToLearn"/> switch-offs have been seen.
    /// </summary>
    public (TimeSpan? SwitchOn, TimeSpan? SwitchOff) Learn()
    {
        lock (_lock)
        {
            List<double> onMinutes = new List<double>();
            List<double> offMinutes = new List<double>();
            for (int i = 1; i < _spans.Count; i++)
            {
                DateTime onEnd = _spans[i - 1].EndUtc;
                DateTime onStart = _spans[i].StartUtc;
                // Gaps shorter than LongOff are not treated as a switch-off, so they teach neither
                // time.
                if (onStart - onEnd < LongOff)
                {
                    continue;
                }

                double offLocal = _toLocal(onEnd).TimeOfDay.TotalMinutes;
                // Switch-offs before noon get 1440 added, so one just after midnight sorts after
                // late-evening ones instead of before them. For example, 00:30 becomes 1470 and
                // lands after 23:00 (1380).
                offMinutes.Add(offLocal < 720.0 ? offLocal + 1440.0 : offLocal);
                double onLocal = _toLocal(onStart).TimeOfDay.TotalMinutes;
                // Switch-ons at or after 18:00 get 1440 subtracted, so an evening start sorts
                // before morning ones. For example, 19:00 becomes -300.
                onMinutes.Add(onLocal >= 1080.0 ? onLocal - 1440.0 : onLocal);
            }

            return (Median(onMinutes), Median(offMinutes));
        }
    }

    private static TimeSpan? Median(List<double> minutes)
    {
        // Fewer than MinEventsToLearn values give null. Sorting in place is harmless because the
        // lists are local to Learn.
        if (minutes.Count < MinEventsToLearn)
        {
            return null;
        }

        minutes.Sort();
        int n = minutes.Count;
        double value = n % 2 == 1 ? minutes[n / 2] : (minutes[(n / 2) - 1] + minutes[n / 2]) / 2.0;
        // Rounds to whole minutes and wraps back into 0..1439, undoing the shifts above. For
        // example, 1470 becomes 30 (00:30) and -300 becomes 1140 (19:00).
        value = (Math.Round(value) % 1440.0 + 1440.0) % 1440.0;
        return TimeSpan.FromMinutes(value);
    }

    /// <summary>One line for the log: what has been learned, or that nothing has yet.</summary>
    public string Describe(DateTime nowUtc)
    {
        (TimeSpan? switchOn, TimeSpan? switchOff) = Learn();
        if (switchOn.HasValue && switchOff.HasValue)
        {
            return "usually on from ~" + Hm(switchOn.Value) + " to ~" + Hm(switchOff.Value);
        }

        if (switchOn.HasValue)
        {
            return "usually on from ~" + Hm(switchOn.Value);
        }

        if (switchOff.HasValue)
        {
            return "usually off from ~" + Hm(switchOff.Value);
        }

        // If no switch-off has been learned but the history spans at least MinEventsToLearn days,
        // the machine is reported as always on.
        if (HistoryDays(nowUtc) < MinEventsToLearn)
        {
            return "still learning when it is on";
        }

        return "on all the time";
    }

    public static string Hm(TimeSpan t)
    {
        // Hours wrap at 24. For example, 25:10 prints as "01:10".
        return ((int)t.TotalHours % 24).ToString("00") + ":" + t.Minutes.ToString("00");
    }

    /// <summary>Decides whether a full reconciliation may run now, and why.</summary>
    public ReconDecision Decide(DateTime nowUtc, TimeWindow window, bool nightlyOnly)
    {
        if (!nightlyOnly)
        {
            return new ReconDecision(ReconTiming.AnyTime, "night only is off");
        }

        DateTime now = _toLocal(nowUtc);
        if (window.Contains(now))
        {
            return new ReconDecision(ReconTiming.InWindow, $"inside the window {window}");
        }

        // Finds the most recent window opening at or before now. For example, with a 22:00 window
        // start and now at 09:00, today's 22:00 is still ahead, so yesterday 22:00 is used.
        DateTime start = now.Date + window.Start;
        if (start > now)
        {
            start = start.AddDays(-1);
        }

        // A window that crosses midnight has a negative length and gets a day added. For example,
        // 22:00-06:00 gives -16 h + 24 h = 8 h. Equal start and end give 24 h.
        TimeSpan length = window.End - window.Start;
        if (length <= TimeSpan.Zero)
        {
            length += TimeSpan.FromDays(1);
        }

        DateTime end = start + length;
        lock (_lock)
        {
            if (_lastFullReconUtc.HasValue && _toLocal(_lastFullReconUtc.Value) >= start)
            {
                return new ReconDecision(ReconTiming.NotOwed, "a full reconciliation completed since the last window opened");
            }

            // If the history begins after the window opened, the on-time during it cannot be
            // judged.
            if (_spans.Count == 0 || _toLocal(_spans[0].StartUtc) > start)
            {
                return new ReconDecision(ReconTiming.NoHistory, "no uptime history from before the last window: waiting for the window");
            }

            TimeSpan onDuring = TimeSpan.Zero;
            foreach (UptimeSpan span in _spans)
            {
                DateTime spanStart = _toLocal(span.StartUtc);
                DateTime spanEnd = _toLocal(span.EndUtc);
                // Clips each span to [start, end] so only on-time inside the last window is
                // counted.
                if (spanStart < start)
                {
                    spanStart = start;
                }

                if (spanEnd > end)
                {
                    spanEnd = end;
                }

                if (spanEnd > spanStart)
                {
                    onDuring += spanEnd - spanStart;
                }
            }

            // If the machine was on for at least half the window, the reconciliation is treated as
            // not owed. For example, 4 h on in an 8 h window counts as not owed.
            if (onDuring.TotalMinutes * 2.0 >= length.TotalMinutes)
            {
                return new ReconDecision(ReconTiming.NotOwed, $"the machine was on for {onDuring.TotalHours:0.#} h of the last window: waiting for the next one");
            }

            string owedBecause = $"the machine was off for the last window ({Hm(start.TimeOfDay)}-{Hm(end.TimeOfDay)}, " + $"on {onDuring.TotalMinutes:0} min of it) and no full reconciliation has completed since";
            DateTime walkIn = _spans[_spans.Count - 1].StartUtc;
            // Both values are UTC. The >= zero check leaves out a span whose start lies after
            // nowUtc.
            if (nowUtc - walkIn >= TimeSpan.Zero && nowUtc - walkIn < EdgeLength)
            {
                return new ReconDecision(ReconTiming.MorningEdge, $"{owedBecause}: running it in the first {EdgeLength.TotalMinutes:0} min after the machine came on at {Hm(_toLocal(walkIn).TimeOfDay)}");
            }

            // Learn takes _lock again, which works because a C# lock is re-entrant on the same
            // thread.
            TimeSpan? switchOff = Learn().SwitchOff;
            if (switchOff.HasValue)
            {
                // Moves the learned switch-off to its next occurrence at or after now.
                DateTime off = now.Date + switchOff.Value;
                if (off < now)
                {
                    off = off.AddDays(1);
                }

                if (off - now <= EdgeLength && off > now)
                {
                    return new ReconDecision(ReconTiming.EveningEdge, $"{owedBecause}: running it in the {EdgeLength.TotalMinutes:0} min before the usual switch-off (~{Hm(switchOff.Value)})");
                }
            }

            return new ReconDecision(ReconTiming.OwedWaiting, owedBecause + "; waiting for " + (switchOff.HasValue ? $"the {EdgeLength.TotalMinutes:0} min before the usual switch-off (~" + Hm(switchOff.Value) + ") or the window" : "the window (no usual switch-off learned yet)"));
        }
    }

    private static DateTime Utc(DateTime t)
    {
        if (t.Kind == DateTimeKind.Utc)
        {
            return t;
        }

        return t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
    }
}

/// <summary>
/// Lets one Sage ODBC read run at a time; re-entrant within the same async flow.
/// </summary>
public static class OdbcGate
{
    /// <summary>How long to wait for another read to finish.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(15);

    private static readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
    private static readonly AsyncLocal<int> Depth = new AsyncLocal<int>();

    public static ILogger? Logger { get; set; }

    /// <summary>
    /// A snapshot only; it can change right after it is read.
    /// </summary>
    public static bool IsHeld => Gate.CurrentCount == 0;

    /// <summary>Holds the gate until the returned releaser is disposed; waits at most <see cref="Timeout"/> before throwing <see cref="TimeoutException"/>.</summary>
    public static IDisposable Enter()
    {
        // Depth is AsyncLocal, so a nested Enter in the same async flow only counts up instead of
        // waiting on a semaphore it already holds.
        if (Depth.Value > 0)
        {
            Depth.Value += 1;
            return new OdbcGate.Releaser(reentrant: true);
        }

        DateTime started = DateTime.UtcNow;
        // Blocks the calling thread for up to Timeout.
        if (!Gate.Wait(Timeout))
        {
            throw new TimeoutException($"Another Sage ODBC read held the connection for {Timeout.TotalMinutes:0} minutes.");
        }

        TimeSpan waited = DateTime.UtcNow - started;
        if (waited > TimeSpan.FromSeconds(2))
        {
            Logger?.LogInformation("Waited {Seconds:0.0}s for another Sage ODBC read to finish", waited.TotalSeconds);
        }

        Depth.Value = 1;
        return new OdbcGate.Releaser(reentrant: false);
    }

    private sealed class Releaser : IDisposable
    {
        private readonly bool _reentrant;
        private int _disposed;

        public Releaser(bool reentrant)
        {
            _reentrant = reentrant;
        }

        public void Dispose()
        {
            // Disposing a second time does nothing, so the semaphore is never released twice.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            Depth.Value = Math.Max(0, Depth.Value - 1);
            if (!_reentrant)
            {
                // Only the outermost releaser frees the gate.
                Gate.Release();
            }
        }
    }
}
