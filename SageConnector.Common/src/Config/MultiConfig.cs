using System.IO;
using System.Text;

namespace SageConnector.Common.Config;

/// <summary>
/// The company inventory: one companies\&lt;key&gt;.ini beside the program per company. Renaming a
/// file to &lt;key&gt;.ini.off takes that company out of service. An install without company files
/// runs the single-company config.ini as its only company.
/// </summary>
public static class MultiConfig
{
    /// <summary>Key of the entry made from config.ini. Such a run stays unscoped, so the key only
    /// names it in logs and for --company.</summary>
    private const string LegacyKey = "default";

    public static string CompaniesDirectory => Path.Combine(AppContext.BaseDirectory, "companies");

    public static string LegacyConfigPath => Path.Combine(AppContext.BaseDirectory, "config.ini");

    /// <summary>Number of companies\*.ini files, whether or not they load.</summary>
    public static int CompanyFileCount() => CompanyFiles().Count;

    /// <summary>
    /// Every company that loads, in file-name order. A file that cannot be read, has no usable
    /// key, lacks a required setting or repeats another file's key is left out and named in
    /// <paramref name="problems"/>; a ConnectorId used by two files is named too. With no
    /// company files, config.ini (when it loads) is the one company.
    /// </summary>
    public static List<CompanyEntry> LoadAll(out List<string> problems)
    {
        problems = new List<string>();
        var companies = new List<CompanyEntry>();
        var files = CompanyFiles();

        if (files.Count == 0)
        {
            var legacy = ConnectorConfig.Load(LegacyConfigPath);
            if (legacy.IsLoaded)
            {
                companies.Add(new CompanyEntry
                {
                    Key = LegacyKey,
                    Config = legacy,
                    SourcePath = LegacyConfigPath,
                    IsLegacy = true
                });
            }
            else
            {
                problems.Add($"No company files in {CompaniesDirectory} and no usable config.ini: {legacy.LoadError}");
            }
            return companies;
        }

        foreach (var file in files)
        {
            var key = DeriveKey(Path.GetFileNameWithoutExtension(file));
            if (key.Length == 0)
            {
                problems.Add($"{file}: the file name gives no company key (use letters, digits, '-' or '_')");
                continue;
            }

            var config = ConnectorConfig.Load(file);
            if (!config.IsLoaded)
            {
                problems.Add($"{file}: {config.LoadError}");
                continue;
            }

            // What a company cannot run without: who it is, where its Sage data is, and where the
            // backend is.
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(config.ConnectorId)) missing.Add(nameof(ConnectorConfig.ConnectorId));
            if (string.IsNullOrWhiteSpace(config.SageDataPath)) missing.Add(nameof(ConnectorConfig.SageDataPath));
            if (string.IsNullOrWhiteSpace(config.WebSocketUrl)) missing.Add(nameof(ConnectorConfig.WebSocketUrl));
            if (missing.Count > 0)
            {
                problems.Add($"{file}: missing {string.Join(", ", missing)}");
                continue;
            }

            var sameKey = companies.FirstOrDefault(c => c.Key == key);
            if (sameKey != null)
            {
                problems.Add($"{file}: company key '{key}' is already used by {sameKey.SourcePath}");
                continue;
            }

            // Both stay in the list; the problem alone stops a multi-company start.
            var sameId = companies.FirstOrDefault(c =>
                string.Equals(c.Config.ConnectorId.Trim(), config.ConnectorId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sameId != null)
                problems.Add($"{file}: ConnectorId {config.ConnectorId} is also used by {sameId.SourcePath}");

            companies.Add(new CompanyEntry { Key = key, Config = config, SourcePath = file });
        }
        return companies;
    }

    /// <summary>
    /// A key safe for file names: lower case, letters a-z, digits, '-' and '_'; any other run of
    /// characters becomes one '-'. "Acme Ltd." gives "acme-ltd". "" when nothing usable is left.
    /// </summary>
    public static string DeriveKey(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return "";
        var sb = new StringBuilder();
        foreach (var ch in candidate.Trim().ToLowerInvariant())
        {
            if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                sb.Append(ch);
            else if (sb.Length > 0 && sb[sb.Length - 1] != '-')
                sb.Append('-');
        }
        return sb.ToString().Trim('-');
    }

    /// <summary>The company with this key, ignoring case (or whose key the argument derives to);
    /// null when there is none.</summary>
    public static CompanyEntry? Find(IReadOnlyList<CompanyEntry> companies, string key)
    {
        if (companies == null || string.IsNullOrWhiteSpace(key))
            return null;
        var trimmed = key.Trim();
        var derived = DeriveKey(trimmed);
        return companies.FirstOrDefault(c => string.Equals(c.Key, trimmed, StringComparison.OrdinalIgnoreCase))
            ?? companies.FirstOrDefault(c => derived.Length > 0 && c.Key == derived);
    }

    /// <summary>companies\*.ini, matched on the extension ignoring case so "ACME.INI" counts on
    /// every file system and "acme.ini.off" never does.</summary>
    private static List<string> CompanyFiles()
    {
        if (!Directory.Exists(CompaniesDirectory))
            return new List<string>();
        return Directory.EnumerateFiles(CompaniesDirectory)
            .Where(f => string.Equals(Path.GetExtension(f), ".ini", StringComparison.OrdinalIgnoreCase))
            .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
