namespace SageConnector.Common.Services;

/// <summary>
/// Bounds a single Sage SDO call so a call that neither returns nor throws cannot park the
/// thread that made it inside the engine for good.
///
/// Shape: the call runs on a background thread of its own and the caller waits against a
/// deadline. When the deadline passes the caller gets <see cref="SageCallOutcome.TimedOut"/>;
/// the call itself is left running and is handed back in <see cref="SageCallResult{T}.Call"/>,
/// so the caller can wait for it before letting go of anything it may still be using.
/// </summary>
public static class SageCallGuard
{
    /// <summary>How long any single sync-path SDO call may run before it is given up on.</summary>
    public static readonly TimeSpan SdoCallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Allowance for a probe, which re-creates the engine over its own connection.</summary>
    public static readonly TimeSpan ProbeHangAfter = TimeSpan.FromSeconds(60);

    /// <summary>Allowance for the engine's own login, a new workspace connecting to the company.</summary>
    public static readonly TimeSpan LoginHangAfter = TimeSpan.FromMinutes(5);

    /// <summary>Allowance for creating the SDO engine from its ProgID.</summary>
    public static readonly TimeSpan EngineCreateTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Runs <paramref name="call"/> in the background and waits up to <paramref name="timeout"/>
    /// for it to finish. An exception escaping the call comes back as
    /// <see cref="SageCallOutcome.Faulted"/>; an overrun of the bound produces
    /// <see cref="SageCallOutcome.TimedOut"/>; cancelling <paramref name="ct"/> while the call
    /// still runs is thrown.
    /// </summary>
    public static async Task<SageCallResult<T>> RunAsync<T>(
        Func<T> call,
        TimeSpan timeout,
        string name,
        CancellationToken ct = default)
    {
        // Not Task.Run: a dedicated thread per call keeps a blocked call from holding a pool
        // thread, and bounds the leak to one thread per (already rare) stall.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.TrySetResult(call()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        })
        {
            IsBackground = true,
            Name = "sage-call: " + name,
        };
        thread.Start();

        try
        {
            var value = await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
            return new SageCallResult<T>
            {
                Outcome = SageCallOutcome.Completed,
                Value = value,
                Call = tcs.Task,
            };
        }
        catch (TimeoutException) when (!tcs.Task.IsCompleted)
        {
            // Observe a late fault so it is not left unobserved.
            tcs.Task.ContinueWith(
                static t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);

            // The still-running call is handed back so the caller can wait for it.
            return new SageCallResult<T>
            {
                Outcome = SageCallOutcome.TimedOut,
                Call = tcs.Task,
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested && !tcs.Task.IsCompleted)
        {
            tcs.Task.ContinueWith(
                static t => { _ = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
            throw;
        }
        catch (Exception ex)
        {
            return new SageCallResult<T>
            {
                Outcome = SageCallOutcome.Faulted,
                Error = ex,
                Call = tcs.Task,
            };
        }
    }

    /// <summary>As <see cref="RunAsync{T}(Func{T}, TimeSpan, string, CancellationToken)"/> for a call with no result.</summary>
    public static Task<SageCallResult<bool>> RunAsync(
        Action call,
        TimeSpan timeout,
        string name,
        CancellationToken ct = default)
        => RunAsync(() => { call(); return true; }, timeout, name, ct);
}
