using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace SageConnector.Common.Config;

/// <summary>
/// Per-company scoping for the service and agent state files, so that several connectors
/// sharing one Windows account do not collide on the same files.
/// </summary>
public static class CompanyContext
{
    /// <summary>Current scope key, "" when unscoped.</summary>
    public static string Key { get; private set; } = "";

    public static bool IsScoped => !string.IsNullOrEmpty(Key);

    /// <summary>True when scoped state should fall back to copying the unscoped (legacy) file
    /// when the scoped one does not exist yet.</summary>
    public static bool InheritsLegacyState { get; private set; }

    /// <summary>Sets the scope key (and whether state inherits the legacy files) from a candidate
    /// value. No-op when no key can be derived.</summary>
    public static void Set(string key, bool inheritsLegacyState = false)
    {
        // An empty derived key leaves both Key and InheritsLegacyState as they were.
        var derived = MultiConfig.DeriveKey(key);
        if (string.IsNullOrEmpty(derived))
            return;
        Key = derived;
        InheritsLegacyState = inheritsLegacyState;
    }

    /// <summary>Path rule for every state file: {AppDataDirectory}/{fileName} when unscoped,
    /// "{base}.{key}{ext}" when scoped. A scoped file that does not exist yet is copied from the
    /// legacy file when legacy state is inherited.</summary>
    public static string StatePath(string fileName)
    {
        var legacyDir = ConnectorConfig.AppDataDirectory;
        var legacy = Path.Combine(legacyDir, fileName);
        // Unscoped callers always get the legacy path.
        if (!IsScoped) return legacy;

        var ext = Path.GetExtension(fileName);
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        // For "state.json" and key "abc" this gives "state.abc.json"; a name without an extension
        // gives "state.abc".
        var scoped = Path.Combine(legacyDir, $"{baseName}.{Key}{ext}");

        if (InheritsLegacyState)
        {
            try
            {
                // Copies only when the scoped file is missing, so an existing scoped file is never
                // overwritten.
                if (!File.Exists(scoped) && File.Exists(legacy))
                    File.Copy(legacy, scoped);
            }
            catch { /* best effort */ }
        }
        // Copy errors are swallowed, so this path may not exist yet.
        return scoped;
    }

    /// <summary>Log file name pattern, including the scope key when scoped.</summary>
    public static string LogFileName(string baseName = "service")
        => IsScoped ? $"{baseName}-{Key}-.log" : $"{baseName}-.log";
}
