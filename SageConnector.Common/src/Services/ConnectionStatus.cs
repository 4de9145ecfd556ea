using Newtonsoft.Json;
using SageConnector.Common.Config;

namespace SageConnector.Common.Services;

/// <summary>
/// Connection status shared between the connector service and tray application.
/// Written as status.json inside the company's state directory.
/// </summary>
public class ConnectionStatus
{
    /// <summary>
    /// Each company has its own file. Load and Save use the current company, while LoadFrom can
    /// read any path.
    /// </summary>
    private static string StatusFilePath => CompanyContext.StatePath("status.json");

    public bool IsConnected { get; set; }
    public bool IsSageConnected { get; set; }
    /// <summary>Why Sage isn't connecting right now, verbatim. Null once it is.</summary>
    public string? SageError { get; set; }
    /// <summary>What kind of error <see cref="SageError"/> is.</summary>
    public string? SageErrorKind { get; set; }
    /// <summary>The SDO login user currently held — never credentials.</summary>
    public string? SageLoginUser { get; set; }
    /// <summary>True when the connector fell back to a fallback Sage user.</summary>
    public bool SageOnFallbackUser { get; set; }
    /// <summary>True when the connector reconnects itself.</summary>
    public bool SageSelfHeals { get; set; }
    /// <summary>True when self-healing gave up.</summary>
    public bool SageSelfHealFailed { get; set; }
    /// <summary>Plain-English line about self-healing.</summary>
    public string? SageSelfHealNote { get; set; }
    /// <summary>Restarts of the SDO session within the last hour.</summary>
    public int SdoSessionRestartsLastHour { get; set; }
    public DateTime? LastConnectedAt { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string? LastSyncType { get; set; }
    public int SyncSuccessCount { get; set; }
    public int SyncFailureCount { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAt { get; set; }
    public string ServerUrl { get; set; } = "";
    public string? Version { get; set; }
    public string ConnectorId { get; set; } = "";
    public int ProcessId { get; set; }

    /// <summary>True while this service is doing real work.</summary>
    public bool Busy { get; set; }
    /// <summary>What the busy work is, in plain words.</summary>
    public string? BusyWhat { get; set; }
    /// <summary>When the current busy job started.</summary>
    public DateTime? LastBusyAt { get; set; }
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(StatusFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Every save stamps this, and IsStale measures from it, so a writer that stops saving
            // shows as stale.
            UpdatedAt = DateTime.UtcNow;
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // The file is written in place. A reader that catches it mid-write gets a parse
            // failure, which LoadFrom turns into null and Load into a blank status.
            File.WriteAllText(StatusFilePath, json);
        }
        catch
        {
            // Ignore write failures - status is best-effort
        }
    }

    /// <summary>
    /// Reads a status file by path. Shared-read so a writer can hold the file open.
    /// </summary>
    public static ConnectionStatus? LoadFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // Sharing read, write and delete lets the service keep writing or replacing the file
            // while the tray reads it.
            using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var r = new StreamReader(f);
            return JsonConvert.DeserializeObject<ConnectionStatus>(r.ReadToEnd());
        }
        catch { return null; }
    }

    public static ConnectionStatus Load()
    {
        try
        {
            if (File.Exists(StatusFilePath))
            {
                var json = File.ReadAllText(StatusFilePath);
                // A file containing JSON "null" also yields a blank status.
                return JsonConvert.DeserializeObject<ConnectionStatus>(json) ?? new ConnectionStatus();
            }
        }
        catch
        {
            // Ignore read failures
        }

        // A fallback status has UpdatedAt set to now, so a missing or unreadable file does not
        // look stale.
        return new ConnectionStatus();
    }

    public void RecordSync(string syncType)
    {
        LastSyncAt = DateTime.UtcNow;
        LastSyncType = syncType;
        SyncSuccessCount++;
        Save();
    }

    public void RecordError(string error)
    {
        LastError = error;
        LastErrorAt = DateTime.UtcNow;
        SyncFailureCount++;
        Save();
    }

    public void SetConnected(bool connected, string? serverUrl = null)
    {
        IsConnected = connected;
        if (connected)
        {
            LastConnectedAt = DateTime.UtcNow;
            // On disconnect, LastConnectedAt and ServerUrl keep their last known values.
            if (serverUrl != null)
                ServerUrl = serverUrl;
        }
        Save();
    }

    public bool IsStale(TimeSpan maxAge)
    {
        // Example: with a 2-minute maxAge, a status last saved 3 minutes ago is stale.
        return DateTime.UtcNow - UpdatedAt > maxAge;
    }
}
