using System.Text.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Services;

/// <summary>
/// Decides what the syncer does with a type a server has <b>refused in so many words</b> —
/// the one signal we trust. Only an explicit "I don't take that" is obeyed; a 500, a timeout,
/// silence, reaching no endpoint at all all stay merely <i>failures</i>, which is no ground
/// to stop ever trying the type again.
///
/// The caller supplies the clock; the class does its own locking.
/// </summary>
public sealed class RefusedSyncTypes
{
    /// <summary>
    /// How the <b>server</b> names the refusal in a sync response:
    ///   { "code":"sync_unknown_entity_type", "errors":["Unknown sync type: openCheck"] }
    /// Two spellings, same situation.
    /// </summary>
    private static readonly string[] UnknownTypeMarkers = { "sync_unknown_entity_type", "Unknown sync type" };

    public static bool IsUnknownTypeRefusal(IEnumerable<string>? errors)
        => errors is not null
           && errors.Any(e => e is not null
                              && UnknownTypeMarkers.Any(m => e.Contains(m, StringComparison.OrdinalIgnoreCase)));

    /// <summary>A type no healthy server supports is aborted this often, not every hour.</summary>
    public static readonly TimeSpan RetryEvery = TimeSpan.FromDays(7);

    /// <summary>The persisted shape: what a user edits when the server has changed its mind.</summary>
    public sealed class Entry
    {
        [JsonPropertyName("refusedAtUtc")]
        public DateTime RefusedAtUtc { get; set; }

        [JsonPropertyName("lastTriedUtc")]
        public DateTime LastTriedUtc { get; set; }
    }

    public enum Decision
    {
        /// <summary>Not flagged — the normal path for every type a server takes.</summary>
        Sync,

        /// <summary>Flagged and not yet due: no request is made, nothing is logged per tick.</summary>
        Skip,

        /// <summary>Flagged but due its weekly re-check: one real attempt, and the outcome decides.</summary>
        Retry,
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Entry> _refused = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _skipLogged = new(StringComparer.OrdinalIgnoreCase);

    public Decision Decide(string type, DateTime nowUtc)
    {
        lock (_lock)
        {
            if (!_refused.TryGetValue(type, out var e)) return Decision.Sync;

            if (nowUtc - e.LastTriedUtc < RetryEvery) return Decision.Skip;

            e.LastTriedUtc = nowUtc;
            _skipLogged.Remove(type);   // the next weekly skip line is news again
            return Decision.Retry;
        }
    }

    /// <summary>
    /// Record the refusal. Returns whether the type is <b>newly</b> flagged — the caller
    /// logs and announces exactly once, on that edge.
    /// </summary>
    public bool RecordRefused(string type, DateTime nowUtc)
    {
        lock (_lock)
        {
            if (_refused.TryGetValue(type, out var e)) { e.LastTriedUtc = nowUtc; return false; }
            _refused[type] = new Entry { RefusedAtUtc = nowUtc, LastTriedUtc = nowUtc };
            _skipLogged.Remove(type);
            return true;
        }
    }

    /// <summary>
    /// The one way out of the flag: a sync that completes, or retiring the type, removes it.
    /// Idempotent — returns whether there was anything to remove.
    /// </summary>
    public bool Clear(string type)
    {
        lock (_lock) { _skipLogged.Remove(type); return _refused.Remove(type); }
    }

    public DateTime? RefusedAt(string type)
    {
        lock (_lock) return _refused.TryGetValue(type, out var e) ? e.RefusedAtUtc : null;
    }

    /// <summary>
    /// True exactly once per refusal — so the weekly skip is a line in the log, not twenty-four.
    /// </summary>
    public bool ShouldLogSkip(string type)
    {
        lock (_lock) return _skipLogged.Add(type);
    }

    public static string SkipMessage(string type, DateTime refusedAtUtc)
        => $"{type}: this server does not take it (refused {refusedAtUtc:yyyy-MM-dd HH:mm} UTC); skipped, retried weekly";

    public IReadOnlyCollection<string> Types
    {
        get { lock (_lock) return _refused.Keys.ToList(); }
    }

    public string ToJson()
    {
        lock (_lock) return JsonSerializer.Serialize(_refused, new JsonSerializerOptions { WriteIndented = true });
    }

    public static RefusedSyncTypes FromJson(string? json)
    {
        var o = new RefusedSyncTypes();
        if (string.IsNullOrWhiteSpace(json)) return o;

        try
        {
            var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(json);
            if (entries is null) return o;
            foreach (var (type, e) in entries)
                if (!string.IsNullOrWhiteSpace(type) && e is not null) o._refused[type] = e;
        }
        catch (JsonException)
        {
            // A file the user mangled is an empty list, not a crash at startup.
        }
        return o;
    }
}
