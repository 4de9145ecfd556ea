using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// A label printer takes one TCP session at a time, so every access to one host and port goes
/// through this gate, across all printer services in the process.
/// </summary>
public static class PrinterGate {
    /// <summary>How long a caller that names no timeout waits for the printer's session.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(2);

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs <paramref name="action"/> while holding the printer's session. Throws TimeoutException
    /// when the session is not free within <paramref name="timeout"/>.
    /// </summary>
    public static async Task<T> RunAsync<T>(string host, int port, Func<Task<T>> action, ILogger? logger, string what,
        TimeSpan? timeout = null) {
        var gate = Gates.GetOrAdd(host + ":" + port, _ => new SemaphoreSlim(1, 1));
        var wait = timeout ?? DefaultTimeout;
        if (!await gate.WaitAsync(wait)) {
            logger?.LogWarning("Printer {Host}:{Port} still busy after {Seconds:0}s; {What} not sent", host, port, wait.TotalSeconds, what);
            throw new TimeoutException($"Printer {host}:{port} busy: {what} waited {wait.TotalSeconds:0}s");
        }
        try {
            return await action();
        }
        finally {
            gate.Release();
        }
    }
}
