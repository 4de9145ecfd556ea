using Microsoft.Extensions.Logging;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Services;

namespace SageConnector.Tray;

/// <summary>
/// The setup wizard's pairing, apart from its window: connects to the backend's pairing namespace
/// with the token the user typed and, when the backend pushes the certificate, saves it where the
/// config names and the connector id into config.ini.
/// </summary>
public class ConnectorPairing
{
    private readonly ILogger? _logger;

    public ConnectorPairing(string configPath, ILogger? logger = null)
    {
        ConfigPath = configPath;
        _logger = logger;
        // A missing file gives the defaults; Save creates it.
        Config = ConnectorConfig.Load(configPath);
    }

    /// <summary>
    /// config.ini beside the program, else the one under CommonApplicationData, as the config form
    /// and the tray's first-run check pick it.
    /// </summary>
    public static string DefaultConfigPath()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.ini");
        return File.Exists(path)
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SageConnector", "config.ini");
    }

    public string ConfigPath { get; }
    public ConnectorConfig Config { get; }
    public string? LastError { get; private set; }

    /// <summary>Where the certificate was saved by the last good pairing.</summary>
    public string? CertificateFile { get; private set; }

    /// <summary>How long to wait for the backend to push the certificate (an administrator may have to approve).</summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>Progress lines for the wizard; raised on the socket's thread.</summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>The server the config already names (its WebSocketUrl without /ws/sage), for the wizard to offer.</summary>
    public string ServerUrl
    {
        get
        {
            var url = Config.WebSocketUrl.TrimEnd('/');
            return url.EndsWith("/ws/sage", StringComparison.OrdinalIgnoreCase) ? url.Substring(0, url.Length - 8) : url;
        }
    }

    /// <summary>
    /// Pairs with the server: true once the pushed certificate is saved and loads, and config.ini
    /// names it with the connector id the backend gave; otherwise false with LastError.
    /// </summary>
    public async Task<bool> PairAsync(string serverUrl, string pairingToken, CancellationToken cancellationToken = default)
    {
        LastError = null;
        serverUrl = serverUrl.Trim();
        pairingToken = pairingToken.Trim();
        if (serverUrl.Length == 0 || pairingToken.Length == 0)
        {
            LastError = "Enter the server URL and the pairing token.";
            return false;
        }

        var result = new TaskCompletionSource<CertificateReceivedEventArgs?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var socket = new SocketService(Config, new CertificateAuth(null), new ConnectionStatus());
        socket.PairingStatusChanged += (_, e) => Report($"{e.Status}: {e.Message}");
        socket.PairingRejected += (_, e) =>
        {
            LastError = "Pairing rejected: " + e.Reason;
            result.TrySetResult(null);
        };
        socket.CertificateReceived += (_, e) => result.TrySetResult(e);

        try
        {
            var machine = new PairingMachineInfo
            {
                SageVersion = Config.SageVersion > 0 ? Config.SageVersion : null,
                SageDataPath = string.IsNullOrWhiteSpace(Config.SageDataPath) ? null : Config.SageDataPath,
                OsVersion = Environment.OSVersion.VersionString
            };
            if (!string.IsNullOrWhiteSpace(Config.ConnectorId))
                machine.ConnectorId = Config.ConnectorId;

            Report($"Connecting to {serverUrl} as {machine.ConnectorId}...");
            await socket.ConnectPairingModeAsync(serverUrl, pairingToken, machine, cancellationToken);
            Report("Connected; waiting for the server to approve the pairing...");

            var done = await Task.WhenAny(result.Task, Task.Delay(Timeout, cancellationToken));
            if (done != result.Task)
            {
                cancellationToken.ThrowIfCancellationRequested();
                LastError = $"No certificate from the server within {Timeout.TotalMinutes:0} min";
                return false;
            }

            var push = await result.Task;
            return push != null && SaveCertificate(push, serverUrl);
        }
        catch (OperationCanceledException)
        {
            LastError = "Pairing cancelled";
            return false;
        }
        catch (Exception ex)
        {
            LastError = $"Could not reach the pairing server: {ex.Message}";
            _logger?.LogWarning(ex, "Pairing with {Server} failed", serverUrl);
            return false;
        }
        finally
        {
            // Dispose waits up to 5 s for the socket to close; keep that off the caller's thread.
            await Task.Run(socket.Dispose);
        }
    }

    private bool SaveCertificate(CertificateReceivedEventArgs push, string serverUrl)
    {
        try
        {
            var path = string.IsNullOrWhiteSpace(Config.CertificatePath)
                ? Path.Combine(ConnectorConfig.AppDataDirectory, "connector.pem")
                : Config.CertificatePath;
            // A relative certificate path is taken from the config file's folder, as the config form reads it.
            var file = Path.IsPathRooted(path) ? path : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ConfigPath)) ?? "", path);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllText(file, push.Certificate);

            var auth = new CertificateAuth(null);
            if (!auth.LoadFromFile(file))
            {
                LastError = "The certificate the server sent cannot be used: " + auth.LoadError;
                return false;
            }

            Config.CertificatePath = path;
            if (!string.IsNullOrWhiteSpace(push.ConnectorId))
                Config.ConnectorId = push.ConnectorId;
            Config.WebSocketUrl = ToWebSocketUrl(serverUrl) + "/ws/sage";
            Config.Save(ConfigPath);

            CertificateFile = file;
            Report($"Paired as {Config.ConnectorId}; certificate saved to {file}");
            _logger?.LogInformation("Paired as {ConnectorId}; certificate saved to {Path}", Config.ConnectorId, file);
            return true;
        }
        catch (Exception ex)
        {
            LastError = $"Could not save the certificate: {ex.Message}";
            return false;
        }
    }

    /// <summary>http(s):// becomes ws(s)://, as the pairing connection converts it.</summary>
    private static string ToWebSocketUrl(string serverUrl)
    {
        var url = serverUrl.TrimEnd('/');
        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return "wss://" + url.Substring(8);
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return "ws://" + url.Substring(7);
        return url;
    }

    private void Report(string message)
    {
        _logger?.LogInformation("{Message}", message);
        StatusChanged?.Invoke(this, message);
    }
}
