namespace SageConnector.Common.Services;

/// <summary>
/// How a Sage SDO call ended.
/// </summary>
public enum SageCallOutcome
{
    Completed,
    TimedOut,
    Faulted,
}

/// <summary>
/// What <see cref="SageCallGuard"/> hands back. Nothing may be read from a call that did not
/// complete normally — <see cref="Value"/> is only meaningful when <see cref="Outcome"/> is
/// <see cref="SageCallOutcome.Completed"/> — and on a timeout the caller must go on to wait
/// for <see cref="Call"/> before letting go of anything the call may still be using.
/// </summary>
public sealed class SageCallResult<T>
{
    public SageCallOutcome Outcome { get; init; }
    public T? Value { get; init; }
    public Exception? Error { get; init; }

    /// <summary>
    /// The guarded call itself. A timed-out call is still running and still holds the
    /// connection it drives; wait for this (bounded) before the session is disposed.
    /// </summary>
    public Task Call { get; init; } = Task.CompletedTask;

    public bool TimedOut => Outcome == SageCallOutcome.TimedOut;
}
