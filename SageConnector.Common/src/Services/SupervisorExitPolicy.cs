namespace SageConnector.Common.Services;

/// <summary>What the supervisor does after a worker child exits.</summary>
public enum SupervisorExitAction
{
    /// <summary>Restart the child after the crash back-off.</summary>
    CrashBackoff,
    /// <summary>Restart the child at once: it asked for a fresh process.</summary>
    RestartAtOnce,
    /// <summary>End the SDO surrogate host the hung child left behind, then restart every child.</summary>
    EndSdoHostAndRestartAll
}

/// <summary>
/// Worker-exit decision and cleanup rate limit for the service supervisor. Every method here is
/// deterministic given its inputs — the caller supplies the clock (<c>nowUtc</c>) and the process
/// facts, and performs the actual kill.
/// </summary>
public static class SupervisorExitPolicy
{
    /// <summary>
    /// The comparison is strict less-than. If the last end was at 12:00:00, a check at 12:01:59 is
    /// too soon and one at 12:02:00 is allowed.
    /// </summary>
    public static readonly TimeSpan MinGapBetweenHostEnds = TimeSpan.FromMinutes(2);

    /// <summary>
    /// What the supervisor should do after a worker child exits. Pure: <paramref name="exitCode"/>
    /// is the child's exit code, <paramref name="killedForFreshProcess"/> reports whether the
    /// supervisor was the one restarting it for fresh-process recovery.
    /// </summary>
    public static SupervisorExitAction OnExit(ExitIntentRecord? intent, int? exitCode, bool killedForFreshProcess)
    {
        // A hung intent is checked first, so it overrides exit code 75 and a fresh-process kill.
        if (intent?.Hung == true)
            return SupervisorExitAction.EndSdoHostAndRestartAll;
        if (killedForFreshProcess || exitCode == ExitIntent.FreshProcessExitCode)
            return SupervisorExitAction.RestartAtOnce;                 // fresh-process exit 75
        // Every other exit goes here, including exit code 0 and an unknown (null) exit code.
        return SupervisorExitAction.CrashBackoff;
    }

    /// <summary>
    /// Whether a dialog-hang exit may end SageConnector's own SDO surrogate now. <paramref name="intent"/>
    /// is the worker's written intent record; <paramref name="runningPid"/> the child that just exited;
    /// <paramref name="alreadyHandled"/> keeps cleanup from running twice for the same exit.
    /// </summary>
    public static bool EndSdoHostNow(ExitIntentRecord? intent, int runningPid, bool alreadyHandled)
        => intent?.Hung == true && intent.Pid == runningPid && !alreadyHandled;

    /// <summary>
    /// The rate limit. True if the last cleanup was observed less than
    /// <see cref="MinGapBetweenHostEnds"/> ago. <paramref name="lastEndedUtc"/> <c>null</c> means never
    /// cleaned. Pure: all state is supplied by the caller.
    /// </summary>
    public static bool TooSoonToEndHostAgain(DateTime? lastEndedUtc, DateTime nowUtc)
        => lastEndedUtc.HasValue && (nowUtc - lastEndedUtc.Value) < MinGapBetweenHostEnds;
}
