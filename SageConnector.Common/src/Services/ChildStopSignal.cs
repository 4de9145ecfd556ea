using System;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// How the parent asks a company's child to shut down cleanly: a named event
/// named after the child's own pid.
/// The event name embeds the pid so two parents never stop each other's children.
/// </summary>
public static class ChildStopSignal
{
    /// <summary>
    /// The Local\ prefix puts the event in the session namespace, so parent and child must share a
    /// session.
    /// </summary>
    public static string NameFor(int pid) => $"Local\\SageConnectorStop-{pid}";

    /// <summary>Child side: a daemon thread waits for the parent's request. Null when the event can't be created.</summary>
    public static EventWaitHandle? Listen(Action onStop, ILogger? logger)
    {
        try
        {
            // Manual reset keeps the event signaled, so a request made before the thread reaches
            // WaitOne still wakes it.
            var handle = new EventWaitHandle(false, EventResetMode.ManualReset, NameFor(Environment.ProcessId));
            new Thread(() =>
            {
                // A disposed handle ends this thread quietly instead of with an unhandled
                // exception.
                try { handle.WaitOne(); logger?.LogInformation("Supervisor asked this company to stop - shutting down cleanly"); onStop(); }
                catch (ObjectDisposedException) { }
            })
            { IsBackground = true, Name = "child-stop-signal" }.Start();
            return handle;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not listen for a clean-stop request from the supervisor");
            return null;
        }
    }

    /// <summary>Parent side: ask a company's child to stop. False when it isn't there to ask.</summary>
    public static bool Request(int pid, ILogger? logger)
    {
        try
        {
            // False when no event exists under that name: the child has exited or never listened.
            if (!EventWaitHandle.TryOpenExisting(NameFor(pid), out var handle))
                return false;
            // This only signals. It does not wait for the child to stop.
            using (handle) handle.Set();
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not ask pid {Pid} to stop cleanly", pid);
            return false;
        }
    }
}
