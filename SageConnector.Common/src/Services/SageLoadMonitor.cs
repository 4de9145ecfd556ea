using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace SageConnector.Common.Services;

/// <summary>
/// Watches how fast Sage calls return and backs the service off when Sage is visibly busy.
///
/// Two signals say Sage is in the middle of something else:
///
///   1. The error says so. <see cref="BusySignatures"/> lists what a busy or locked Sage reports;
///      any other transport failure is counted but does not trigger a backoff.
///   2. The calls get slower. A probe is "slow" when it exceeds <see cref="SlowFactor"/> times the
///      p50 of recent quiet calls of the same type, or the absolute floor <see cref="SlowAbsoluteMs"/>.
///      Only quiet samples feed the baseline, so slow calls cannot drag it upwards.
///
/// Backoffs escalate from <see cref="FirstBackoff"/> up to <see cref="MaxBackoff"/>, and a quiet
/// spell of <see cref="StreakResetAfter"/> resets the escalation.
///
/// Pure state and no I/O: the clock is injected, and hourly history is exported/imported rather
/// than written here.
/// </summary>
public sealed class SageLoadMonitor {
    /// <summary>The call type whose latency is read for load.</summary>
    public const string Probe = "probe";

    public const string PriceRead = "price_read";

    public const string Sentinel = "sentinel";

    /// <summary>Baselines are medians over this window, so one lucky or unlucky probe cannot set the line.</summary>
    public TimeSpan BaselineWindow { get; set; } = TimeSpan.FromHours(2);

    /// <summary>No baseline until this many quiet samples exist — warming up is not evidence Sage is busy.</summary>
    public int MinBaselineSamples { get; set; } = 5;

    /// <summary>Reads of fewer rows than this are left out of the hourly rate, where the timing is mostly jitter.</summary>
    public int MinRowsForRate { get; set; } = 500;

    // --- detection thresholds ---

    public double SlowFactor { get; set; } = 3.0;

    /// <summary>Absolute floor. A call slower than this is slow whatever the baseline says.</summary>
    public double SlowAbsoluteMs { get; set; } = 1000;

    // --- backoff parameters ---

    public TimeSpan FirstBackoff { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan MaxBackoff { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>A quiet gap at least this long restarts the escalation at <see cref="FirstBackoff"/>.</summary>
    public TimeSpan StreakResetAfter { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>
    /// Slow probes in a row before we back off. A busy error backs off on its own; latency needs a
    /// streak so one transient slow call cannot idle the service.
    /// </summary>
    public int SlowProbesToBackOff { get; set; } = 2;

    /// <summary>How long after a slow probe the confirming probe should be taken.</summary>
    public TimeSpan ConfirmProbeAfter { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long a slow streak survives without being confirmed. Past this the streak is stale and the
    /// next slow probe starts a fresh streak rather than backing off.
    /// </summary>
    public TimeSpan SlowStreakExpiresAfter { get; set; } = TimeSpan.FromMinutes(5);

    // --- switch ---

    public bool BackoffEnabled { get; set; } = true;

    // --- persistence ---

    /// <summary>
    /// How many hours of history are retained. One row per hour, so 168 is a week; older hours are
    /// dropped (see <see cref="ImportHours"/>).
    /// </summary>
    public int MaxPendingHours { get; set; } = 168;

    readonly object _lock = new();
    readonly Dictionary<string, List<(DateTime at, double ms)>> _quiet = new(StringComparer.Ordinal);
    readonly SortedDictionary<DateTime, HourBucket> _hours = new();
    /// <summary>
    /// MinValue means no backoff has ever started, so every comparison with the clock reads as not
    /// backing off.
    /// </summary>
    DateTime _backoffUntil = DateTime.MinValue;
    DateTime _lastBackoffStart = DateTime.MinValue;
    DateTime _lastSlowProbe = DateTime.MinValue;
    int _streak;
    int _slowInARow;
    Backoff _unannounced;
    long _busyErrors;

    public SageLoadMonitor(Func<DateTime> utcNow = null) => _utcNow = utcNow ?? (() => DateTime.UtcNow);
    readonly Func<DateTime> _utcNow;

    /// <summary>Process-wide instance.</summary>
    public static SageLoadMonitor Shared { get; } = new();

    /// <summary>
    /// Turning BackoffEnabled off ends a hold in force at once. Turning it back on restores the
    /// hold if _backoffUntil is still ahead.
    /// </summary>
    public bool IsBackingOff { get { lock (_lock) return BackoffEnabled && _utcNow() < _backoffUntil; } }

    /// <summary>
    /// True when a slow probe is waiting to be confirmed, no backoff is in force, and the streak is
    /// still fresh enough for a second probe to matter.
    /// </summary>
    public bool ConfirmProbeDue {
        get {
            lock (_lock) {
                var now = _utcNow();
                return BackoffEnabled && _slowInARow > 0 && now >= _backoffUntil && now - _lastSlowProbe <= SlowStreakExpiresAfter;
            }
        }
    }

    /// <summary>
    /// The end of the current or most recent backoff, or <see cref="DateTime.MinValue"/> if there has never been one.
    /// </summary>
    public DateTime BackoffUntilUtc { get { lock (_lock) return _backoffUntil; } }

    /// <summary>How many errors read as "Sage is busy" since start. Diagnostic only.</summary>
    public long BusyErrorCount => Interlocked.Read(ref _busyErrors);

    /// <summary>Every Sage "I'm busy" signature we have seen, matched case-insensitively as whole words.</summary>
    public static readonly string[] BusySignatures = new[] { "in use", "locked", "Waiting to open file", "Internal deadlock", "Access denied" };

    /// <summary>
    /// Regex.Escape turns each space into "\ ", which becomes \s+, so "Waiting  to\nopen file"
    /// still matches. The \b on both ends stops "unlocked" or "blocked" from reading as "locked".
    /// </summary>
    static readonly Regex BusyPattern = new(@"\b(?:" + string.Join("|", BusySignatures.Select(s => Regex.Escape(s).Replace(@"\ ", @"\s+"))) + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Does an error text read as "Sage is busy"?</summary>
    public static bool IsBusySignature(string text) => !string.IsNullOrEmpty(text) && BusyPattern.IsMatch(text);

    /// <summary>The p50 latency of quiet calls of this type, or null while there is not yet enough quiet evidence to judge.</summary>
    public double? Baseline(string callType = Probe) { lock (_lock) return BaselineLocked(callType, _utcNow()); }

    /// <summary>
    /// True if a call of this latency should be read as "Sage is busy": slower than N times the
    /// baseline, or past the absolute floor. A null or non-positive baseline is no baseline at all, so
    /// only the floor applies.
    /// </summary>
    public bool IsSlow(double ms, double? baseline) => ms > SlowAbsoluteMs
        || (baseline is double b && b > 0 && ms > b * SlowFactor);

    /// <summary>
    /// Record a probe and judge it. Slow probes stay out of the baseline, and a streak of
    /// <see cref="SlowProbesToBackOff"/> of them starts a backoff. Returns the backoff it began, or null.
    /// </summary>
    public SageLoadMonitor.Backoff RecordProbe(double ms) => RecordTimed(Probe, ms, triggers: true);

    /// <summary>
    /// Record a probe that is still waiting after <paramref name="ms"/> milliseconds. The stall is kept
    /// in the hour's probes and starts a backoff straight away.
    /// </summary>
    public SageLoadMonitor.Backoff RecordStalledProbe(double ms) {
        if (ms < 0 || double.IsNaN(ms)) return null;
        lock (_lock) {
            var now = _utcNow();
            // Only the hourly bucket sees the stall. It never enters the quiet list, so the
            // baseline is unaffected.
            BucketLocked(now).Probes.Add(ms); // the hour's record of the stall, quiet or not
            // Cleared here as well, because StartBackoffLocked returns early when backoff is
            // disabled or already in force and then leaves the streak alone.
            _slowInARow = 0;
            return StartBackoffLocked(now,
                d => $"Sage busy: backing off {d} min (probe still waiting after {ms / 1000.0:0} s)");
        }
    }

    /// <summary>
    /// Record a call of any type so a later slow one has a yardstick. Only quiet samples touch the
    /// baseline, so it cannot be dragged up by the very calls it is judging.
    /// </summary>
    public void RecordCall(string callType, double ms) => RecordTimed(callType, ms, triggers: false);

    SageLoadMonitor.Backoff RecordTimed(string callType, double ms, bool triggers) {
        if (ms < 0 || double.IsNaN(ms)) return null;
        lock (_lock) {
            var now = _utcNow();
            // Read before this sample is added, so a call is never judged against itself.
            var baseline = BaselineLocked(callType, now);
            bool slow = IsSlow(ms, baseline);
            if (callType == Probe) BucketLocked(now).Probes.Add(ms); // recorded whether or not it triggers
            if (!slow) {
                if (!_quiet.TryGetValue(callType, out var samples)) _quiet[callType] = samples = new();
                samples.Add((now, ms));
                PruneLocked(samples, now);
            }
            // Other call types stop here. They feed their own baseline but never touch the streak
            // or start a backoff.
            if (!triggers) return null;
            if (!slow) { _slowInARow = 0; return null; }   // quiet → the streak is over
            if (_slowInARow > 0 && now - _lastSlowProbe > SlowStreakExpiresAfter)
                _slowInARow = 0;                           // stale streak: start afresh
            _slowInARow++;
            _lastSlowProbe = now;
            // With the default of 2, the first slow probe only arms the streak and makes
            // ConfirmProbeDue true; the second one backs off.
            if (_slowInARow < SlowProbesToBackOff) return null;
            // Copied because StartBackoffLocked clears _slowInARow before it builds the message,
            // so the lambda would otherwise report 0 slow probes.
            int inARow = _slowInARow;
            return StartBackoffLocked(now, d => baseline is double b && b > 0
                ? $"Sage busy: backing off {d} min ({inARow} slow probes in a row, the last {ms:0} ms vs baseline {b:0} ms)"
                : $"Sage busy: backing off {d} min ({inARow} slow probes in a row, the last {ms:0} ms, over {SlowAbsoluteMs:0} ms, no baseline yet)");
        }
    }

    /// <summary>
    /// Feed an error text to the detector. Every error is counted for the hour; one that reads as a
    /// busy Sage starts a backoff, which is returned (or null).
    /// </summary>
    public SageLoadMonitor.Backoff RecordError(string message) {
        // Blank messages are dropped before counting, so they never reach the hour's Errors.
        if (string.IsNullOrWhiteSpace(message)) return null;
        lock (_lock) {
            var now = _utcNow();
            BucketLocked(now).Errors++;                      // every failure counts, busy or not
            if (!IsBusySignature(message)) return null;      // not a busy Sage
            // Interlocked even under the lock, because BusyErrorCount reads the counter without
            // taking the lock.
            Interlocked.Increment(ref _busyErrors);
            // Flattened to one line and cut to 120 characters plus "…", so long or multi-line Sage
            // text still yields a one-line message.
            var said = message.Trim().Replace('\r', ' ').Replace('\n', ' ');
            if (said.Length > 120) said = said[..120] + "…";
            return StartBackoffLocked(now, d => $"Sage busy: backing off {d} min (Sage said: {said})");
        }
    }

    /// <summary>The latest backoff not yet announced. Returns null after the first read.</summary>
    public SageLoadMonitor.Backoff TakeAnnouncement() {
        // Swapped under the lock so each backoff is handed out once. A newer backoff replaces one
        // that nobody took.
        lock (_lock) { var b = _unannounced; _unannounced = null; return b; }
    }

    SageLoadMonitor.Backoff StartBackoffLocked(DateTime now, Func<int, string> message) {
        if (!BackoffEnabled) return null;
        // A trigger during a hold neither extends it nor advances the escalation, and it is not
        // counted in the hour's backoffs.
        if (now < _backoffUntil) return null;                // a hold is already in force — keep it
        // The gap is measured from the previous backoff's start, not its end. With the defaults, a
        // backoff that starts 50 minutes after the last one began still escalates.
        if (_lastBackoffStart == DateTime.MinValue || now - _lastBackoffStart > StreakResetAfter)
            _streak = 0;                                     // a quiet spell forgives the escalation
        // With the defaults the holds run 10, 20, 30, 30… minutes. Streak 0 gives 10, streak 2
        // gives 30, and every later one is capped at 30.
        var hold = TimeSpan.FromMinutes(
            Math.Min(FirstBackoff.TotalMinutes * (_streak + 1), MaxBackoff.TotalMinutes));
        _streak++;
        _slowInARow = 0;
        _backoffUntil = now + hold;
        _lastBackoffStart = now;
        BucketLocked(now).Backoffs++;
        var b = new Backoff(hold, _backoffUntil, message((int)Math.Round(hold.TotalMinutes)));
        _unannounced = b;
        return b;
    }

    /// <summary>A backoff that was started: how long, until when, and why.</summary>
    public sealed record Backoff(TimeSpan Duration, DateTime Until, string Message);

    // The p50 of the live window: a call type never seen, or data too thin to mean anything, has no
    // baseline rather than a wrong one. Entries older than the window are discarded here.
    double? BaselineLocked(string callType, DateTime now) {
        if (!_quiet.TryGetValue(callType, out var list)) return null;
        // Pruned before counting, so stale samples cannot make up MinBaselineSamples.
        PruneLocked(list, now);
        if (list.Count < MinBaselineSamples) return null;
        return Percentile(list.Select(x => x.ms).ToList(), 50);
    }

    /// <summary>
    /// Relies on samples being appended in clock order, so everything stale sits at the front. A
    /// sample exactly at the cutoff is kept.
    /// </summary>
    void PruneLocked(List<(DateTime at, double ms)> list, DateTime now) {
        var cutoff = now - BaselineWindow;
        int i = 0;
        while (i < list.Count && list[i].at < cutoff) i++;
        if (i > 0) list.RemoveRange(0, i);
    }

    // --- hourly history ---

    sealed class HourBucket {
        public List<double> Probes { get; } = new();
        public long Rows;
        public double ReadSeconds;
        public int Backoffs, Errors;
    }

    HourBucket BucketLocked(DateTime now) {
        var hour = HourStart(now);
        if (!_hours.TryGetValue(hour, out var b)) {
            // SortedDictionary keeps hours ascending, so Keys.First() is the oldest hour and goes
            // first once more than MaxPendingHours are held.
            _hours[hour] = b = new HourBucket();
            while (_hours.Count > MaxPendingHours) _hours.Remove(_hours.Keys.First());
        }
        return b;
    }

    /// <summary>Record a read of <paramref name="rows"/> rows for the hourly rate. Ignored below <see cref="MinRowsForRate"/>.</summary>
    public void RecordRows(string section, int rows, double ms) {
        if (rows < MinRowsForRate || ms <= 0) return;
        lock (_lock) { var b = BucketLocked(_utcNow()); b.Rows += rows; b.ReadSeconds += ms / 1000.0; }
    }

    /// <summary>Summary of one hour.</summary>
    public sealed record HourSample(DateTime HourStartUtc, double? ProbeP50Ms, double? ProbeP90Ms,
        int ProbeCount, double? RowsPerSecond, long Rows, int Backoffs, int Errors);

    static HourSample ToSample(DateTime hour, HourBucket b) {
        // An hour without probes reports null quantiles rather than 0. The rate is null when no
        // read time was recorded; 12,000 rows over 8 s gives 1,500 rows/s.
        double? p50 = b.Probes.Count == 0 ? null : Percentile(b.Probes, 50);
        double? p90 = b.Probes.Count == 0 ? null : Percentile(b.Probes, 90);
        double? rate = b.ReadSeconds > 0 ? b.Rows / b.ReadSeconds : null;
        return new HourSample(hour, Round(p50), Round(p90), b.Probes.Count, Round(rate), b.Rows, b.Backoffs, b.Errors);
    }

    static double? Round(double? v) => v == null ? null : Math.Round(v.Value, 1);

    /// <summary>
    /// Truncates to the hour and stamps the result as UTC without converting it, so callers must
    /// pass a UTC value; 14:37:52 becomes 14:00:00.
    /// </summary>
    public static DateTime HourStart(DateTime utc) => new(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc);

    /// <summary>Hours that have rolled over, destructively — each is handed over exactly once.</summary>
    public List<HourSample> TakeCompletedHours() {
        lock (_lock) {
            var current = HourStart(_utcNow());
            // Hours before the current one are complete. The keys are materialised first because
            // the loop removes from _hours.
            var done = _hours.Keys.Where(h => h < current).ToList();
            var samples = new List<HourSample>(done.Count);
            foreach (var h in done) { samples.Add(ToSample(h, _hours[h])); _hours.Remove(h); }
            return samples;
        }
    }

    /// <summary>The current, possibly-partial hour, without consuming anything.</summary>
    public HourSample CurrentHour() {
        lock (_lock) {
            var h = HourStart(_utcNow());
            // An hour with no activity yields an empty sample without creating a bucket.
            return _hours.TryGetValue(h, out var b) ? ToSample(h, b)
                : new HourSample(h, null, null, 0, null, 0, 0, 0);
        }
    }

    /// <summary>
    /// Every retained hour's raw evidence. Raw probes rather than quantiles, so hours can be merged
    /// without weighting medians as if they had equal sample counts.
    /// </summary>
    public List<HourState> ExportHours() {
        // The probe lists are copied with ToList, so exported rows do not share lists with the
        // live buckets.
        lock (_lock) return _hours.Select(kv => new HourState {
            HourStartUtc = kv.Key,
            Probes = kv.Value.Probes.ToList(),
            Rows = kv.Value.Rows,
            ReadSeconds = kv.Value.ReadSeconds,
            Backoffs = kv.Value.Backoffs,
            Errors = kv.Value.Errors,
        }).ToList();
    }

    /// <summary>
    /// Fold exported hours back in. Anything in the future (a clock that stepped backwards) and anything
    /// older than <see cref="MaxPendingHours"/> is discarded. Returns how many hours were kept.
    /// </summary>
    public int ImportHours(IEnumerable<HourState> hours) {
        if (hours == null) return 0;
        lock (_lock) {
            var now = HourStart(_utcNow());
            // With the default of 168 this keeps the current hour and the 167 before it. An hour
            // exactly 168 back is dropped.
            var floor = now.AddHours(-MaxPendingHours);
            int kept = 0;
            foreach (var h in hours) {
                if (h == null) continue;
                // SpecifyKind relabels rather than converts, since a round-tripped value may come
                // back as Unspecified. HourStart then snaps it to its hour.
                var at = HourStart(DateTime.SpecifyKind(h.HourStartUtc, DateTimeKind.Utc));
                if (at > now || at <= floor) continue; // future, or too old
                // Merging adds to whatever the hour already holds, so importing the same export
                // twice counts it twice. Negative counts are clamped to zero and a null probe list
                // counts as empty.
                if (!_hours.TryGetValue(at, out var b)) _hours[at] = b = new HourBucket();
                b.Probes.AddRange(h.Probes ?? new List<double>());
                b.Rows += Math.Max(0, h.Rows);
                b.ReadSeconds += Math.Max(0, h.ReadSeconds);
                b.Backoffs += Math.Max(0, h.Backoffs);
                b.Errors += Math.Max(0, h.Errors);
                kept++;
            }
            while (_hours.Count > MaxPendingHours) _hours.Remove(_hours.Keys.First());
            return kept;
        }
    }

    /// <summary>The exported form of an hour.</summary>
    public sealed class HourState {
        public DateTime HourStartUtc { get; set; }
        public List<double> Probes { get; set; } = new();
        public long Rows { get; set; }
        public double ReadSeconds { get; set; }
        public int Backoffs { get; set; }
        public int Errors { get; set; }
    }

    /// <summary>
    /// Linear interpolation between ranked values (the same convention as R's type 7, and numpy).
    /// </summary>
    public static double Percentile(IReadOnlyCollection<double> values, double p) {
        // Empty input throws, so callers check the count first and report null instead.
        if (values.Count == 0) throw new ArgumentException("no values", nameof(values));
        var v = values.OrderBy(x => x).ToArray();
        if (v.Length == 1) return v[0];
        // Five sorted values at p90 give rank 0.9 × 4 = 3.6, so the result is v[3] + 0.6 × (v[4] −
        // v[3]). At p50, four values give the midpoint of the second and third.
        double rank = p / 100.0 * (v.Length - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        return v[lo] + (v[hi] - v[lo]) * (rank - lo);
    }
}
