using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SageConnector.Common.Reporting;
using SageConnector.Common.Services;
using Serilog.Core;
using Serilog.Events;

namespace SageConnector.Service;

/// <summary>
/// Lifetime that asks the service control manager for extra time when the
/// service stops or the machine shuts down: the supervisor's child stop grace
/// plus 30 seconds of shutdown overhead, requested once up front.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class PatientServiceLifetime : WindowsServiceLifetime
{
    /// <summary>
    /// A 60-second ChildStopGrace, for example, gives 90 000 ms.
    /// </summary>
    private static readonly int ExtraStopMs =
        (int)(CompanySupervisor.ChildStopGrace + TimeSpan.FromSeconds(30)).TotalMilliseconds;

    public PatientServiceLifetime(
        IHostEnvironment environment,
        IHostApplicationLifetime applicationLifetime,
        ILoggerFactory loggerFactory,
        IOptions<HostOptions> optionsAccessor,
        IOptions<WindowsServiceLifetimeOptions> windowsServiceOptionsAccessor)
        : base(environment, applicationLifetime, loggerFactory, optionsAccessor, windowsServiceOptionsAccessor) { }

    protected override void OnStop()
    {
        // base.OnStop waits for the host to finish stopping, so the extra time has to be requested
        // before it, not after.
        RequestAdditionalTime(ExtraStopMs);
        base.OnStop();
    }

    protected override void OnShutdown()
    {
        RequestAdditionalTime(ExtraStopMs);
        base.OnShutdown();
    }
}

/// <summary>
/// Diagnostic events into the shared report outbox, so updater and service
/// problems reach the daily report without anyone reading service logs. All
/// updater-purpose events (Information and up), and everything (warning and up)
/// from the process, so the outbox holds problems, not routine.
/// </summary>
public sealed class ReportOutboxSink : ILogEventSink
{
    private readonly string _process;
    private readonly bool _everythingIsUpdatePath;

    public ReportOutboxSink(string process, bool everythingIsUpdatePath = false)
    {
        _process = process;
        _everythingIsUpdatePath = everythingIsUpdatePath;
    }

    public void Emit(LogEvent logEvent)
    {
        // String properties render quoted; the quotes are trimmed so the suffix match and the
        // stored Context see the bare name.
        var context = logEvent.Properties.TryGetValue("SourceContext", out var sourceContext)
            ? sourceContext.ToString().Trim('"') : null;
        var isUpdatePath = _everythingIsUpdatePath
            || (context?.EndsWith("UpdateFeedService", StringComparison.Ordinal) ?? false);
        // Warning and up always pass. Information passes only on the update path, so Information
        // from ...UpdateFeedService is kept and Information from anything else is dropped.
        if (logEvent.Level < LogEventLevel.Warning
            && (!isUpdatePath || logEvent.Level < LogEventLevel.Information))
        {
            return;
        }

        ReportOutbox.Append(new ReportEntry
        {
            At = logEvent.Timestamp.UtcDateTime,
            Level = logEvent.Level.ToString(),
            Process = _process,
            Context = context,
            Message = logEvent.RenderMessage(),
            Exception = Describe(logEvent.Exception),
            Version = ConnectorVersion.Current,
        });
    }

    /// <summary>
    /// Keeps only the first 12 lines of the exception text, stack included; null stays null.
    /// </summary>
    private static string? Describe(Exception? ex) =>
        ex is null ? null : string.Join('\n', ex.ToString().Split('\n').Take(12)).TrimEnd();
}

/// <summary>
/// Routes warnings/errors that point at Sage trouble — ODBC or COM exceptions,
/// or messages mentioning Sage, ODBC or SDO — into the shared Sage load
/// monitor, so the daily report's Sage section sees a bad week. Anything from
/// our own code that is not about Sage (update download, print spool) is
/// excluded so the report does not blame Sage for those.
/// </summary>
public sealed class SageBusyLogSink : ILogEventSink
{
    private static readonly string[] NotSage =
        new[] { "UpdateFeed", "ApplyUpdate", "Printer", "DocumentPrint", "Report", "SocketService", "HttpBulkSender" };

    public void Emit(LogEvent logEvent)
    {
        try
        {
            if (logEvent.Level < LogEventLevel.Warning)
            {
                return;
            }

            var context = logEvent.Properties.TryGetValue("SourceContext", out var sc) ? sc.ToString().Trim('"') : "";
            // This is an ordinal, case-sensitive substring match: any context containing one of
            // these names is skipped. A missing context is empty and never matches.
            if (NotSage.Any(n => context.Contains(n, StringComparison.Ordinal)))
            {
                return;
            }

            var message = logEvent.RenderMessage();
            // These were already recorded where they were observed; passing them on again would
            // count the same trouble twice.
            if (message.StartsWith("Sage busy:", StringComparison.Ordinal))
            {
                return; // already classified when observed
            }

            var description = Describe(message, logEvent.Exception, out var fromSageDriver);
            // Sage and ODBC match in any case, SDO only in capitals.
            if (!fromSageDriver
                && description.IndexOf("Sage", StringComparison.OrdinalIgnoreCase) < 0
                && description.IndexOf("ODBC", StringComparison.OrdinalIgnoreCase) < 0
                && !description.Contains("SDO", StringComparison.Ordinal))
            {
                return; // something else — the report must not blame Sage
            }

            SageLoadMonitor.Shared.RecordError(description);
        }
        catch
        {
            // never fail logging over a diagnostic side path
        }
    }

    // Collects the messages of the whole exception chain, then the log message itself.
    private static string Describe(string message, Exception? ex, out bool fromSageDriver)
    {
        // Outermost exception first, inner ones after, the log message last, e.g. "outer | inner |
        // message". Empty exception messages are skipped. An Odbc or COMException type anywhere in
        // the chain sets fromSageDriver.
        fromSageDriver = false;
        var parts = new List<string>();
        for (var e = ex; e is not null; e = e.InnerException)
        {
            var type = e.GetType().Name;
            if (type.Contains("Odbc", StringComparison.Ordinal) || type.Contains("COMException", StringComparison.Ordinal))
            {
                fromSageDriver = true;
            }

            if (!string.IsNullOrEmpty(e.Message))
            {
                parts.Add(e.Message);
            }
        }

        parts.Add(message);
        return string.Join(" | ", parts);
    }
}
