using Newtonsoft.Json;

namespace SageConnector.Common.Services;

/// <summary>
/// The scheduling knobs the seller site controls, read from this connector's
/// <c>connector_settings.custom_settings</c>. Null on any property means
/// "not set — keep what's installed".
/// </summary>
public class ConnectorScheduleSettings
{
    /// <summary>How often the connector checks Sage for changes (5–3600s; the server validates).</summary>
    [JsonProperty("sentinelIntervalSeconds")]
    public int? SentinelIntervalSeconds { get; set; }

    /// <summary>Nightly reconciliation window, contractor LOCAL time ("19:00-21:00").</summary>
    [JsonProperty("reconWindow")]
    public string? ReconWindow { get; set; }

    /// <summary>Whether reconciliation runs only at night.</summary>
    [JsonProperty("reconNightlyOnly")]
    public bool? ReconNightlyOnly { get; set; }
}
