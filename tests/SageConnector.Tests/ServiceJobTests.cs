/*
 * Runs the service's background jobs end to end against the backend's admin API: registration and
 * heartbeats, version and ping, connector settings, warnings sent as logs, and stopping and
 * reconnecting. It also covers certificate-based login, full and per-type syncs, deferral to the
 * night window, and the change sentinel. Most tests start a job with Emit, then wait on the
 * backend's events, its mirror store or the service's console output, since the service answers in
 * its own time. The sentinel test starts a service of its own, so that state left in the shared
 * one cannot hold it back.
 */
using System.Net.Http.Json;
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
        JsonNode? status = null;
        // The file is parsed again on each poll until IsSageConnected is true, and status keeps
        // that last parse for the ConnectorId check below.
        RunningService.WaitFor(() => (status = JsonNode.Parse(File.ReadAllText(statusFile)))!["IsSageConnected"]!.GetValue<bool>(),
            "the status file to show Sage connected");
        Assert.Equal(RunningService.ConnectorId, (string?)status!["ConnectorId"]);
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
        // The window starts five hours from now and lasts one hour, so the current time falls
        // outside it.
        var window = $"{DateTime.Now.AddHours(5):HH}:00-{DateTime.Now.AddHours(6):HH}:00";
        _svc.Emit("connector_settings", new { sentinel_interval_seconds = 45, reconWindow = window, reconNightlyOnly = true });
        // The service answers the settings with connector_settings_applied, which carries the
        // interval it now uses.
        RunningService.WaitFor(() => _svc.Events("connector_settings_applied").Any(e => (int?)e["sentinelIntervalSeconds"] == 45),
            "connector_settings_applied with the site's interval");
        RunningService.WaitFor(() => _svc.ServiceOutput().Contains("reconciliation window " + window), "the window to be applied");

        // A null interval hands the change check back to the config's own.
        _svc.Emit("connector_settings", new { sentinel_interval_seconds = (int?)null });
        RunningService.WaitFor(() => _svc.Events("connector_settings_applied").Any(e => (int?)e["sentinelIntervalSeconds"] == 5),
            "connector_settings_applied with the config's interval");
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
        // Stopping must exit with code 0 and log worker stopping; the service is then started
        // again for the tests that follow.
        Assert.Equal(0, _svc.StopService());
        Assert.Contains("worker stopping", _svc.ServiceOutput());
        _svc.StartService();

        // Restarting the backend drops the socket; the test waits up to 120 seconds for the
        // service to reappear in the connected list.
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
        // Loads the certificate and key the backend issued for this connector; with them the
        // socket connects.
        Assert.True(issued.LoadFromFile(_svc.CertificatePath), issued.LoadError);
        using (var accepted = new SocketService(config, issued, new ConnectionStatus()))
        {
            await accepted.ConnectAsync();
            Assert.True(accepted.IsConnected);
        }

        // A certificate of the right name that the backend never issued.
        using var rsa = RSA.Create(2048);
        // A fresh 2048-bit key and the connector's id as CN, valid from yesterday for thirty days,
        // so only the issuer differs from the accepted certificate.
        var request = new CertificateRequest("CN=" + RunningService.ConnectorId, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var own = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var pem = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pem");
        // LoadFromFile takes the certificate and the PKCS#8 private key from one PEM file, which
        // is deleted once loaded.
        File.WriteAllText(pem, own.ExportCertificatePem() + "\n" + rsa.ExportPkcs8PrivateKeyPem());
        var stranger = new CertificateAuth(null);
        Assert.True(stranger.LoadFromFile(pem), stranger.LoadError);
        File.Delete(pem);
        using var refused = new SocketService(config, stranger, new ConnectionStatus());
        // The backend refuses the token signed with this key, so ConnectAsync throws and the
        // service stays disconnected.
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync());
        Assert.False(refused.IsConnected);
    }

    /// <summary>
    /// Returns the rows the backend holds for this connector and type, or an empty object when the
    /// store answers with nothing.
    /// </summary>
    private JsonObject Mirror(string type) =>
        _svc.Get($"admin/store/mirror/{RunningService.ConnectorId}/{type}/rows")?.AsObject() ?? new JsonObject();

    [Fact]
    public void SyncAll_SendsEveryFamily_AndSkipsATypeTheServerRefuses()
    {
        // Funds are marked refused before the full, forced sync, which then logs the refusal and
        // sends no funds rows, while the other families still arrive.
        _svc.Admin.PostAsJsonAsync("admin/refuse-type", new { entity_type = "funds" }).Result.EnsureSuccessStatusCode();
        _svc.Emit("sync_request", new { type = "all", fullSync = true, force = true });

        RunningService.WaitFor(() => Mirror("customers").ContainsKey("ABS001"), "customers");
        RunningService.WaitFor(() => Mirror("departments").Count > 0, "a reference table through bulk-sync");
        RunningService.WaitFor(() => Mirror("audit_vat").Count > 0, "the banded VAT audit");
        RunningService.WaitFor(() => _svc.Events("sync_keys").Any(k => (string?)k["type"] == "products"), "the product keys");
        RunningService.WaitFor(() => _svc.ServiceOutput().Contains("funds: this server does not take it"), "funds refused");
        Assert.Empty(Mirror("funds"));

        // A direct ask takes the type off the refused list and tries it again.
        _svc.Admin.PostAsJsonAsync("admin/refuse-type", new { entity_type = "funds", refuse = false }).Result.EnsureSuccessStatusCode();
        _svc.Emit("sync_request", new { type = "funds" });
        RunningService.WaitFor(() => Mirror("funds").Count > 0, "funds once the server takes them");
    }

    [Fact]
    public void AFullRequestOutsideTheNightWindow_IsDeferred()
    {
        // Without force, a full sync asked for outside the night window is deferred and logged as
        // deferred.
        _svc.Emit("sync_request", new { type = "suppliers", fullSync = true });
        RunningService.WaitFor(() => _svc.ServiceOutput().Contains("Sync request suppliers (fullSync, not forced) deferred to night"),
            "the deferral");
    }

    [Fact]
    public void TheSentinel_SendsAChangedRow_AndAKeySweepAfterADelete()
    {
        // A service of its own: in the shared one, a write another test has refused as "in use"
        // backs Sage off for ten minutes, and the sweep is owed until then.
        using var svc = new RunningService();
        // Inserts a product with the current time as its modify date straight into the database,
        // and reads the new STOCK row count in the same sqlite3 call.
        var count = DemoCompany.Run("sqlite3", svc.Database,
            "INSERT INTO STOCK (STOCK_CODE, DESCRIPTION, SALES_PRICE, RECORD_MODIFY_DATE, RECORD_DELETED) " +
            $"VALUES ('SENT-1', 'Sentinel widget', 9.5, '{DateTime.Now:yyyy-MM-dd HH:mm:ss}', 0); SELECT COUNT(*) FROM STOCK;").Trim();
        // Waits up to 300 seconds for the sentinel to notice SENT-1 and mirror it.
        svc.Await(() => svc.Get($"admin/store/mirror/{RunningService.ConnectorId}/products/rows")!.AsObject().ContainsKey("SENT-1"),
            "the new product within a sentinel interval", 300);
        // A row that comes and goes between two checks leaves the count where it was: the first
        // pass may send SENT-1 after counting without it, so the delete waits for a count with it.
        var state = Path.Combine(ConnectorConfig.AppDataDirectory, $"sentinel_state.{svc.Key}.json");
        // Re-reads the sentinel's saved snapshot until its products count equals the count taken
        // with SENT-1 in place.
        svc.Await(() => JsonNode.Parse(File.ReadAllText(state))!["Snapshots"]!["products"]!["RecordCount"]!.ToString() == count,
            "the sentinel to count SENT-1");

        // Only keys sent after the delete: a full sync's list from before it lacks SENT-1 as well.
        var sent = svc.Events("sync_keys").Count;
        DemoCompany.Run("sqlite3", svc.Database, "DELETE FROM STOCK WHERE STOCK_CODE = 'SENT-1';");
        // The sweep appears as a products sync_keys event whose key list no longer has SENT-1.
        svc.Await(() => svc.Events("sync_keys").Skip(sent).Any(k => (string?)k["type"] == "products"
            && !k["keys"]!.AsArray().Any(x => (string?)x == "SENT-1")), "the purge key sweep", 300);
    }
}
