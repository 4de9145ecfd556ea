using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SageConnector.Common.Services;

/// <summary>
/// How a <c>connector_settings.custom_settings</c> blob is read. Two payload layouts are accepted:
/// the bare blob, and the SAME blob wrapped in a one-element array.
/// </summary>
public static class ConnectorSettingsPayload
{
    /// <summary>Whatever JSON arrived — the bare blob, or a one-element array — as its single settings object. Null when it isn't one.</summary>
    private static JObject? Object(string? json)
    {
        // Blank input is read as "{}". An array whose first element is not an object gives null,
        // and an empty array also ends as null below. Malformed JSON throws JsonReaderException to
        // the caller.
        if (JToken.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) is JArray a && a.Count > 0) return a[0] as JObject;
        return JToken.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JObject;
    }

    /// <summary>
    /// The whole blob as ONE object: the schedule settings, whether
    /// <c>sentinel_interval_seconds</c> was present at all, and its clamped value.
    /// The settings are <c>null</c> when the blob isn't an object or carries none of their keys.
    /// </summary>
    public static (ConnectorScheduleSettings? Settings, bool HasSentinel, int? ClampedSentinel) Parse(string? json)
    {
        var obj = Object(json);
        if (obj is null) return (null, false, null);

        // Only the snake_case key is range-checked. The camelCase sentinelIntervalSeconds key is
        // copied into settings unchecked.
        var hasSentinel = obj.ContainsKey("sentinel_interval_seconds");
        var clamped = hasSentinel ? SiteInterval(obj) : null;
        // A blob carrying only sentinel_interval_seconds yields null settings but still reports
        // HasSentinel.
        var settings = obj.ContainsKey("sentinelIntervalSeconds") ||
                       obj.ContainsKey("reconWindow") ||
                       obj.ContainsKey("reconNightlyOnly")
            ? obj.ToObject<ConnectorScheduleSettings>()
            : null;

        return (settings, hasSentinel, clamped);
    }

    /// <summary>
    /// The <c>sentinel_interval_seconds</c> value: 5–3600, else null so the connector keeps what it has.
    /// </summary>
    public static int? SiteInterval(string? json)
    {
        var obj = Object(json);
        return obj is not null ? SiteInterval(obj) : null;
    }

    private static int? SiteInterval(JObject obj)
    {
        var raw = obj["sentinel_interval_seconds"];
        if (raw is null || raw.Type == JTokenType.Null) return null;
        // Numbers sent as strings such as "60" are accepted. Example: 4 or 3601 gives null.
        return int.TryParse(raw.ToString(), out var n) && n >= 5 && n <= 3600 ? n : null;
    }
}
