using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using SageConnector.Common.Auth;
using SageConnector.Common.Services;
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

    [Fact]
    public async Task TheBackendTakesOnlyATokenSignedWithTheCertificateItIssued()
    {
        var config = new ConnectorConfig
        {
            ConnectorId = RunningService.ConnectorId, Pin = "1234", WebSocketUrl = $"ws://127.0.0.1:{_svc.Port}/ws/sage",
        };
        var issued = new CertificateAuth(null);
        Assert.True(issued.LoadFromFile(_svc.CertificatePath), issued.LoadError);
        using (var accepted = new SocketService(config, issued, new ConnectionStatus()))
        {
            await accepted.ConnectAsync();
            Assert.True(accepted.IsConnected);
        }

        // A certificate of the right name that the backend never issued.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + RunningService.ConnectorId, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var own = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pem = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pem");
        File.WriteAllText(pem, own.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem());
        var stranger = new CertificateAuth(null);
        Assert.True(stranger.LoadFromFile(pem), stranger.LoadError);
        File.Delete(pem);
        using var refused = new SocketService(config, stranger, new ConnectionStatus());
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync());
        Assert.False(refused.IsConnected);
    }
}
