using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Hosting;
using SageConnector.Common.Config;
using SageConnector.Common.Services;

namespace SageConnector.Service;

/// <summary>
/// Runs one child process per company (<c>--company &lt;key&gt; --child</c>) and restarts each as
/// SupervisorExitPolicy decides.
///
/// A child that asked for a fresh process (exit code 75, or an exit intent it wrote and did not act
/// on in time) starts again at once. A child that hung inside Sage also takes the SDO host with it:
/// the host is ended and every child starts again, because they all shared it. Any other exit is a
/// crash and waits a back-off that doubles from <see cref="FirstCrashBackoff"/> up to
/// <see cref="MaxCrashBackoff"/>.
/// </summary>
public sealed class CompanySupervisor : BackgroundService
{
    /// <summary>How long a child is given to stop on its own before it is ended.</summary>
    public static TimeSpan ChildStopGrace { get; } = TimeSpan.FromSeconds(60);

    /// <summary>The first wait after a crash; each crash in a row doubles it.</summary>
    private static readonly TimeSpan FirstCrashBackoff = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxCrashBackoff = TimeSpan.FromMinutes(5);
    /// <summary>A child that ran this long before it crashed starts again from the first wait.</summary>
    private static readonly TimeSpan StableRun = TimeSpan.FromMinutes(10);
    /// <summary>How often the children and their exit intents are looked at.</summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(1);

    private readonly IReadOnlyList<CompanyEntry> _companies;
    private readonly ILogger<CompanySupervisor> _logger;
    private DateTime? _lastHostEndUtc;

    /// <summary>One company's child and what is known about it between starts.</summary>
    private sealed class Child
    {
        public required CompanyEntry Company { get; init; }
        public Process? Process { get; set; }
        public int Pid { get; set; }
        public DateTime StartedUtc { get; set; }
        public int Starts { get; set; }
        public int CrashesInARow { get; set; }
        public DateTime StartAtUtc { get; set; }
        public bool KilledForFreshProcess { get; set; }
        public int HostEndedForPid { get; set; }
        public string IntentPath => ExitIntent.PathFor(ConnectorConfig.AppDataDirectory, Company.Key);
    }

    public CompanySupervisor(IEnumerable<CompanyEntry> companies, ILogger<CompanySupervisor> logger)
    {
        _companies = companies.ToList();
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var children = _companies.Select(c => new Child { Company = c, StartAtUtc = DateTime.UtcNow }).ToList();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var child in children)
                {
                    if (stoppingToken.IsCancellationRequested) break;
                    await CheckAsync(child, children, stoppingToken);
                }
                await Task.Delay(Tick, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        _logger.LogInformation("Stopping {Count} company process(es)", children.Count(c => c.Process != null));
        await Task.WhenAll(children.Select(StopAsync));
        _logger.LogInformation("All company processes have stopped");
    }

    /// <summary>One look at one child: start it when due, end it when its exit intent has aged
    /// past the window, or act on its exit.</summary>
    private async Task CheckAsync(Child child, List<Child> children, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        if (child.Process == null)
        {
            if (now >= child.StartAtUtc) Start(child);
            return;
        }

        if (!child.Process.HasExited)
        {
            // The child meant to exit but is still here: end it, as its own watchdog would have.
            var intent = ExitIntent.Read(child.IntentPath);
            if (!child.KilledForFreshProcess
                && ExitIntent.ShouldKill(intent, child.Pid, now, ExitIntent.SupervisorKillAfterFor(intent)))
            {
                _logger.LogWarning("Company '{Key}' (pid {Pid}) has not exited {Seconds:0}s after deciding to ({Reason}) - ending it",
                    child.Company.Key, child.Pid, (now - intent!.AtUtc).TotalSeconds, intent.Reason);
                child.KilledForFreshProcess = true;
                End(child);
            }
            return;
        }

        var exitCode = child.Process.ExitCode;
        // An intent left by an earlier process of this company says nothing about this exit.
        var exitIntent = ExitIntent.Read(child.IntentPath);
        if (exitIntent?.Pid != child.Pid) exitIntent = null;
        var action = SupervisorExitPolicy.OnExit(exitIntent, exitCode, child.KilledForFreshProcess);
        var ranFor = now - child.StartedUtc;
        child.Process.Dispose();
        child.Process = null;
        child.KilledForFreshProcess = false;
        ExitIntent.Clear(child.IntentPath);

        switch (action)
        {
            case SupervisorExitAction.RestartAtOnce:
                _logger.LogInformation("Company '{Key}' (pid {Pid}) exited for a fresh process (code {Code}) - starting it again",
                    child.Company.Key, child.Pid, exitCode);
                child.CrashesInARow = 0;
                child.StartAtUtc = now;
                break;
            case SupervisorExitAction.EndSdoHostAndRestartAll:
                _logger.LogWarning("Company '{Key}' (pid {Pid}) exited because a Sage call hung ({Reason})",
                    child.Company.Key, child.Pid, exitIntent!.Reason);
                child.StartAtUtc = now;
                if (SupervisorExitPolicy.EndSdoHostNow(exitIntent, child.Pid, child.HostEndedForPid == child.Pid)
                    && !SupervisorExitPolicy.TooSoonToEndHostAgain(_lastHostEndUtc, now))
                {
                    child.HostEndedForPid = child.Pid;
                    _lastHostEndUtc = now;
                    EndSdoHost(exitIntent.SdoProgId);
                    // The other companies' Sage sessions lived in the host just ended.
                    foreach (var other in children.Where(c => c != child && c.Process != null))
                    {
                        other.KilledForFreshProcess = true;
                    }
                    await Task.WhenAll(children.Where(c => c != child).Select(StopAsync));
                }
                else
                {
                    _logger.LogWarning("The SDO host was ended less than {Minutes} min ago - not ending it again; starting company '{Key}' again",
                        SupervisorExitPolicy.MinGapBetweenHostEnds.TotalMinutes, child.Company.Key);
                }
                break;
            default:
                child.CrashesInARow = ranFor >= StableRun ? 1 : child.CrashesInARow + 1;
                var wait = TimeSpan.FromSeconds(Math.Min(MaxCrashBackoff.TotalSeconds,
                    FirstCrashBackoff.TotalSeconds * Math.Pow(2, child.CrashesInARow - 1)));
                child.StartAtUtc = now + wait;
                _logger.LogWarning("Company '{Key}' (pid {Pid}) exited with code {Code} after {Minutes:0.0} min - starting it again in {Seconds:0}s (crash {N} in a row)",
                    child.Company.Key, child.Pid, exitCode, ranFor.TotalMinutes, wait.TotalSeconds, child.CrashesInARow);
                break;
        }
    }

    /// <summary>Starts the company's child the way this process was started, its output passed
    /// through to this process's own.</summary>
    private void Start(Child child)
    {
        var program = Environment.ProcessPath!;
        var start = new ProcessStartInfo(program) { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        // Under the dotnet host the program is the entry assembly, named as the host's first argument.
        var host = Path.GetFileNameWithoutExtension(program);
        if (string.Equals(host, "dotnet", StringComparison.OrdinalIgnoreCase))
            start.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        start.ArgumentList.Add("--company");
        start.ArgumentList.Add(child.Company.Key);
        start.ArgumentList.Add("--child");

        // An intent from an earlier run must not be read as this process's.
        ExitIntent.Clear(child.IntentPath);
        try
        {
            child.Process = Process.Start(start)!;
            child.Pid = child.Process.Id;
            child.StartedUtc = DateTime.UtcNow;
            child.Starts++;
            _logger.LogInformation("Company '{Key}' started (pid {Pid}, start {N})", child.Company.Key, child.Pid, child.Starts);
        }
        catch (Exception ex)
        {
            child.CrashesInARow++;
            child.StartAtUtc = DateTime.UtcNow + MaxCrashBackoff;
            _logger.LogError(ex, "Could not start company '{Key}' ({Program}) - trying again in {Minutes:0} min",
                child.Company.Key, program, MaxCrashBackoff.TotalMinutes);
        }
    }

    /// <summary>Asks a child to stop, gives it <see cref="ChildStopGrace"/>, then ends it.</summary>
    private async Task StopAsync(Child child)
    {
        var process = child.Process;
        if (process == null || process.HasExited) return;

        // With no stop event to signal (off Windows, or the child never listened), the child is
        // ended once its grace has run out.
        if (!ChildStopSignal.Request(child.Pid, _logger))
            _logger.LogWarning("Company '{Key}' (pid {Pid}) could not be asked to stop - ending it after {Seconds:0}s",
                child.Company.Key, child.Pid, ChildStopGrace.TotalSeconds);

        using var grace = new CancellationTokenSource(ChildStopGrace);
        try
        {
            await process.WaitForExitAsync(grace.Token);
            _logger.LogInformation("Company '{Key}' (pid {Pid}) stopped (code {Code})", child.Company.Key, child.Pid, process.ExitCode);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Company '{Key}' (pid {Pid}) did not stop within {Seconds:0}s - ending it",
                child.Company.Key, child.Pid, ChildStopGrace.TotalSeconds);
            End(child);
            await process.WaitForExitAsync();
        }
    }

    private void End(Child child)
    {
        try
        {
            child.Process!.Kill(entireProcessTree: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not end company '{Key}' (pid {Pid})", child.Company.Key, child.Pid);
        }
    }

    /// <summary>Ends this account's SDO surrogate host; off Windows none is found and a warning is
    /// logged.</summary>
    private void EndSdoHost(string? progId)
    {
        try
        {
            var appId = SdoSurrogateHost.ResolveAppId(progId ?? "");
            var ended = SdoSurrogateHost.EndOwnSurrogates(appId!, _logger);
            foreach (var host in ended)
            {
                _logger.LogWarning("Ended Sage's SDO host (dllhost pid {Pid}) left by the hung call", host.Pid);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not end Sage's SDO host");
        }
    }
}
