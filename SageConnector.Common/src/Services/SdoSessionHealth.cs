using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// What to do about a Sage session that has stopped answering. The recovery is the same for every caller of a
/// guarded Sage method - close the session, log in again, go on - but the caller has to do it where Login and
/// Logout are not racing each other, which a guard wrapping the methods themselves cannot promise.
/// </summary>
public enum SdoSessionAction
{
    None,
    RestartSession,
    /// <summary>
    /// Too many restarts within the restart window; recovery gives up.
    /// </summary>
    GiveUp,
    /// <summary>The last restart was too recent; try again later.</summary>
    Wait
}

/// <summary>
/// What the health record keeps across a worker process ending. The restart counter in particular has to
/// survive: otherwise a worker spends each life rediscovering that the recovery has already used its restarts.
/// The service start this comes from is what a worker's recorded state is checked against, so a fresh service
/// doesn't inherit what the last one ran into.
/// </summary>
public sealed class SdoSessionState
{
    public string ServiceStarted { get; set; }
    public List<DateTime> Restarts { get; set; } = new();
    public bool GaveUp { get; set; }
    public bool GaveUpTold { get; set; }
    public int RetriesAfterGiveUp { get; set; }
    public bool Stopped { get; set; }
    public bool StoppedTold { get; set; }
    public int EpisodeRestarts { get; set; }
    public DateTime? EpisodeStartUtc { get; set; }
    /// <summary>
    /// When this service last told the operator about an episode, keyed by alert. Without it a worker that
    /// starts afresh would send the same alert again.
    /// </summary>
    public Dictionary<string, DateTime> LastAlertUtc { get; set; } = new();
}

/// <summary>
/// One per connector service. Tracks failures, probes and restarts of the Sage session, and decides when to
/// restart the session, when to give up, and when to stop recovery altogether.
/// </summary>
public sealed class SdoSessionHealth
{
    /// <summary>
    /// The failure count at which a probe is requested again, after the one at the first failure.
    /// </summary>
    public const int ProbeAgainAtFailure = 3;

    /// <summary>
    /// Restarts allowed within <see cref="RestartWindow"/> before recovery gives up.
    /// </summary>
    public const int MaxRestartsPerWindow = 3;

    /// <summary>
    /// Restarts still made after giving up before recovery stops; someone then has to start it again by hand.
    /// </summary>
    public const int MaxRetriesAfterGiveUp = 4;

    /// <summary>
    /// Logins tried within one restart.
    /// </summary>
    public const int ReloginAttempts = 2;

    /// <summary>
    /// These strings are also keys in the saved LastAlertUtc, so renaming one loses its alert
    /// history.
    /// </summary>
    public const string AlertGaveUp = "gave_up";
    public const string AlertStopped = "stopped";

    /// <summary>
    /// Wait before logging in again.
    /// </summary>
    public static readonly TimeSpan ReloginDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Minimum time between two restarts.
    /// </summary>
    public static readonly TimeSpan MinGapBetweenRestarts = TimeSpan.FromMinutes(10);

    /// <summary>How long a recorded restart counts towards <see cref="MaxRestartsPerWindow"/>.</summary>
    public static readonly TimeSpan RestartWindow = TimeSpan.FromHours(1);

    /// <summary>Shortest time before the same alert is owed again.</summary>
    public static readonly TimeSpan AlertRepeatGap = TimeSpan.FromHours(6);

    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Every field below is read and written only under this lock, including from the property
    /// getters.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<DateTime> _restarts = new();
    private readonly Dictionary<string, DateTime> _lastAlert = new(StringComparer.Ordinal);
    /// <summary>
    /// Failures since the streak was last cleared by a success, a good probe or a restart that
    /// logged in.
    /// </summary>
    private int _streak;
    private bool _probeFailed;
    private bool _restarting;
    private bool _gaveUp;
    private bool _gaveUpTold;
    private int _retriesAfterGiveUp;
    private bool _stopped;
    private bool _stoppedTold;
    private int _episodeRestarts;
    private DateTime? _episodeStart;
    private bool _recoveredAfterGiveUp;
    /// <summary>
    /// Set by changes worth saving; TakeDirty reads it and clears it.
    /// </summary>
    private bool _dirty;
    private string _hungStep;
    private DateTime? _hungSince;

    public SdoSessionHealth(Func<DateTime> clock = null) => _clock = clock ?? (() => DateTime.UtcNow);

    public int ConsecutiveFailures { get { lock (_lock) return _streak; } }

    /// <summary>
    /// Whether a restart is in progress.
    /// </summary>
    public bool Restarting { get { lock (_lock) return _restarting; } }
    public bool GaveUp { get { lock (_lock) return _gaveUp; } }
    public bool Stopped { get { lock (_lock) return _stopped; } }
    public int RetriesAfterGiveUp { get { lock (_lock) return _retriesAfterGiveUp; } }
    public int EpisodeRestarts { get { lock (_lock) return _episodeRestarts; } }
    public DateTime? EpisodeStartUtc { get { lock (_lock) return _episodeStart; } }
    public string HungStep { get { lock (_lock) return _hungStep; } }
    public DateTime? HungSinceUtc { get { lock (_lock) return _hungSince; } }

    /// <summary>
    /// Records that a Sage call hung. Later occurrences are not recorded until it is cleared, so the first one is
    /// what is reported. The start time is the one the caller captured before the call, when given.
    /// </summary>
    public bool RecordHung(string step, DateTime? callStartedUtc = null)
    {
        lock (_lock)
        {
            if (_hungStep != null) return false;
            _hungStep = string.IsNullOrWhiteSpace(step) ? "a Sage call" : step;
            _hungSince = callStartedUtc ?? _clock();
            // A hang counts as a failure and as a failed probe, so Decide can act on it without
            // waiting for a probe.
            _streak++;
            _probeFailed = true;
            return true;
        }
    }

    /// <summary>
    /// Clears the hung flag once the Sage call it was recorded around has completed. Only a call that succeeded
    /// (<paramref name="callSucceeded"/>) outside a restart also clears the failure streak.
    /// </summary>
    public void ClearHung(bool callSucceeded)
    {
        lock (_lock)
        {
            if (_hungStep == null) return;
            _hungStep = null;
            _hungSince = null;

            // During a restart a success leaves the streak alone; EndRestart decides whether it is
            // cleared.
            if (callSucceeded && !_restarting)
            {
                _streak = 0;
                _probeFailed = false;
            }
        }
    }

    /// <summary>
    /// Restart episodes still within the window.
    /// </summary>
    public IReadOnlyList<DateTime> RecentRestarts
    {
        get { lock (_lock) { Prune(); return _restarts.ToList(); } }
    }

    /// <summary>
    /// Counts toward <see cref="MaxRestartsPerWindow"/>.
    /// </summary>
    public int RestartsInLastHour { get { lock (_lock) { Prune(); return _restarts.Count; } } }

    /// <summary>
    /// Merges restart times recorded elsewhere into this record.
    /// </summary>
    public void LoadRestarts(IEnumerable<DateTime> utcTimes)
    {
        lock (_lock)
        {
            // Duplicates are skipped by exact time value only.
            foreach (var time in utcTimes)
                if (!_restarts.Contains(time)) _restarts.Add(time);

            // Kept sorted, because Decide treats the last entry as the latest restart.
            _restarts.Sort();
            Prune();
        }
    }

    /// <summary>
    /// What <see cref="ImportState"/> takes back after a worker process ends. Pruned before going out, so a file
    /// that has sat for a day carries what still counts rather than everything that once did.
    /// </summary>
    public SdoSessionState ExportState(string serviceStarted)
    {
        lock (_lock)
        {
            Prune();
            return new SdoSessionState
            {
                ServiceStarted = serviceStarted,
                Restarts = _restarts.ToList(),
                GaveUp = _gaveUp,
                GaveUpTold = _gaveUpTold,
                RetriesAfterGiveUp = _retriesAfterGiveUp,
                Stopped = _stopped,
                StoppedTold = _stoppedTold,
                EpisodeRestarts = _episodeRestarts,
                EpisodeStartUtc = _episodeStart,
                LastAlertUtc = new Dictionary<string, DateTime>(_lastAlert)
            };
        }
    }

    /// <summary>
    /// <para>Alert history always comes back: it belongs to the problem being reported rather than to any one
    /// worker process.</para>
    ///
    /// <para>Everything else only comes back when it was recorded under the service now running, so a fresh
    /// service does not begin its recovery where the last one left off.</para>
    /// </summary>
    /// <returns>Whether it was the same service which recorded it.</returns>
    public bool ImportState(SdoSessionState state, string serviceStarted)
    {
        if (state == null) return false;

        lock (_lock)
        {
            foreach (var (alert, utc) in state.LastAlertUtc ?? new())
            {
                // Non-UTC times are converted (Unspecified is taken as local) so they compare
                // correctly with the UTC clock.
                var stamped = utc.Kind == DateTimeKind.Utc ? utc : DateTime.SpecifyKind(utc.ToUniversalTime(), DateTimeKind.Utc);
                if (!_lastAlert.TryGetValue(alert, out var held) || stamped > held) _lastAlert[alert] = stamped;
            }
        }

        // Alert history has already been merged by this point, so it carries across service
        // starts; everything after this does not.
        if (!string.Equals(state.ServiceStarted, serviceStarted, StringComparison.Ordinal)) return false;

        lock (_lock)
        {
            foreach (var time in state.Restarts)
            {
                var utc = time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time.ToUniversalTime(), DateTimeKind.Utc);
                if (!_restarts.Contains(utc)) _restarts.Add(utc);
            }
            _restarts.Sort();
            Prune();

            _gaveUp = state.GaveUp;
            _gaveUpTold = state.GaveUpTold;
            // Clamped, so a saved count that is negative or above the limit cannot push recovery
            // past MaxRetriesAfterGiveUp.
            _retriesAfterGiveUp = Math.Clamp(state.RetriesAfterGiveUp, 0, MaxRetriesAfterGiveUp);
            _stopped = state.Stopped;
            _stoppedTold = state.StoppedTold;
            _episodeRestarts = Math.Max(0, state.EpisodeRestarts);
            _episodeStart = state.EpisodeStartUtc;
        }

        return true;
    }

    /// <summary>True once per change, so the service saves state when something changed rather than every call.</summary>
    public bool TakeDirty()
    {
        lock (_lock) { var was = _dirty; _dirty = false; return was; }
    }

    /// <summary>
    /// Returns true when the caller should probe whether Sage is still behind the error.
    /// </summary>
    public bool RecordFailure(bool wasProbeObject = false)
    {
        lock (_lock)
        {
            _streak++;

            // A failure during a restart still counts, but never asks for a probe.
            if (_restarting) return false;

            if (wasProbeObject)
            {
                _probeFailed = true;
                return false;
            }

            // Example: a probe is asked for at the first failure and again at the third, never at
            // other counts, and never after a probe has failed.
            return !_probeFailed && (_streak == 1 || _streak == ProbeAgainAtFailure);
        }
    }

    /// <summary>
    /// Records the outcome of a probe.
    /// </summary>
    public void RecordProbe(bool ok)
    {
        lock (_lock)
        {
            if (ok)
            {
                // A good probe only clears the streak once it has reached ProbeAgainAtFailure; a
                // shorter streak stands.
                if (_streak >= ProbeAgainAtFailure) _streak = 0;
                _probeFailed = false;
                return;
            }

            _probeFailed = true;
        }
    }

    public void RecordSuccess()
    {
        lock (_lock)
        {
            // A hung step stays recorded until ClearHung or a successful restart clears it.
            if (_hungStep != null) return;

            _streak = 0;
            _probeFailed = false;

            // Recovery is only reported when the operator was told about the give-up or stop.
            if (_gaveUp || _stopped) _recoveredAfterGiveUp = _gaveUpTold || _stoppedTold;

            // After any restart, give-up or stop, a success ends the episode. It resets the retry
            // and episode counts and marks the state to be saved.
            if (_gaveUp || _stopped || _episodeRestarts > 0)
            {
                _gaveUp = _gaveUpTold = _stopped = _stoppedTold = false;
                _retriesAfterGiveUp = 0;
                _episodeRestarts = 0;
                _episodeStart = null;
                _dirty = true;
            }
        }
    }

    /// <summary>True once after recovery from a reported "gave up" or stop.</summary>
    public bool TakeRecovered()
    {
        lock (_lock) { var was = _recoveredAfterGiveUp; _recoveredAfterGiveUp = false; return was; }
    }

    /// <summary>
    /// The stage of the episode that should be reported, but not reported again.
    /// </summary>
    public string OwedAlert
    {
        get
        {
            lock (_lock)
            {
                string alert = null;
                // A stop takes precedence. Once the stop has been told, no give-up alert is owed
                // either.
                if (_stopped) alert = _stoppedTold ? null : AlertStopped;
                else if (_gaveUp && !_gaveUpTold) alert = AlertGaveUp;

                // The same alert is not owed again within AlertRepeatGap.
                return alert != null && _lastAlert.TryGetValue(alert, out var last) && _clock() - last < AlertRepeatGap ? null : alert;
            }
        }
    }

    /// <summary>When this service last told the operator about <paramref name="alert"/>, if it ever had.</summary>
    public DateTime? LastAlertUtc(string alert) { lock (_lock) return _lastAlert.TryGetValue(alert, out var at) ? at : null; }

    /// <summary>
    /// Records that an alert was delivered. Telling of a stop also covers the give-up before it.
    /// </summary>
    public void MarkTold(string alert)
    {
        lock (_lock)
        {
            // The alert time is kept even for an alert name that is neither constant.
            if (alert == AlertStopped) { _stoppedTold = true; _gaveUpTold = true; }
            else if (alert == AlertGaveUp) { _gaveUpTold = true; }
            _lastAlert[alert] = _clock();
            _dirty = true;
        }
    }

    /// <summary>
    /// What <see cref="Evaluate"/> would decide, without committing to it.
    /// </summary>
    public SdoSessionAction Peek()
    {
        lock (_lock) return Decide(commit: false);
    }

    /// <summary>
    /// What to do about the failure streak that was just recorded. Decides, and when the answer is "give up"
    /// makes it stick, so the two cannot fall out of step.
    /// </summary>
    public SdoSessionAction Evaluate()
    {
        lock (_lock) return Decide(commit: true);
    }

    private SdoSessionAction Decide(bool commit)
    {
        // A streak alone never triggers a restart; at least one failed probe (or a hang) is
        // needed.
        if (_restarting || !_probeFailed || _streak == 0) return SdoSessionAction.None;

        // Stopped stays until a successful call clears it.
        if (_stopped) return SdoSessionAction.None;

        // Once the retries after giving up have run out, recovery stops.
        if (_gaveUp && _retriesAfterGiveUp >= MaxRetriesAfterGiveUp)
        {
            // Retries after giving up are used up, so recovery is stopped.
            if (commit) { _stopped = true; _dirty = true; }
            return SdoSessionAction.None;
        }

        Prune();

        // The cap has to be checked before the spacing, or a site that restarts once an hour never reports it.
        if (_restarts.Count >= MaxRestartsPerWindow)
        {
            // Once given up, a full window only waits. Restarts resume as old ones drop out of the
            // window, and each then counts as a retry after giving up.
            if (_gaveUp) return SdoSessionAction.None;

            if (commit) { _gaveUp = true; _dirty = true; }
            return SdoSessionAction.GiveUp;
        }

        if (_restarts.Count > 0)
        {
            var now = _clock();
            // Example: a restart 8 minutes ago gives Wait; one 10 or more minutes ago allows
            // another.
            if (now - _restarts[^1] < MinGapBetweenRestarts)
                return SdoSessionAction.Wait;
        }

        return SdoSessionAction.RestartSession;
    }

    public void BeginRestart()
    {
        lock (_lock)
        {
            // While this is set, Decide returns None and failures ask for no probe, until
            // EndRestart.
            _restarting = true;
            var now = _clock();
            _restarts.Add(now);
            // Only the first restart of an episode sets its start; RecordSuccess ends the episode.
            if (_episodeRestarts == 0) _episodeStart = now;
            _episodeRestarts++;
            if (_gaveUp) _retriesAfterGiveUp++;
            _dirty = true;
        }
    }

    /// <summary>
    /// <paramref name="loggedIn"/> says whether the session came back up. A failed restart once the retries after
    /// giving up have run out stops recovery.
    /// </summary>
    public void EndRestart(bool loggedIn)
    {
        lock (_lock)
        {
            _restarting = false;

            if (loggedIn)
            {
                _streak = 0;
                _probeFailed = false;
                _hungStep = null;
                _hungSince = null;
            }
            else if (_gaveUp && _retriesAfterGiveUp >= MaxRetriesAfterGiveUp)
            {
                // A failed restart with no retries left stops recovery now, without waiting for
                // the next Evaluate.
                _stopped = true;
            }

            _dirty = true;
        }
    }

    private void Prune()
    {
        var cutoff = _clock() - RestartWindow;
        // A restart exactly one window old no longer counts. Example: one made at 10:00 drops out
        // at 11:00.
        _restarts.RemoveAll(t => t <= cutoff);
    }
}
