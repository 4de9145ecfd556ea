/*
 * Builds a real multi-company install in a temporary folder and drives the supervisor as its user
 * would. The node backend server is started first, and its port is read from its output. For each
 * company, the install then writes a DSN into one shared odbc.ini, issues a certificate and writes
 * an ini file. Finally the service is launched with no arguments. The tests then watch the
 * supervisor's captured output for start and exit lines and ask the backend's admin API which
 * socket each connector holds. They also kill children or write an exit intent and check that the
 * restart and stop rules follow.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SageConnector.Common.Config;
using SageConnector.Common.Services;
using SageConnector.Service;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// A multi-company install as its user runs it: the built program in a folder of its own with two
/// <c>companies/*.ini</c>, each against its own demo company and certificate, started with no
/// arguments so the supervisor runs a child per company.
/// </summary>
public sealed class SupervisedInstall : IDisposable
{
    /// <summary>
    /// Each install gets a fresh folder under the temp path, so parallel or leftover runs never
    /// share files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sagesup-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly Process _backend;
    /// <summary>
    /// Filled from the supervisor's output callback on another thread, so it is only touched under
    /// its own lock.
    /// </summary>
    private readonly List<string> _output = new();

    /// <summary>
    /// Random keys keep the company names, DSNs, state files and connector ids of one run apart
    /// from any other run on the machine.
    /// </summary>
    public string[] Keys { get; } = { "sa" + Guid.NewGuid().ToString("N")[..8], "sb" + Guid.NewGuid().ToString("N")[..8] };
    public string ConnectorId(int i) => "sup-" + Keys[i];
    public Process Supervisor { get; }
    public HttpClient Admin { get; }

    public SupervisedInstall()
    {
        var repo = DemoCompany.RepoRoot;
        // The build configuration is read from the test binary's own folder: for
        // bin/Debug/net10.0/, the trailing separator is trimmed and the parent name is Debug.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        var build = Path.Combine(repo, "SageConnector.Service", "bin", configuration, "net10.0");
        var program = Path.Combine(_root, "program");
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".ini")))
        {
            // Rebasing the path keeps subfolders of the build output, and they must exist before
            // File.Copy can write into them.
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(build, program))!);
            File.Copy(file, file.Replace(build, program));
        }
        // Overwrite is on because the build output may already hold an SdoEngine.dll; the one
        // beside the tests is the one the children load.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SdoEngine.dll"), Path.Combine(program, "SdoEngine.dll"), true);

        var data = Path.Combine(_root, "backend");
        // Port 0 lets the backend pick a free port, which it prints and the handler below reads.
        _backend = Start("node", Path.Combine(repo, "stubs", "backend", "server.js"), "--port=0", "--data=" + data);
        var port = new TaskCompletionSource<int>();
        _backend.OutputDataReceived += (_, e) =>
        {
            var m = Regex.Match(e.Data ?? "", @"127\.0\.0\.1:(\d+)");
            if (m.Success) port.TrySetResult(int.Parse(m.Groups[1].Value));
        };
        // The handler is attached before reading begins, so the line carrying the port cannot be
        // missed.
        _backend.BeginOutputReadLine();
        if (!port.Task.Wait(TimeSpan.FromSeconds(20))) throw new InvalidOperationException("backend stand-in did not start");
        Admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port.Task.Result}/") };

        // One odbc.ini for the whole install, a DSN per company.
        var odbcIni = Path.Combine(_root, "odbc.ini");
        Directory.CreateDirectory(Path.Combine(program, "companies"));
        for (int i = 0; i < Keys.Length; i++)
        {
            var company = Path.Combine(_root, Keys[i]);
            // Each company gets its own copy of the demo company, named by its DSN.
            DemoCompany.Run("bash", Path.Combine(repo, "stubs", "sage", "make-company.sh"), company, "", "Dsn" + Keys[i]);
            // Each company gets its own section, pointing at that company's SQLite database.
            File.AppendAllText(odbcIni, $"[Dsn{Keys[i]}]\nDriver=SQLite3\nDatabase={company}/ACCDATA/company.sqlite\nTimeout=10000\n\n");
            // DATA points the issuing script at the backend's data folder so the backend knows the
            // certificate; the script's trimmed output is used as the certificate path.
            var cert = DemoCompany.Run("env", "DATA=" + data, "node", Path.Combine(repo, "stubs", "backend", "issue-cert.js"), ConnectorId(i), company, "1234").Trim();
            // The reconciliation window starts three hours ahead, so no nightly reconciliation
            // runs during a test; at 14:20 it reads 17:00-18:00, and at 22:10 it wraps to
            // 01:00-02:00.
            File.WriteAllText(Path.Combine(program, "companies", Keys[i] + ".ini"), $"""
                [Connector]
                ConnectorId={ConnectorId(i)}
                Pin=1234
                WebSocketUrl=ws://127.0.0.1:{port.Task.Result}/ws/sage
                CertificatePath={cert}
                [Sage]
                SageDataPath={Path.Combine(company, "ACCDATA")}
                SageUsername=MANAGER
                SagePassword=manager
                SageOdbcDsn=Dsn{Keys[i]}
                SageVersion=34
                [Sync]
                ReconciliationNightlyOnly=true
                ReconciliationWindow={DateTime.Now.AddHours(3):HH}:00-{DateTime.Now.AddHours(4):HH}:00
                [Printer]
                PrinterAutoDiscover=false
                [Update]
                AutoUpdate=false
                """);
        }

        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(program, "SageConnector.Service.dll"));
        // ODBCINI is inherited by the children, so every company resolves its DSN from the shared
        // file.
        psi.Environment["ODBCINI"] = odbcIni;
        Supervisor = Process.Start(psi)!;
        // Output callbacks arrive on a pool thread while tests read Output(), hence the lock on
        // both sides.
        Supervisor.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
        Supervisor.BeginOutputReadLine();
    }

    public string Output()
    {
        lock (_output) return string.Join("\n", _output);
    }

    /// <summary>The pid the supervisor last started the company's child with.</summary>
    public int ChildPid(int i, int start = 1, int seconds = 60)
    {
        var pid = 0;
        RunningService.WaitFor(() =>
        {
            // The regex takes the first line for that start number, so start 2 is only found once
            // the restart has been logged; keys are letters and hex digits and need no escaping.
            var m = Regex.Match(Output(), $@"Company '{Keys[i]}' started \(pid (\d+), start {start}\)");
            pid = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            return m.Success;
        }, $"start {start} of company {Keys[i]}", seconds);
        return pid;
    }

    /// <summary>The socket id the company's connector is connected to the backend with.</summary>
    public string? Socket(int i) =>
        JsonNode.Parse(Admin.GetStringAsync("admin/connectors").Result)!["connected"]!.AsArray()
            .FirstOrDefault(c => (string?)c!["connectorId"] == ConnectorId(i))?["socketId"]?.GetValue<string>();

    private static Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return Process.Start(psi)!;
    }

    public void Dispose()
    {
        // This matches every start line of every company, restarts included, so each child ever
        // started is killed.
        var children = Regex.Matches(Output(), @"started \(pid (\d+),").Select(m => int.Parse(m.Groups[1].Value));
        foreach (var pid in children)
            try { Process.GetProcessById(pid).Kill(true); } catch (Exception) { }
        try { Supervisor.Kill(true); } catch (Exception) { }
        try { _backend.Kill(true); } catch (Exception) { }
        // The children's state files (*.<key>.*), logs and outbox cursors.
        foreach (var key in Keys)
            foreach (var f in Directory.GetFiles(ConnectorConfig.AppDataDirectory, $"*{key}*", SearchOption.AllDirectories))
                File.Delete(f);
        // An IOException, for example from a file still held open, leaves the folder behind rather
        // than failing the test.
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

public class SupervisorTests
{
    [Fact]
    public void NoArguments_RunsEachCompanyRestartsAKilledOneAndStopsThemOnCtrlC()
    {
        using var install = new SupervisedInstall();
        // These are the pids of each company's first start.
        var pids = new[] { install.ChildPid(0), install.ChildPid(1) };
        RunningService.WaitFor(() => install.Socket(0) != null && install.Socket(1) != null, "both companies to connect");

        // A child that dies is a crash: started again after the back-off, and connected again.
        var before = install.Socket(0);
        // Process.Kill sends SIGKILL on Linux, which the supervisor reports as exit code 137 (128
        // plus signal 9).
        Process.GetProcessById(pids[0]).Kill();
        var restarted = install.ChildPid(0, start: 2);
        Assert.Matches($"Company '{install.Keys[0]}' \\(pid {pids[0]}\\) exited with code 137 .* again in 5s", install.Output());
        // The new socket id must differ from the one recorded before the kill, which shows a fresh
        // connection and not a stale entry.
        RunningService.WaitFor(() => install.Socket(0) is { } now && now != before, "the restarted company to connect");

        // Ctrl-C: no child can be asked to stop here (no named events), so each is ended after its
        // grace, and the supervisor ends cleanly.
        DemoCompany.Run("kill", "-INT", install.Supervisor.Id.ToString());
        Assert.True(install.Supervisor.WaitForExit(CompanySupervisor.ChildStopGrace + TimeSpan.FromSeconds(20)),
            "the supervisor did not stop within the grace");
        install.Supervisor.WaitForExit(); // the rest of its output
        Assert.Equal(0, install.Supervisor.ExitCode);
        foreach (var pid in new[] { restarted, pids[1] })
        {
            // GetProcessById throws ArgumentException when no process has that pid, so this proves
            // both live children are gone.
            Assert.Throws<ArgumentException>(() => Process.GetProcessById(pid));
            Assert.Matches($@"\(pid {pid}\) did not stop within 60s - ending it", install.Output());
        }
        // Once the children have ended, the backend must drop both connectors within 10 seconds.
        RunningService.WaitFor(() => install.Socket(0) == null && install.Socket(1) == null, "both companies to disconnect", 10);
    }

    [Fact]
    public void HungExitIntent_EndsThatChildAndTheSdoHostAndRestartsEveryCompanyAtOnce()
    {
        using var install = new SupervisedInstall();
        var pids = new[] { install.ChildPid(0), install.ChildPid(1) };
        RunningService.WaitFor(() => install.Socket(0) != null && install.Socket(1) != null, "both companies to connect");

        // The intent a child writes when a Sage call hung, older than the supervisor's window.
        ExitIntent.Write(ExitIntent.PathFor(ConnectorConfig.AppDataDirectory, install.Keys[0]), new ExitIntentRecord
        {
            Pid = pids[0], AtUtc = DateTime.UtcNow - ExitIntent.SupervisorKillAfter, Kind = ExitIntent.KindSdoHang,
            Reason = "test hang", SdoProgId = "SDOEngine.34",
        });
        // The other company cannot be asked to stop here: it is ended after its grace, then both start.
        install.ChildPid(0, start: 2, seconds: 100);
        // The 100-second wait leaves room for the other child's stop grace before it is started
        // again.
        install.ChildPid(1, start: 2, seconds: 100);
        var output = install.Output();
        Assert.Contains($"Company '{install.Keys[0]}' (pid {pids[0]}) has not exited", output);
        Assert.Contains("No SDO host", output);
        Assert.Contains($"(pid {pids[1]}) did not stop within 60s - ending it", output);
        // No back-off line shows that both restarts were immediate, not treated as crashes.
        Assert.DoesNotContain("again in", output);
    }
}
