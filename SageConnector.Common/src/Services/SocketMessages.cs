using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SocketIOClient;
using SocketIOClient.Transport;

namespace SageConnector.Common.Services;

/// <summary>
/// Request from the cloud to perform a full or incremental sync.
/// </summary>
public class SyncRequest
{
    /// <summary>
    /// Discriminator picked up by the WebSocket dispatcher:
    ///   "full_sync"         — sync every supported entity type (reference + history).
    ///   "references_sync"   — reference-only (autonomous; no _force_triggered_sync).
    ///   ""                  — defaults to references-only via the FullSync flag (legacy).
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; } = "";

    /// <summary>
    /// Meaningful only when Type is empty; that is the legacy path the Type comment describes.
    /// </summary>
    [JsonProperty("fullSync")]
    public bool FullSync { get; set; }

    /// <summary>
    /// Nullable, so a payload without "since" reads as null rather than DateTime.MinValue.
    /// </summary>
    [JsonProperty("since")]
    public DateTime? Since { get; set; }

    /// <summary>
    /// Camel-case "requestId", unlike the snake_case "request_id" on WriteRequest; each contract
    /// keeps its own key style.
    /// </summary>
    [JsonProperty("requestId")]
    public string? RequestId { get; set; }

    /// <summary>
    /// Flag for a manual "refetch everything" trigger. When true, the
    /// WebSocket handler treats the call as a full sync regardless of other
    /// fields. Older senders don't send it, so the default stays false.
    /// </summary>
    [JsonProperty("force")]
    public bool Force { get; set; }

    /// <summary>
    /// Server-side routing for per-customer cadence. When non-empty, the Sage
    /// side should sync only the Sage_Customer rows whose CustomerAccount is
    /// in this list, ignoring its local policy gate. Empty (default) means the
    /// Sage side applies its own local policy.
    /// </summary>
    [JsonProperty("accountRefs")]
    public List<string>? AccountRefs { get; set; }
}

/// <summary>Machine info sent during pairing initiation.</summary>
public class PairingMachineInfo
{
    /// <summary>
    /// Defaults to the machine name, so ConnectorId and MachineName are equal unless a caller sets
    /// one of them.
    /// </summary>
    public string ConnectorId { get; set; } = Environment.MachineName;
    public string MachineName { get; set; } = Environment.MachineName;
    public int? SageVersion { get; set; }
    public string? SageDataPath { get; set; }
    public string? OsVersion { get; set; }
}

/// <summary>Fired when the cloud has pushed a signed certificate after approval.</summary>
public class CertificateReceivedEventArgs : EventArgs
{
    public string Certificate { get; set; } = "";
    public string ConnectorId { get; set; } = "";
}

/// <summary>Fired when an admin rejects the pairing request.</summary>
public class PairingRejectedEventArgs : EventArgs
{
    public string Reason { get; set; } = "";
}

public class PairingStatusEventArgs : EventArgs
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// Same fields as PairingStatusEventArgs; keep the two in step when a field is added.
/// </summary>
internal class PairingStatusResponse
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// Mirrors CertificateReceivedEventArgs field for field.
/// </summary>
internal class CertificatePushResponse
{
    public string Certificate { get; set; } = "";
    public string ConnectorId { get; set; } = "";
}

internal class PairingRejectedResponse
{
    public string Status { get; set; } = "";
    /// <summary>
    /// Nullable here, while PairingRejectedEventArgs.Reason defaults to empty, so mapping code
    /// decides what a missing reason becomes.
    /// </summary>
    public string? Reason { get; set; }
}
