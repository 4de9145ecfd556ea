using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Services;

/// <summary>
/// A connector that is exiting just to get a fresh Sage session writes its
/// intent, and the SUPERVISOR — which outlives the connector — acts on it.
///
/// One intent file per company, so one company's restart request cannot
/// overwrite another's identity.
/// </summary>
public sealed class ExitIntentRecord
{
    /// <summary>
    /// ShouldKill compares this with the running process id, so an intent left by an earlier
    /// process is never acted on.
    /// </summary>
    public int Pid { get; set; }
    public DateTime AtUtc { get; set; }
    /// <summary>
    /// "sdo_hang" — a Sage call never returned. "fresh_process" — routine
    /// session refresh.
    /// </summary>
    public string Kind { get; set; } = KindFreshProcess;
    /// <summary>
    /// Derived from Kind and not written to the file. Any casing of "sdo_hang" counts as hung.
    /// </summary>
    [JsonIgnore]
    public bool Hung => string.Equals(Kind, KindSdoHang, StringComparison.OrdinalIgnoreCase);
    public string Reason { get; set; } = "";
    public string? SdoProgId { get; set; }

    /// <summary>
    /// Aliases of the ExitIntent constants so the default Kind and Hung use the same strings the
    /// writer uses.
    /// </summary>
    private const string KindSdoHang = ExitIntent.KindSdoHang;
    private const string KindFreshProcess = ExitIntent.KindFreshProcess;
}

/// <summary>
/// Timing windows and file handling for exit intents. Each supervisor window is 15s longer than the
/// matching self-kill delay: 45 vs 30 when hung, 90 vs 75 when clean.
/// </summary>
public static class ExitIntent
{
    /// <summary>Self-kill delay when a Sage call hung.</summary>
    public static readonly TimeSpan SelfKillAfter = TimeSpan.FromSeconds(30);
    /// <summary>Supervisor override matching the hung self-kill.</summary>
    public static readonly TimeSpan SupervisorKillAfter = TimeSpan.FromSeconds(45);
    /// <summary>Self-kill delay for a routine fresh-process exit.</summary>
    public static readonly TimeSpan SelfKillAfterClean = TimeSpan.FromSeconds(75);
    /// <summary>Supervisor override matching the clean self-kill.</summary>
    public static readonly TimeSpan SupervisorKillAfterClean = TimeSpan.FromSeconds(90);

    /// <summary>The exit code a fresh-process request exits with (EX_TEMPFAIL),
    /// telling the supervisor how to treat the exit.</summary>
    public const int FreshProcessExitCode = 75;
    public const string KindSdoHang = "sdo_hang";
    public const string KindFreshProcess = "fresh_process";

    public static TimeSpan SelfKillAfterFor(bool hung) =>
        hung ? SelfKillAfter : SelfKillAfterClean;

    /// <summary>
    /// A null intent gets the clean 90s window.
    /// </summary>
    public static TimeSpan SupervisorKillAfterFor(ExitIntentRecord? intent) =>
        intent?.Hung == true ? SupervisorKillAfter : SupervisorKillAfterClean;

    /// <summary>Per-company intent path: exit_intent.&lt;companyKey&gt;.json.</summary>
    public static string PathFor(string appDataDirectory, string companyKey)
        => Path.Combine(appDataDirectory, "exit_intent." + companyKey + ".json");

    /// <summary>
    /// Overwrites any earlier intent at this path. Unlike Read and Clear, I/O and serialization
    /// errors reach the caller.
    /// </summary>
    public static void Write(string path, ExitIntentRecord record)
        => File.WriteAllText(path, JsonSerializer.Serialize(record));

    /// <summary>
    /// A missing, unreadable or malformed file all read as null, meaning no intent.
    /// </summary>
    public static ExitIntentRecord? Read(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ExitIntentRecord>(File.ReadAllText(path))
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors are swallowed; a file that cannot be deleted stays in place.
    /// </summary>
    public static void Clear(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// The supervisor's per-company decision: act only on an intent owned by
    /// the running pid AND only after it has aged past the window, so a young
    /// intent is never acted on early.
    /// </summary>
    public static bool ShouldKill(ExitIntentRecord? intent, int runningPid, DateTime nowUtc, TimeSpan after)
        => intent != null && intent.Pid == runningPid && nowUtc - intent.AtUtc >= after;
}
