namespace SageConnector.Common.Services;

/// <summary>
/// Decides which DLLHost belongs to SageConnector's own SDO 3.4 surrogate. COM computes the
/// surrogate command line from the SDO AppID, so correlating AppID/OwnerSid is
/// much safer than killing every DLLHost process visible to the current account.
/// </summary>
public static class SdoSurrogate
{
    public const string KnownSdo34AppId = "{6F7CC161-480D-4A37-88A2-8963072C0643}";

    public static string? NormalizeGuid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!Guid.TryParse(value.Trim(), out var g)) return null;
        // Returns the braced, upper-case "D" form, so AppIDs read from different sources compare
        // by plain string equality: "6f7cc161-480d-4a37-88a2-8963072c0643" becomes
        // "{6F7CC161-480D-4A37-88A2-8963072C0643}".
        return "{" + g.ToString("D").ToUpperInvariant() + "}";
    }

    /// <summary>
    /// Resolve the AppID from the SDO CLSID of the given ProgID, falling back to SDO's known 3.4 AppID
    /// if the CLSID cannot be read, and to the CLSID itself if no AppID can be read.
    /// </summary>
    public static string ResolveAppId(
        string? progId,
        Func<string, string?> clsidOfProgId,
        Func<string, string?> appIdOfClsid)
    {
        var clsid = string.IsNullOrWhiteSpace(progId)
            ? null
            : NormalizeGuid(Safe(() => clsidOfProgId(progId!)));
        // A missing ProgID or unreadable CLSID falls back to the known 3.4 AppID. An unreadable
        // AppID falls back to the CLSID itself.
        if (clsid == null) return KnownSdo34AppId;
        return NormalizeGuid(Safe(() => appIdOfClsid(clsid))) ?? clsid;
    }

    public static bool CommandLineMatches(string? commandLine, string? appId)
    {
        var expected = NormalizeGuid(appId);
        if (string.IsNullOrWhiteSpace(commandLine) || expected == null) return false;

        // Sage/COM command lines are often rendered without a space after /Processid:.
        // WMI may also drop the quotes COM used. Normalize spaces/quotes before parsing so
        // "/Processid:{6F7CC161-...}" and `/Processid:"{6F7CC161-...}"` both match.
        var normalized = commandLine.Replace(" ", "").Replace("\"", "");
        var marker = normalized.IndexOf("/processid:", StringComparison.OrdinalIgnoreCase);
        if (marker < 0) return false;
        var tail = normalized[(marker + "/processid:".Length)..];
        // Spaces are already gone, so the GUID ends at the next switch or tab. Otherwise any
        // following switch would stay in the tail and the parse would fail.
        var stop = tail.IndexOfAny(new[] { '/', '\t' });
        if (stop >= 0) tail = tail[..stop];
        // Both sides are normalized, so case and braces do not matter. A tail that is not a GUID
        // yields null, which never equals the non-null expected value.
        return NormalizeGuid(tail) == expected;
    }

    /// <summary>
    /// Pick only real local dllhost.exe processes with the expected AppID and owner. The owner
    /// guard is deliberate: a per-user COM surrogate must never kill a different session/user's
    /// dllhost merely because both match the SDO AppID format.
    /// </summary>
    public static IReadOnlyList<SurrogateProcess> Pick(
        IEnumerable<SurrogateProcess> processes,
        string? appId,
        string ownSid)
    {
        // A blank own SID matches nothing, so no host is picked without an owner check.
        if (string.IsNullOrWhiteSpace(ownSid)) return Array.Empty<SurrogateProcess>();
        return processes.Where(p =>
            IsDllHost(p.Name) &&
            CommandLineMatches(p.CommandLine, appId) &&
            !string.IsNullOrWhiteSpace(p.OwnerSid) &&
            string.Equals(p.OwnerSid.Trim(), ownSid.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static bool IsDllHost(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Accepts a full path or a bare name, with or without the ".exe" extension.
        var file = Path.GetFileName(name.Trim());
        return file.Equals("dllhost.exe", StringComparison.OrdinalIgnoreCase)
            || file.Equals("dllhost", StringComparison.OrdinalIgnoreCase);
    }

    private static string? Safe(Func<string?> read)
    {
        // Any exception from a reader counts as unreadable, so resolution falls back instead of
        // throwing.
        try { return read(); } catch { return null; }
    }
}
