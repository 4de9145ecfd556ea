using System.Text.Json;
using System.Text.Json.Serialization;
using SageConnector.Common.Config;

namespace SageConnector.Common.Update;

/// <summary>
/// Where the update signals live. Everything the service and the updater
/// exchange lives under this directory.
/// </summary>
public static class UpdatePaths
{
    /// <summary>Named system-wide so the updater and all services share ONE swap lock.</summary>
    public const string SwapMutexName = @"Global\SageConnectorSwap";

    public const string RecoverTaskName = "SageConnector Update Recover";

    /// <summary>
    /// Backups sits beside this folder rather than under it, so clearing Root leaves the backups in
    /// place.
    /// </summary>
    public static string Root => Path.Combine(ConnectorConfig.AppDataDirectory, "update");
    public static string Downloads => Path.Combine(Root, "downloads");
    public static string UpdaterDir => Path.Combine(Root, "updater");
    public static string UpdaterExe => Path.Combine(UpdaterDir, "SageConnector.Updater.exe");
    public static string StatePath => Path.Combine(Root, "state.json");
    public static string JobPath => Path.Combine(Root, "job.json");
    public static string JournalPath => Path.Combine(Root, "journal.json");
    public static string ResultPath => Path.Combine(Root, "result.json");
    public static string Backups => Path.Combine(ConnectorConfig.AppDataDirectory, "backup");

    public static T? Load<T>(string path) where T : class
    {
        // A missing file and an unreadable or malformed one both give null, so callers cannot tell
        // "never written" from "corrupt".
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }

    public static void Save<T>(string path, T value)
    {
        // The '!' relies on the path having a directory part, which every path built above has.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The value is written whole to a sibling file and then renamed over the target. Readers
        // see the old or the complete new contents, and a crash mid-write leaves only the .tmp
        // behind. Two saves to one path share this .tmp name, so they must not overlap.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Json));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Indenting is for people reading the files. Load needs no options because property names come
    /// from the attributes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}

/// <summary>Per-install update state: holds and the serial check.</summary>
public sealed class UpdateState
{
    /// <summary>Highest accepted feed serial.</summary>
    [JsonPropertyName("last_serial")] public long LastSerial { get; set; }

    /// <summary>When the last update result was reported.</summary>
    [JsonPropertyName("reported_result_at")] public DateTime? ReportedResultAt { get; set; }

    /// <summary>The last upgrade offers seen from the feed.</summary>
    [JsonPropertyName("feed_offers")] public string? FeedOffers { get; set; }

    /// <summary>When <see cref="FeedOffers"/> was last checked.</summary>
    [JsonPropertyName("feed_checked_at")] public DateTime? FeedCheckedAt { get; set; }

    /// <summary>
    /// These versions are never chosen. ReleaseFeed.Choose compares them numerically, so "2.0" also
    /// holds "2.0.0".
    /// </summary>
    [JsonPropertyName("bad_versions")] public List<string> BadVersions { get; set; } = [];
}

/// <summary>The handoff the service writes for the updater (update/job.json).</summary>
public sealed class UpdateJob
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("created_at")] public DateTime CreatedAt { get; set; }

    /// <summary>The payload root.</summary>
    [JsonPropertyName("staging_dir")] public string StagingDir { get; set; } = "";

    [JsonPropertyName("install_dir")] public string InstallDir { get; set; } = "";
    [JsonPropertyName("service_exe")] public string ServiceExe { get; set; } = "";

    /// <summary>Status files that learn the outcome.</summary>
    [JsonPropertyName("status_files")] public List<string> StatusFiles { get; set; } = [];

    [JsonPropertyName("requested_by_pid")] public int RequestedByPid { get; set; }
}

/// <summary>Crash journal + backup pointer for recovery.</summary>
public sealed class UpdateJournal
{
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("backup_dir")] public string? BackupDir { get; set; }
    [JsonPropertyName("service")] public string Service { get; set; } = "";

    [JsonPropertyName("step")] public string Step { get; set; } = "";

    [JsonPropertyName("had_recovery_actions")] public bool HadRecoveryActions { get; set; }
    [JsonPropertyName("updated_at")] public DateTime UpdatedAt { get; set; }
}

/// <summary>The updater's result file.</summary>
public sealed class UpdateResult
{
    [JsonPropertyName("outcome")] public string Outcome { get; set; } = "";
    [JsonPropertyName("from")] public string From { get; set; } = "";
    [JsonPropertyName("to")] public string To { get; set; } = "";
    [JsonPropertyName("reason")] public string? Reason { get; set; }
    [JsonPropertyName("running")] public string? Running { get; set; }
    [JsonPropertyName("at")] public DateTime At { get; set; }
}
