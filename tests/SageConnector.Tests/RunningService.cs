using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The service as its user runs it: the built program copied to a folder of its own, started with
/// <c>--company &lt;key&gt;</c> against a demo company of its own and the backend stand-in
/// (stubs/backend) on a free loopback port, with a certificate the stand-in issued, and its label
/// printer the printer stand-in (stubs/zebra) on another, which printer discovery is pointed at.
/// </summary>
public sealed class RunningService : IDisposable
{
    public const string ConnectorId = "test-connector";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "sagerun-" + Guid.NewGuid().ToString("N")[..8]);
    private Process _backend = null!;
    private readonly Process _zebra;
    private readonly string[] _backendArgs;
    private Process? _service;
    private readonly List<string> _serviceOutput = new();
    /// <summary>The collection's service, whose log a timed-out wait in one of its tests ends with.</summary>
    private static RunningService? _shared;

    public string Key { get; } = "t" + Guid.NewGuid().ToString("N")[..8];
    public string ProgramDir => Path.Combine(_root, "program");
    public string CompanyDir => Path.Combine(_root, "company");
    public string Database => Path.Combine(CompanyDir, "ACCDATA", "company.sqlite");
    public int Port { get; }
    public string CertificatePath { get; }
    public HttpClient Admin { get; }
    public int ZebraPort { get; }
    /// <summary>The printer stand-in's folder: state.json, labels/ and documents/.</summary>
    public string ZebraData => Path.Combine(_root, "zebra");

    public RunningService()
    {
        var repo = DemoCompany.RepoRoot;
        // The test folder's configuration (…/bin/Debug/net10.0) names the service build to copy.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        CopyDirectory(Path.Combine(repo, "SageConnector.Service", "bin", configuration, "net10.0"), ProgramDir);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "SdoEngine.dll"), Path.Combine(ProgramDir, "SdoEngine.dll"), true);
        DemoCompany.Run("bash", Path.Combine(repo, "stubs", "sage", "make-company.sh"), CompanyDir);

        var data = Path.Combine(_root, "backend");
        _backendArgs = new[] { Path.Combine(repo, "stubs", "backend", "server.js"), "--port=0", "--data=" + data };
        Port = StartBackend();
        Admin = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };

        _zebra = Start("node", new[] { Path.Combine(repo, "stubs", "zebra", "zebra.js"), "--port=0", "--data=" + ZebraData }, null, stdin: true);
        ZebraPort = PortFrom(_zebra, "printer stand-in");

        var cert = CertificatePath = DemoCompany.Run("env", "DATA=" + data, "node", Path.Combine(repo, "stubs", "backend", "issue-cert.js"), ConnectorId, CompanyDir, "1234").Trim();
        Directory.CreateDirectory(Path.Combine(ProgramDir, "companies"));
        File.WriteAllText(Path.Combine(ProgramDir, "companies", Key + ".ini"), $"""
            [Connector]
            ConnectorId={ConnectorId}
            Pin=1234
            WebSocketUrl=ws://127.0.0.1:{Port}/ws/sage
            CertificatePath={cert}
            [Sage]
            SageDataPath={Path.Combine(CompanyDir, "ACCDATA")}
            SageUsername=MANAGER
            SagePassword=manager
            SageOdbcDsn={DemoCompany.Dsn}
            SageVersion=34
            [Sync]
            SentinelIntervalSeconds=5
            ReconciliationNightlyOnly=true
            ReconciliationWindow={DateTime.Now.AddHours(3):HH}:00-{DateTime.Now.AddHours(4):HH}:00
            [Printer]
            PrinterEnabled=true
            PrinterIp=127.0.0.1
            PrinterPort={ZebraPort}
            PrinterAutoDiscover=false
            PrinterDiscoveryHosts=127.0.0.1
            PrinterDiscoveryPorts={ZebraPort}
            [Update]
            UpdateFeedUrl=http://127.0.0.1:{Port}/updates/
            """);
        StartService();
        _shared ??= this;
    }

    private int StartBackend()
    {
        _backend = Start("node", _backendArgs, null);
        return PortFrom(_backend, "backend stand-in");
    }

    /// <summary>The loopback port a stand-in says it listens on.</summary>
    private static int PortFrom(Process process, string what)
    {
        var ready = new TaskCompletionSource<int>();
        process.OutputDataReceived += (_, e) =>
        {
            var m = e.Data == null ? null : System.Text.RegularExpressions.Regex.Match(e.Data, @"127\.0\.0\.1:(\d+)");
            if (m is { Success: true }) ready.TrySetResult(int.Parse(m.Groups[1].Value));
        };
        process.BeginOutputReadLine();
        return ready.Task.Wait(TimeSpan.FromSeconds(20)) ? ready.Task.Result : throw new InvalidOperationException(what + " did not start");
    }

    /// <summary>Sends the printer stand-in an admin line ("paper_out on") and waits until its state shows it.</summary>
    public void Zebra(string line, string flag, bool value)
    {
        _zebra.StandardInput.WriteLine(line);
        Await(() => (bool)ZebraState()[flag]! == value, line);
    }

    public JsonNode ZebraState() => JsonNode.Parse(File.ReadAllText(Path.Combine(ZebraData, "state.json")))!;

    /// <summary>Stops the backend stand-in and starts it again on the same port and data.</summary>
    public void RestartBackend()
    {
        _backend.Kill(true);
        _backend.WaitForExit();
        _backendArgs[1] = "--port=" + Port;
        StartBackend();
    }

    public void StartService()
    {
        _service = Start("dotnet", new[] { Path.Combine(ProgramDir, "SageConnector.Service.dll"), "--company", Key },
            Path.Combine(CompanyDir, "odbc.ini"));
        _service.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_serviceOutput) _serviceOutput.Add(e.Data); };
        _service.BeginOutputReadLine();
        Await(() => Get("admin/connectors")!["connected"]!.AsArray().Count > 0, "the service to connect");
    }

    /// <summary>Stops the service as Ctrl-C would, and returns its exit code.</summary>
    public int StopService()
    {
        DemoCompany.Run("kill", "-INT", _service!.Id.ToString());
        if (!_service.WaitForExit(60_000)) _service.Kill(true);
        return _service.ExitCode;
    }

    public string ServiceOutput()
    {
        lock (_serviceOutput) return string.Join("\n", _serviceOutput);
    }

    public void Emit(string evt, object? data) =>
        Admin.PostAsJsonAsync("admin/emit", new { @event = evt, data }).Result.EnsureSuccessStatusCode();

    public JsonNode? Get(string path)
    {
        var response = Admin.GetAsync(path).Result;
        return response.IsSuccessStatusCode ? JsonNode.Parse(response.Content.ReadAsStringAsync().Result) : null;
    }

    /// <summary>The payloads the connector sent under one socket event name.</summary>
    public List<JsonNode> Events(string name) =>
        Get("admin/store/events/" + name)?.AsArray().Select(e => e!["payload"]!).ToList() ?? new List<JsonNode>();

    /// <summary>As the static WaitFor, with the end of this service's log in the failure.</summary>
    public void Await(Func<bool> condition, string what, int seconds = 60)
    {
        if (!Poll(condition, seconds)) throw new TimeoutException("Timed out waiting for " + what + Tail());
    }

    /// <summary>On a timeout while the "Running service" collection's service runs, the end of its log is shown too.</summary>
    public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        if (!Poll(condition, seconds)) throw new TimeoutException("Timed out waiting for " + what + _shared?.Tail());
    }

    private static bool Poll(Func<bool> condition, int seconds)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            try { if (condition()) return true; } catch (Exception) { }
            Thread.Sleep(250);
        }
        return false;
    }

    /// <summary>The service's last 60 lines at the moment of a timeout, and whether it still runs.</summary>
    private string Tail()
    {
        var log = ServiceOutput().Split('\n');
        return $"\nat {DateTime.Now:HH:mm:ss}; the service {(_service!.HasExited ? "exited with " + _service.ExitCode : "runs")}, its output ends:\n"
            + string.Join("\n", log.Skip(Math.Max(0, log.Length - 60)));
    }

    private static Process Start(string file, string[] args, string? odbcIni, bool stdin = false)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = stdin };
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (odbcIni != null) psi.Environment["ODBCINI"] = odbcIni;
        return Process.Start(psi)!;
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            if (!file.EndsWith(".ini")) File.Copy(file, file.Replace(from, to), true);
    }

    public void Dispose()
    {
        if (_shared == this) _shared = null;
        try { if (_service is { HasExited: false }) _service.Kill(true); } catch (Exception) { }
        try { _backend.Kill(true); } catch (Exception) { }
        try { _zebra.Kill(true); } catch (Exception) { }
        foreach (var f in Directory.GetFiles(Common.Config.ConnectorConfig.AppDataDirectory, $"*.{Key}.*"))
            File.Delete(f);
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Running service")]
public class RunningServiceCollection : ICollectionFixture<RunningService>
{
}
