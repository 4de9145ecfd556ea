using System.Globalization;
using System.Text.RegularExpressions;

namespace SageConnector.Common.Services;

/// <summary>
/// A daily local-time window such as "22:00-06:00", used to gate heavyweight
/// recon to a quiet hour inside the ordinary 24/7 sentinel. Start is inclusive,
/// End exclusive. Overnight wrap (Start &gt; End) and whole-day (Start == End)
/// are both supported.
/// </summary>
public readonly record struct TimeWindow(TimeSpan Start, TimeSpan End)
{
    /// <summary>
    /// Must match DefaultReconWindow; DefaultNight.ToString() gives "22:00-06:00".
    /// </summary>
    public static readonly TimeWindow DefaultNight = new(TimeSpan.FromHours(22), TimeSpan.FromHours(6));

    /// <summary>
    /// Accepts one or two hour digits, ':' or '.', and a hyphen, en dash or em dash, with optional
    /// spaces, e.g. "7.30 – 9:00". The regex lets hours like 99 through; TryTime rejects them.
    /// </summary>
    private static readonly Regex Pattern = new(
        @"^\s*(\d{1,2})[:.](\d{2})\s*[-–—]\s*(\d{1,2})[:.](\d{2})\s*$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Parse "HH:MM-HH:MM" / "HH.MM-HH.MM"; 24:00 normalises to 00:00. Returns
    /// false when unusable, leaving <paramref name="window"/> = DefaultNight.
    /// </summary>
    public static bool TryParse(string? text, out TimeWindow window)
    {
        // Set before any return, so every false result leaves DefaultNight.
        window = DefaultNight;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var m = Pattern.Match(text);
        if (!m.Success) return false;
        if (!TryTime(m.Groups[1].Value, m.Groups[2].Value, out var s)) return false;
        if (!TryTime(m.Groups[3].Value, m.Groups[4].Value, out var e)) return false;
        window = new TimeWindow(s, e);
        return true;
    }

    private static bool TryTime(string h, string m, out TimeSpan t)
    {
        t = TimeSpan.Zero;
        var hh = int.Parse(h, CultureInfo.InvariantCulture);
        var mm = int.Parse(m, CultureInfo.InvariantCulture);
        // Minutes are checked before 24 is normalised, so "24:30" fails because hh stays 24.
        if (mm > 59) return false;
        // "22:00-24:00" becomes 22:00-00:00, a window that wraps to midnight, not a whole day.
        if (hh == 24 && mm == 0) hh = 0;
        if (hh > 23) return false;
        t = new TimeSpan(hh, mm, 0);
        return true;
    }

    /// <summary>True when Start == End (whole-day window) — always "in window".</summary>
    public bool WholeDay => Start == End;

    public bool Contains(TimeSpan timeOfDay)
    {
        if (WholeDay) return true;
        // With wrap, 22:00-06:00 contains 23:30 and 05:59 but not 06:00 or 21:59.
        return Start < End
            ? timeOfDay >= Start && timeOfDay < End
            : timeOfDay >= Start || timeOfDay < End;
    }

    /// <summary>
    /// Uses only the time of day and ignores Kind, so pass a local time such as one from
    /// UtcToUkLocal.
    /// </summary>
    public bool Contains(DateTime localTime) => Contains(localTime.TimeOfDay);

    /// <summary>
    /// Prints in the form TryParse reads back; a window parsed from "24:00" prints as "00:00".
    /// </summary>
    public override string ToString()
        => $"{(int)Start.TotalHours:00}:{Start.Minutes:00}-{(int)End.TotalHours:00}:{End.Minutes:00}";
}

/// <summary>
/// Scheduling helpers. These gate ADDITIONAL work — the 24/7 sentinel timer
/// always runs independently; recon/full-sync (the daytime contention source)
/// is only triggered from these gates or an explicit user request.
/// </summary>
public static class SyncSchedule
{
    public const int DefaultSentinelSeconds = 180;
    public const int MinSentinelSeconds = 30;
    public const int MaxSentinelSeconds = 900;
    public const string DefaultReconWindow = "22:00-06:00";
    /// <summary>
    /// The lookup runs once; if neither id resolves, null is cached and every later conversion
    /// falls back to UTC.
    /// </summary>
    private static readonly Lazy<TimeZoneInfo?> UkZone = new(() =>
    {
        foreach (var id in new[] { "Europe/London", "GMT Standard Time" })
        {
            // A missing id throws, so each failure is swallowed to try the next.
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (Exception) { continue; }
        }
        return null;
    });

    /// <summary>
    /// Sentinel reconciliation interval in seconds, clamped to the supported
    /// 30s-15min range.
    /// </summary>
    public static int ClampSentinel(int seconds)
        => Math.Clamp(seconds, MinSentinelSeconds, MaxSentinelSeconds);

    /// <summary>Parse the reconciliation window, falling back to DefaultNight.</summary>
    public static TimeWindow WindowOrDefault(string? text)
        => TimeWindow.TryParse(text, out var w) ? w : TimeWindow.DefaultNight;

    /// <summary>
    /// Whether a deferred full/references sync may START now. NightlyOnly gates
    /// it to the quiet window; otherwise anytime.
    /// </summary>
    public static bool FullReconAllowed(DateTime localNow, bool nightlyOnly, string? windowText)
        => !nightlyOnly || WindowOrDefault(windowText).Contains(localNow);

    /// <summary>
    /// Converts UTC to UK local time without relying on TimeZoneInfo.Local.
    /// Tries the IANA London id first, then the Windows id; falls back to the
    /// UTC value when neither is available.
    /// </summary>
    public static DateTime UtcToUkLocal(DateTime utc)
    {
        // Relabels the ticks as UTC without shifting them, so an Unspecified or Local input is
        // read as UTC; ConvertTimeFromUtc would reject a Local-kind value.
        var utcKind = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
        var zone = UkZone.Value;
        // Both branches return Unspecified. Without a zone the UTC clock time comes back
        // unchanged, e.g. 12:00 stays 12:00.
        return zone is null
            ? DateTime.SpecifyKind(utcKind, DateTimeKind.Unspecified)
            : DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(utcKind, zone), DateTimeKind.Unspecified);
    }
}

/// <summary>
/// Records which sync types a recon cycle actually read so a coalesced full
/// sync deferred DURING an autonomous sync is not run again immediately (it
/// would just duplicate it), while correctness backstops stay honoured.
/// </summary>
public class ReconCoverage
{
    /// <summary>
    /// Case-insensitive, so "BOMS" and "boms" count once.
    /// </summary>
    private readonly HashSet<string> _read = new(StringComparer.OrdinalIgnoreCase);

    public bool Incomplete { get; private set; }

    public void MarkRead(string syncType)
    {
        _read.Add(syncType);
        // Also records the "boms" alias, so a deferred sync named either way is matched as
        // covered.
        if (string.Equals(syncType, "bill_of_materials", StringComparison.OrdinalIgnoreCase)) _read.Add("boms");
    }
    /// <summary>
    /// Incomplete is never cleared, so one instance describes a single recon cycle.
    /// </summary>
    public void MarkNotRead() => Incomplete = true;

    /// <summary>What the completed recon covered; "all" is added only when the
    /// recon read something and was not marked incomplete.</summary>
    public ISet<string> Covered
    {
        get
        {
            // Returns a copy, so later MarkRead calls don't alter a set already handed out.
            var c = new HashSet<string>(_read, StringComparer.OrdinalIgnoreCase);
            // A recon that read nothing adds no "all", so it can't suppress a deferred full sync.
            if (!Incomplete && _read.Count > 0)
            {
                c.Add("all");
            }
            return c;
        }
    }
}

/// <summary>
/// Deduplicates full syncs deferred while a heavyweight recon is running.
/// Lock-guarded so a concurrent add vs. drain cannot lose an entity type.
/// </summary>
public class DeferredFullSyncs
{
    private readonly object _lock = new();
    private readonly HashSet<string> _types = new(StringComparer.OrdinalIgnoreCase);

    public bool Add(string type)
    {
        lock (_lock)
        {
            // Trimmed and lower-cased, so " Full " and "full" are one entry; returns false for a
            // duplicate. A null type throws.
            return _types.Add(type.Trim().ToLowerInvariant());
        }
    }

    public int Count { get { lock (_lock) return _types.Count; } }

    /// <summary>
    /// Take the deferred set after recon. If recon SUCCEEDED, types it covered
    /// are dropped (already fetched — no immediate duplicate); any type recon
    /// did NOT cover is always returned.
    /// </summary>
    public List<string> TakeAfterRecon(ISet<string> coveredByRecon, bool reconSucceeded)
    {
        lock (_lock)
        {
            // Deferred {"stock","all"} with covered {"stock","all"}: success returns none, failure
            // returns ["all","stock"]. Ordinal sort keeps the run order fixed.
            var run = _types
                .Where(t => !reconSucceeded || !coveredByRecon.Contains(t))
                .OrderBy(t => t, StringComparer.Ordinal)
                .ToList();
            // Cleared under the same lock, so an Add racing the drain lands in this batch or the
            // next, never lost.
            _types.Clear();
            return run;
        }
    }
}
