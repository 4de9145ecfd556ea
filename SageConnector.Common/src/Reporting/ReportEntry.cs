using System.Text.Json.Serialization;

namespace SageConnector.Common.Reporting;

/// <summary>
/// One reportable line, exactly the shape that <c>POST /v1/ingest</c>
/// takes once it is in the outbox, so nothing between here and the site has
/// to know what produced it.
/// </summary>
public sealed class ReportEntry
{
    /// <summary>Unique per entry, so the site can drop a duplicate if a delivery is ever retried after it already landed.</summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>Always UTC, so entries from every time zone compare on the same clock once stored.</summary>
    [JsonPropertyName("at")] public DateTime At { get; set; }
    /// <summary>
    /// Overflow notices are written with "Warning".
    /// </summary>
    [JsonPropertyName("level")] public string Level { get; set; } = "";
    /// <summary>
    /// Also names the outbox file (process-yyyyMMdd.jsonl), which decides which companies ship the
    /// entry.
    /// </summary>
    [JsonPropertyName("process")] public string Process { get; set; } = "";
    /// <summary>
    /// Null optional fields are left out of the written line.
    /// </summary>
    [JsonPropertyName("version")] public string? Version { get; set; }
    [JsonPropertyName("context")] public string? Context { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("exception")] public string? Exception { get; set; }
}

/// <summary>
/// What one ship pass takes. <see cref="EndPositions"/> is saved only once
/// the site has taken the entries, so nothing in between can lose one.
/// </summary>
public sealed class ReportBatch
{
    /// <summary>
    /// In read order: oldest day first, then the order within each file.
    /// </summary>
    public List<ReportEntry> Entries { get; } = new();
    /// <summary>
    /// Maps a file name to the byte offset just past the last line consumed. MarkDelivered saves
    /// these values.
    /// </summary>
    public Dictionary<string, long> EndPositions { get; } = new();
}
