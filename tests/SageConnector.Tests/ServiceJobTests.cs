using System.Text.Json.Nodes;
using SageConnector.Common.Config;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The running service's jobs, started from the backend stand-in's admin API.</summary>
[Collection("Running service")]
public class ServiceJobTests
{
    private readonly RunningService _svc;

    public ServiceJobTests(RunningService svc) => _svc = svc;

    [Fact]
    public void Start_RegistersHeartbeatsAndKeepsTheStatusFile()
    {
        RunningService.WaitFor(() => _svc.Events("connector_register").Count > 0, "connector_register");
        RunningService.WaitFor(() => _svc.Events("heartbeat").Count > 0, "a heartbeat");
        var statusFile = Path.Combine(ConnectorConfig.AppDataDirectory, $"status.{_svc.Key}.json");
        RunningService.WaitFor(() => JsonNode.Parse(File.ReadAllText(statusFile))!["IsSageConnected"]!.GetValue<bool>(),
            "the status file to show Sage connected");
        Assert.Equal(RunningService.ConnectorId, (string?)_svc.Events("connector_register")[0]["connectorId"]);
    }

    [Fact]
    public void GetVersionAndPing_AreAnswered()
    {
        _svc.Emit("get_version", null);
        _svc.Emit("ping", null);
        RunningService.WaitFor(() => _svc.Events("version_info").Count > 0, "version_info");
        RunningService.WaitFor(() => _svc.Events("pong").Count > 0, "pong");
    }

    [Fact]
    public void ConnectorSettings_ChangeTheScheduleAndAreAnswered()
    {
        _svc.Emit("connector_settings", new { sentinel_interval_seconds = 45, reconWindow = "01:00-02:00", reconNightlyOnly = true });
        RunningService.WaitFor(() => _svc.Events("connector_settings_applied").Any(e => (int?)e["sentinelIntervalSeconds"] == 45),
            "connector_settings_applied with the site's interval");
        RunningService.WaitFor(() => _svc.ServiceOutput().Contains("reconciliation window 01:00-02:00"), "the window to be applied");
    }

    [Fact]
    public void Warnings_AreShippedAsConnectorLog()
    {
        // A settings frame that carries nothing is logged as a warning.
        _svc.Emit("connector_settings", new { nothing = 1 });
        RunningService.WaitFor(() => _svc.Events("connector_log").Any(e => e.ToJsonString().Contains("carried nothing")),
            "the warning in connector_log", 90);
    }

    [Fact]
    public void CtrlC_StopsCleanly_AndALostBackendIsReconnected()
    {
        Assert.Equal(0, _svc.StopService());
        Assert.Contains("worker stopping", _svc.ServiceOutput());
        _svc.StartService();

        _svc.RestartBackend();
        RunningService.WaitFor(() => _svc.Get("admin/connectors")!["connected"]!.AsArray().Count > 0, "the service to reconnect", 120);
    }
}
