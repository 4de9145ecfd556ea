/*
 * Exercises the tray's jobs that need no person against a prepared demo install shared through a
 * class fixture. Command-line modes run the tray and read back its exit code and output. The ODBC
 * test and the forms are driven in process. Pairing takes a one-time token from the backend's
 * admin API, pairs with it, and reads back the saved config and certificate.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tray.Tests;

/// <summary>The tray's jobs that run without a person: its command-line modes, the config form's
/// connection test, the setup wizard's pairing and the status and configuration windows' layout.</summary>
public class TrayJobTests : IClassFixture<TrayDemo>
{
    private readonly TrayDemo _demo;

    public TrayJobTests(TrayDemo demo) => _demo = demo;

    [Fact]
    public void Test_sdo_read_logs_in_through_the_engine_and_reads_the_company()
    {
        var (exit, output) = _demo.Tray("--test-sdo-read");

        // The output is the failure message, so a failed login shows why.
        Assert.True(exit == 0, output);
        Assert.Contains("Connected! Company: Demo Trading Ltd", output);
        // Each count must be non-zero and be followed by a bracketed sample code.
        Assert.Matches(@"Products: [1-9]\d*\s+Sample: \[\S+\] ", output);
        Assert.Matches(@"Customers: [1-9]\d*\s+Sample: \[\S+\] ", output);
        Assert.Matches(@"Suppliers: [1-9]\d*\s+Sample: \[\S+\] ", output);
        Assert.Contains("SDO Read Test completed successfully!", output);
    }

    [Fact]
    public void Diagnose_finds_the_engine_in_the_program_folder()
    {
        var (exit, output) = _demo.Tray("--diagnose");

        Assert.Equal(0, exit);
        Assert.Contains("SDOEngine.34: Available", output);
        Assert.Contains("Active SDO Engine: SDOEngine.40", output);
    }

    [Fact]
    public void Odbc_test_opens_the_configured_dsn_and_reports_an_unknown_one()
    {
        var config = ConnectorConfig.Load(_demo.ConfigPath);
        using (var good = new SageDataService(config, null))
            Assert.True(good.TestConnection(), good.LastError);

        // The DSN change stays in memory and is not saved.
        config.SageOdbcDsn = "NoSuchCompany";
        using var bad = new SageDataService(config, null);
        Assert.False(bad.TestConnection());
        Assert.Contains("NoSuchCompany", bad.LastError);
    }

    [Fact]
    public void Status_window_keeps_its_refresh_and_close_buttons_inside()
    {
        _demo.Display();
        using var form = new StatusForm(new ConnectionStatus());
        // Every control's bottom edge must lie within the client area, or the window cuts it off.
        foreach (System.Windows.Forms.Control c in form.Controls)
            Assert.True(c.Bottom <= form.ClientSize.Height, $"{c.Text} ends at {c.Bottom}, below {form.ClientSize.Height}");
    }

    [Fact]
    public void Configuration_form_keeps_save_and_cancel_inside_and_in_front_of_its_tabs()
    {
        _demo.Display();
        using var form = new ConfigForm();
        // The single panel on the form is the tab area.
        var tabs = form.Controls.OfType<System.Windows.Forms.Panel>().Single();
        foreach (var button in form.Controls.OfType<System.Windows.Forms.Button>())
        {
            Assert.True(button.Bottom <= form.ClientSize.Height, $"{button.Text} ends at {button.Bottom}, below {form.ClientSize.Height}");
            // In WinForms a lower child index draws in front, so each button must come before the
            // tabs.
            Assert.True(form.Controls.GetChildIndex(button) < form.Controls.GetChildIndex(tabs), $"{button.Text} is behind the tabs");
        }
    }

    [Fact]
    public async Task Setup_wizard_pairs_with_a_token_and_saves_the_pushed_certificate()
    {
        var server = _demo.Backend();
        string token;
        using (var http = new WebClient())
        {
            http.Headers[HttpRequestHeader.ContentType] = "application/json";
            // The token is issued for a fixed connector id, which the saved config must then
            // carry.
            token = (string)JObject.Parse(http.UploadString(server + "/admin/pairing-token", "{\"connectorId\":\"paired-tray\"}"))["token"]!;
        }

        var pairing = new ConnectorPairing(_demo.ConfigPath) { Timeout = TimeSpan.FromSeconds(30) };
        Assert.True(await pairing.PairAsync(server, token), pairing.LastError);

        var saved = ConnectorConfig.Load(_demo.ConfigPath);
        Assert.Equal("paired-tray", saved.ConnectorId);
        Assert.Equal("ws" + server.Substring(4) + "/ws/sage", saved.WebSocketUrl);
        var auth = new CertificateAuth(null);
        Assert.True(auth.LoadFromFile(saved.CertificatePath), auth.LoadError);
        Assert.Contains("paired-tray", auth.GetInfo()!.Subject);

        // A token pairs once.
        var again = new ConnectorPairing(_demo.ConfigPath) { Timeout = TimeSpan.FromSeconds(30) };
        // The same token is refused the second time.
        Assert.False(await again.PairAsync(server, token));
        Assert.Contains("already used", again.LastError);
    }

    [Fact]
    public void A_pushed_key_whose_private_exponent_starts_with_a_zero_byte_loads_and_signs()
    {
        // A certificate the backend stand-in issued, whose RSA private exponent is a byte shorter than the modulus.
        var pem = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "short-exponent.pem");
        var auth = new CertificateAuth(null);
        Assert.True(auth.LoadFromFile(pem), auth.LoadError);

        // The token's second part is the base64url signature over its first part.
        var token = auth.CreateAuthToken("c81", "").Split('.');
        var signature = token[1].Replace('-', '+').Replace('_', '/');
        // Base64url drops padding; a signature of length 10 gets (4 - 2) % 4 = 2 '=' and one of
        // length 12 gets none.
        signature += new string('=', (4 - signature.Length % 4) % 4);
        // The public key comes from the certificate in the same PEM, so this checks the loaded
        // private key against its own pair.
        var publicKey = new X509Certificate2(File.ReadAllBytes(pem)).GetRSAPublicKey();
        Assert.True(publicKey.VerifyData(Encoding.ASCII.GetBytes(token[0]), Convert.FromBase64String(signature),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }
}
