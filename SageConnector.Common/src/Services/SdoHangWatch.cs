namespace SageConnector.Common.Services;

/// <summary>
/// What the hang watchdog decides to do with a call that has not returned. Keeping the decision apart from the
/// killing of the process is what lets a test drive it with a step that genuinely hangs, instead of waiting on
/// the machine to no longer have one.
/// </summary>
public enum SdoHangAction
{
    None,
    /// <summary>A write is still running, so leave Sage alone until it finishes or has waited long enough to go.</summary>
    WaitForWrite,
    /// <summary>Abandon this process: it is holding Sage's session and cannot take the login the restart needs.</summary>
    ExitForFreshProcess,
    /// <summary>Recovery gave up.</summary>
    GaveUp,
    /// <summary>The retries ran out and the connection was stopped.</summary>
    Stopped
}

/// <summary>
/// Decides whether a service worker that Sage has hung should be keeping itself alive or leaving, and what
/// should happen to the work it is holding while waiting. The clock comes in as an argument, so a test can
/// drive the deadlines without sitting through them.
/// </summary>
public sealed class SdoHangWatch
{
    /// <summary>
    /// How long a write in flight is waited out before the process is given up for a restart.
    /// </summary>
    public static readonly TimeSpan WriteWait = TimeSpan.FromMinutes(2);

    private readonly SdoSessionHealth _health;
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// When this worker began waiting out a write. It is reset once nothing is hung or the process
    /// is let go.
    /// </summary>
    private DateTime? _writeWaitSince;

    public SdoHangWatch(SdoSessionHealth health, Func<DateTime> clock = null)
    {
        _health = health;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// What this worker should do now that a Sage step may have hung.
    /// A write in flight is waited out for up to <see cref="WriteWait"/> before the process is given up.
    /// </summary>
    public SdoHangAction Check(bool writeInFlight)
    {
        if (_health.HungStep == null)
        {
            _writeWaitSince = null;
            return SdoHangAction.None;
        }

        // Read before Evaluate, so Stopped is returned only when this check itself commits the
        // stop, not every time after.
        var wasStopped = _health.Stopped;
        switch (_health.Peek())
        {
            case SdoSessionAction.RestartSession:
                // A write part-way through is waited out, up to WriteWait, before this process is thrown away.
                if (writeInFlight)
                {
                    var now = _clock();
                    // The first check that sees a write sets the start. With WriteWait at 2
                    // minutes, checks at 0:00 and 1:59 wait, and one at 2:00 goes on.
                    _writeWaitSince ??= now;
                    if (now - _writeWaitSince.Value < WriteWait) return SdoHangAction.WaitForWrite;
                }

                // Evaluate commits the decision; only a restart that still stands throws this process away.
                if (_health.Evaluate() != SdoSessionAction.RestartSession) return SdoHangAction.None;

                _writeWaitSince = null;
                // Counts the restart against the window before this process is thrown away.
                _health.BeginRestart();
                return SdoHangAction.ExitForFreshProcess;

            case SdoSessionAction.GiveUp:
                // Evaluate makes the give-up stick; if its answer has changed since Peek, nothing
                // is done.
                if (_health.Evaluate() != SdoSessionAction.GiveUp) return SdoHangAction.None;
                return SdoHangAction.GaveUp;

            default:
                // Nothing to do now; Evaluate settles whether the connection has just been stopped.
                _health.Evaluate();
                return !wasStopped && _health.Stopped ? SdoHangAction.Stopped : SdoHangAction.None;
        }
    }

    /// <summary>
    /// What to do when a re-login that itself hung has run past its deadline: leave for a fresh process, unless
    /// recovery has been stopped.
    /// </summary>
    public static SdoHangAction AfterRestartStepTimedOut(SdoSessionHealth health)
    {
        // Once recovery is stopped, leaving would only start a fresh process that will not recover
        // either.
        if (!health.Stopped) return SdoHangAction.ExitForFreshProcess;

        return SdoHangAction.Stopped;
    }
}
