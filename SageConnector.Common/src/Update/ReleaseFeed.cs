using System.Text.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Update;

/// <summary>
/// The signed update file: format/serial envelope + per-release metadata.
/// Detached P-256/ECDSA-SHA256 signature over the feed file's EXACT bytes.
/// </summary>
public sealed class ReleaseManifest
{
    [JsonPropertyName("format")] public int Format { get; set; }

    [JsonPropertyName("serial")] public long Serial { get; set; }

    [JsonPropertyName("issued_at")] public DateTime? IssuedAt { get; set; }

    [JsonPropertyName("releases")] public List<Release> Releases { get; set; } = [];
}

public sealed class Release
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";

    [JsonPropertyName("file")] public string File { get; set; } = "";

    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";

    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>Empty/absent = applies to every connector; otherwise only listed connector ids take it.</summary>
    [JsonPropertyName("connectors")] public List<string>? Connectors { get; set; }

    [JsonPropertyName("channels")] public List<string> Channels { get; set; } = [];

    [JsonPropertyName("notes")] public string? Notes { get; set; }

    [JsonPropertyName("published_at")] public DateTime? PublishedAt { get; set; }
}

public static class ReleaseFeed
{
    /// <summary>Feed file names.</summary>
    public const string ManifestName = "sageconnector.json";
    public const string SignatureName = "sageconnector.json.sig";

    /// <summary>
    /// Verify the ECDSA-P256/SHA-256 signature over the manifest's exact bytes.
    /// </summary>
    public static bool VerifySignature(byte[] manifest, string signatureText, string publicKeyPem)
    {
        try
        {
            // Trim drops the trailing newline a signature file usually ends with. Malformed base64
            // throws here and is reported as false below.
            var signature = Convert.FromBase64String(signatureText.Trim());
#if NETFRAMEWORK
            // The .NET Framework build (the tray's) reads no PEM key; only the service verifies.
            return false;
#else
            using var key = System.Security.Cryptography.ECDsa.Create();
            key.ImportFromPem(publicKeyPem);
            return key.VerifyData(manifest, signature,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.DSASignatureFormat.Rfc3279DerSequence);
#endif
        }
        catch
        {
            // Bad base64, an unreadable PEM or a wrong key type all count as "not verified" rather
            // than throwing.
            return false;
        }
    }

    public static ReleaseManifest Parse(byte[] manifest) =>
        JsonSerializer.Deserialize<ReleaseManifest>(manifest) ?? throw new FormatException("The release manifest is empty.");

    /// <summary>
    /// Highest release this connector may apply right now: right connector, right channel,
    /// not held, strictly newer than current (so installing never downgrades). The hold list is
    /// compared numerically, so "2.0" in the list also holds back "2.0.0".
    /// </summary>
    public static Release? Choose(ReleaseManifest manifest, string currentVersion, string channel,
        IEnumerable<string> connectorIds, ICollection<string> badVersions)
    {
        var current = ParseVersion(currentVersion);
        if (current is null) return null;

        var mine = new HashSet<string>(connectorIds.Where(i => !string.IsNullOrWhiteSpace(i)), StringComparer.OrdinalIgnoreCase);
        // Hold entries go through the same parsing as releases, so "2.0" is stored as "2.0.0".
        // Entries that don't parse are kept as written, and they can never equal a parsed release
        // version.
        var bad = new HashSet<string>(badVersions.Select(v => ParseVersion(v)?.ToString() ?? v));

        Release? best = null;
        Version? bestVersion = null;
        foreach (var release in manifest.Releases)
        {
            var version = ParseVersion(release.Version);
            // The suffix is dropped before comparing, so with current "2.1.0" a "2.1.0-rc1" entry
            // counts as equal and is skipped.
            if (version is null || version <= current || bad.Contains(version.ToString())) continue;
            if (!release.Channels.Any(c => string.Equals(c, channel, StringComparison.OrdinalIgnoreCase))) continue;
            if (release.Connectors is { Count: > 0 } && !release.Connectors.Any(mine.Contains)) continue;
            // An entry with an unusable file name, size or hash is passed over without failing the
            // choice among the others.
            if (!IsSafeFileName(release.File) || release.Size <= 0 || !IsSha256(release.Sha256)) continue;
            // The comparison is strict, so when two entries parse to the same version the one
            // listed first wins.
            if (bestVersion is null || version > bestVersion)
            {
                best = release;
                bestVersion = version;
            }
        }
        return best;
    }

    /// <summary>"2.0", "2.0.3", "v2.0.3-rc1" → Version(2,0,3). Unparseable → null.</summary>
    public static Version? ParseVersion(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var core = text.Trim().TrimStart('v', 'V');
        var cut = core.IndexOfAny(['+', '-', ' ']);
        if (cut >= 0) core = core[..cut];   // drop prerelease/build suffix
        if (!Version.TryParse(core, out var v)) return null;
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));   // pad "2.0" → "2.0.0"
    }

    public static bool SameVersion(string? a, string? b) =>
        ParseVersion(a) is { } x && x == ParseVersion(b);

    public static bool IsSafeFileName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        if (name.Contains('\\') || name.Contains(':') || name.StartsWith('/')) return false;
        // Rejects empty segments, such as "a//b" or a trailing '/', as well as "." and ".."
        // segments.
        if (name.Split('/').Any(p => p.Length == 0 || p == "." || p == "..")) return false;
        return name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Exactly 64 characters. Uri.IsHexDigit accepts both upper and lower case.
    /// </summary>
    public static bool IsSha256(string? hex) =>
        hex is { Length: 64 } && hex.All(Uri.IsHexDigit);

    /// <summary>
    /// "HH:mm-HH:mm" (contractor LOCAL time) → is NOW inside? Blank → true; unparseable → false.
    /// Start > end wraps midnight.
    /// </summary>
    public static bool InWindow(string? window, TimeSpan localTimeOfDay)
    {
        if (string.IsNullOrWhiteSpace(window)) return true;
        var parts = window.Split('-').Select(p => p.Trim()).ToArray();
        if (parts.Length != 2 || !TimeSpan.TryParse(parts[0], out var start) || !TimeSpan.TryParse(parts[1], out var end))
            return false;
        // Example: "22:00-02:00" is true at 23:30 and false at exactly 02:00, because the end is
        // exclusive. Equal ends such as "09:00-09:00" are always false.
        return start <= end
            ? localTimeOfDay >= start && localTimeOfDay < end
            : localTimeOfDay >= start || localTimeOfDay < end;
    }
}
