using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace SageConnector.Common.Config;

/// <summary>
/// One connector's settings, read from and written back to a config.ini: plain Key=Value lines
/// under optional [Section] headers, with ';' or '#' starting a comment line. Keys are the property
/// names and are matched ignoring case; a key inside a section may also drop the section's name
/// ("[Sage] OdbcDsn" is SageOdbcDsn, "[Update] Channel" is UpdateChannel). A key that is missing
/// keeps its default.
/// </summary>
public class ConnectorConfig
{
    // Cloud connection
    public string WebSocketUrl { get; set; } = "";
    public string ConnectorId { get; set; } = "";
    public string CertificatePath { get; set; } = Path.Combine(AppDataDirectory, "connector.pem");
    public string Pin { get; set; } = "";

    // Sage
    public string SageDataPath { get; set; } = "";
    public string SageUsername { get; set; } = "MANAGER";
    public string SagePassword { get; set; } = "";
    public string SageOdbcDsn { get; set; } = "";
    /// <summary>SDO engine version (SDOEngine.NN); 0 when not known.</summary>
    public int SageVersion { get; set; }
    /// <summary>A second Sage user to log in as while the configured one is held in QUEUE.DTA.</summary>
    public string? SageFallbackUsername { get; set; }
    /// <summary>Whether the connector may clear a login stranded in QUEUE.DTA (a copy is kept).</summary>
    public bool SageClearStrandedLogin { get; set; } = true;
    public bool BackOffWhenSageBusy { get; set; } = true;
    /// <summary>Seconds between Sage load probes; the worker never goes below 15.</summary>
    public int LoadProbeSeconds { get; set; } = 60;

    // Sync
    public int IdPollIntervalSeconds { get; set; } = 10;
    public int ModifiedPollIntervalSeconds { get; set; } = 60;
    public int ReconnectDelaySeconds { get; set; } = 30;
    /// <summary>How often Sage is checked for changes, from this file.</summary>
    public int SentinelIntervalSeconds { get; set; } = 60;
    /// <summary>The site's value for the change check, when it sent one. Never saved.</summary>
    public int? SiteSentinelIntervalSeconds { get; set; }
    /// <summary>Local-time window for full reconciliation ("22:00-06:00"); null uses the default night.</summary>
    public string? ReconciliationWindow { get; set; }
    public bool ReconciliationNightlyOnly { get; set; } = true;
    public bool SyncProducts { get; set; } = true;
    public bool SyncBillsOfMaterials { get; set; } = true;
    public bool SyncPurchaseOrders { get; set; } = true;
    public bool SyncSalesOrders { get; set; } = true;
    public bool SyncSuppliers { get; set; } = true;
    public bool SyncCustomers { get; set; } = true;
    public bool SyncNominalAccounts { get; set; } = true;
    public bool SyncInvoices { get; set; } = true;
    public bool SyncTransactions { get; set; } = true;
    public bool SyncCustomerPrices { get; set; } = true;
    public bool SyncCustomAlerts { get; set; } = true;

    // Label printer
    public bool PrinterEnabled { get; set; }
    public string? PrinterIp { get; set; }
    public int PrinterPort { get; set; } = 9100;
    public string? PrinterMacAddress { get; set; }
    public bool PrinterAutoDiscover { get; set; } = true;
    public bool PrinterConfirmPrinted { get; set; } = true;
    /// <summary>Where printer discovery looks: a comma list of addresses, each an IPv4 address or a
    /// range such as 10.0.0.0/24. Empty scans a /24 around each of this machine's own addresses.</summary>
    public string? PrinterDiscoveryHosts { get; set; }
    /// <summary>The raw print port(s) discovery probes, a comma list.</summary>
    public string PrinterDiscoveryPorts { get; set; } = "9100";

    // Updates
    public bool AutoUpdate { get; set; } = true;
    /// <summary>Feed folder URL; null uses the built-in feed.</summary>
    public string? UpdateFeedUrl { get; set; }
    public string UpdateChannel { get; set; } = "stable";
    public int UpdateFeedCheckMinutes { get; set; } = 60;
    /// <summary>Local-time window in which an update may be applied; null means any time.</summary>
    public string? UpdateWindow { get; set; }

    /// <summary>True when the file was read. A missing or unreadable file leaves every default.</summary>
    public bool IsLoaded { get; private set; }
    public string? LoadError { get; private set; }

    /// <summary>The site's change-check interval when it sent one, else this file's.</summary>
    public int EffectiveSentinelIntervalSeconds => SiteSentinelIntervalSeconds ?? SentinelIntervalSeconds;

    /// <summary>The path Load read (or tried to read); Save writes there by default.</summary>
    private string? _path;

    /// <summary>Shared state, logs and the certificate: %ProgramData%\SageConnector.</summary>
    public static string AppDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SageConnector");

    /// <summary>config.ini beside the program.</summary>
    public static string DefaultConfigPath => Path.Combine(AppContext.BaseDirectory, "config.ini");

    /// <summary>
    /// Reads the file at <paramref name="path"/> (config.ini beside the program when null). Never
    /// throws: a missing or unreadable file gives IsLoaded false, LoadError set and the defaults.
    /// </summary>
    public static ConnectorConfig Load(string? path = null)
    {
        var config = new ConnectorConfig();
        config._path = string.IsNullOrWhiteSpace(path) ? DefaultConfigPath : path!;
        try
        {
            if (!File.Exists(config._path))
            {
                config.LoadError = $"Configuration file not found: {config._path}";
                return config;
            }

            var section = "";
            foreach (var raw in File.ReadAllLines(config._path))
            {
                if (!TryParseLine(raw, ref section, out var key, out var value))
                    continue;
                // An unknown key, or a value that does not parse, leaves the default.
                var setting = Find(section, key);
                setting?.Set(config, value);
            }
            config.IsLoaded = true;
        }
        catch (Exception ex)
        {
            config.LoadError = $"Could not read {config._path}: {ex.Message}";
        }
        return config;
    }

    /// <summary>
    /// Writes every setting to <paramref name="path"/>, or to the file this config was loaded from.
    /// Lines already in the file keep their place, spelling and comments; settings it lacks are
    /// added under their section. Throws when the file cannot be written.
    /// </summary>
    public void Save(string? path = null)
    {
        var target = !string.IsNullOrWhiteSpace(path) ? path! : _path ?? DefaultConfigPath;
        var lines = File.Exists(target) ? File.ReadAllLines(target).ToList() : new List<string>();

        var written = new HashSet<Setting>();
        // Index of the last non-blank line of each section, so a missing setting joins its section.
        var sectionEnd = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var section = "";
        for (int i = 0; i < lines.Count; i++)
        {
            if (lines[i].Trim().Length > 0)
                sectionEnd[CurrentSection(lines[i], section)] = i;
            if (!TryParseLine(lines[i], ref section, out var key, out _))
                continue;
            var setting = Find(section, key);
            if (setting == null)
                continue;
            lines[i] = $"{key}={Quote(setting.Get(this))}";
            written.Add(setting);
        }

        // Missing settings go after the last line of their section, or into a new section at the
        // end. Insertions run from the bottom up so the recorded indexes stay right.
        var missing = Settings.Where(s => !written.Contains(s)).GroupBy(s => s.Section).ToList();
        var appended = new List<string>();
        foreach (var group in missing
                     .Where(g => sectionEnd.ContainsKey(g.Key))
                     .OrderByDescending(g => sectionEnd[g.Key]))
        {
            lines.InsertRange(sectionEnd[group.Key] + 1, group.Select(s => $"{s.Key}={Quote(s.Get(this))}"));
        }
        foreach (var group in missing.Where(g => !sectionEnd.ContainsKey(g.Key)))
        {
            if (lines.Count > 0 || appended.Count > 0)
                appended.Add("");
            appended.Add($"[{group.Key}]");
            appended.AddRange(group.Select(s => $"{s.Key}={Quote(s.Get(this))}"));
        }
        lines.AddRange(appended);

        var dir = Path.GetDirectoryName(Path.GetFullPath(target));
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Written beside the target and then moved over it, so a failed write never leaves half a
        // config.ini.
        var temp = target + ".tmp";
        File.WriteAllText(temp, string.Join(Environment.NewLine, lines) + Environment.NewLine,
            new UTF8Encoding(false));
        if (File.Exists(target))
            File.Replace(temp, target, null);
        else
            File.Move(temp, target);
        _path = target;
    }

    /// <summary>True when a certificate file is configured and present.</summary>
    public bool HasValidCertificate()
        => !string.IsNullOrWhiteSpace(CertificatePath) && File.Exists(CertificatePath);

    /// <summary>Administrator on Windows; root elsewhere.</summary>
    public static bool IsRunningAsAdmin()
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return Environment.UserName == "root";
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>True when this process can create (if needed) and write a file in AppDataDirectory.</summary>
    public static bool CanWriteToAppDataDirectory()
    {
        try
        {
            Directory.CreateDirectory(AppDataDirectory);
            var probe = Path.Combine(AppDataDirectory, $".write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates AppDataDirectory and, on Windows, gives the local Users group modify rights on it
    /// (inherited by files and folders) so the tray can write without elevation. Needs admin rights
    /// on Windows. Returns whether the folder is writable afterwards.
    /// </summary>
    public static bool EnsureFolderPermissions()
    {
        try
        {
            Directory.CreateDirectory(AppDataDirectory);
            if (OperatingSystem.IsWindows())
            {
                var dir = new DirectoryInfo(AppDataDirectory);
                var security = dir.GetAccessControl();
                var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Modify,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                dir.SetAccessControl(security);
            }
            return CanWriteToAppDataDirectory();
        }
        catch
        {
            return false;
        }
    }

    // ---- INI plumbing ----

    /// <summary>One setting: its section when written, its key and how to read and write it.</summary>
    private sealed class Setting
    {
        public Setting(string section, string key, Func<ConnectorConfig, string> get, Action<ConnectorConfig, string> set)
        {
            Section = section;
            Key = key;
            Get = get;
            Set = set;
        }

        public string Section { get; }
        public string Key { get; }
        public Func<ConnectorConfig, string> Get { get; }
        public Action<ConnectorConfig, string> Set { get; }
    }

    /// <summary>Every persisted setting, in the order a new file is written. SiteSentinelIntervalSeconds,
    /// IsLoaded and LoadError are runtime state and not here.</summary>
    private static readonly Setting[] Settings =
    {
        Text("Connector", nameof(WebSocketUrl), c => c.WebSocketUrl, (c, v) => c.WebSocketUrl = v ?? ""),
        Text("Connector", nameof(ConnectorId), c => c.ConnectorId, (c, v) => c.ConnectorId = v ?? ""),
        Text("Connector", nameof(CertificatePath), c => c.CertificatePath, (c, v) => c.CertificatePath = v ?? ""),
        Text("Connector", nameof(Pin), c => c.Pin, (c, v) => c.Pin = v ?? ""),

        Text("Sage", nameof(SageDataPath), c => c.SageDataPath, (c, v) => c.SageDataPath = v ?? ""),
        Text("Sage", nameof(SageUsername), c => c.SageUsername, (c, v) => c.SageUsername = v ?? ""),
        Text("Sage", nameof(SagePassword), c => c.SagePassword, (c, v) => c.SagePassword = v ?? ""),
        Text("Sage", nameof(SageOdbcDsn), c => c.SageOdbcDsn, (c, v) => c.SageOdbcDsn = v ?? ""),
        Number("Sage", nameof(SageVersion), c => c.SageVersion, (c, v) => c.SageVersion = v),
        Text("Sage", nameof(SageFallbackUsername), c => c.SageFallbackUsername, (c, v) => c.SageFallbackUsername = v),
        Flag("Sage", nameof(SageClearStrandedLogin), c => c.SageClearStrandedLogin, (c, v) => c.SageClearStrandedLogin = v),
        Flag("Sage", nameof(BackOffWhenSageBusy), c => c.BackOffWhenSageBusy, (c, v) => c.BackOffWhenSageBusy = v),
        Number("Sage", nameof(LoadProbeSeconds), c => c.LoadProbeSeconds, (c, v) => c.LoadProbeSeconds = v),

        Number("Sync", nameof(IdPollIntervalSeconds), c => c.IdPollIntervalSeconds, (c, v) => c.IdPollIntervalSeconds = v),
        Number("Sync", nameof(ModifiedPollIntervalSeconds), c => c.ModifiedPollIntervalSeconds, (c, v) => c.ModifiedPollIntervalSeconds = v),
        Number("Sync", nameof(ReconnectDelaySeconds), c => c.ReconnectDelaySeconds, (c, v) => c.ReconnectDelaySeconds = v),
        Number("Sync", nameof(SentinelIntervalSeconds), c => c.SentinelIntervalSeconds, (c, v) => c.SentinelIntervalSeconds = v),
        Text("Sync", nameof(ReconciliationWindow), c => c.ReconciliationWindow, (c, v) => c.ReconciliationWindow = v),
        Flag("Sync", nameof(ReconciliationNightlyOnly), c => c.ReconciliationNightlyOnly, (c, v) => c.ReconciliationNightlyOnly = v),
        Flag("Sync", nameof(SyncProducts), c => c.SyncProducts, (c, v) => c.SyncProducts = v),
        Flag("Sync", nameof(SyncBillsOfMaterials), c => c.SyncBillsOfMaterials, (c, v) => c.SyncBillsOfMaterials = v),
        Flag("Sync", nameof(SyncPurchaseOrders), c => c.SyncPurchaseOrders, (c, v) => c.SyncPurchaseOrders = v),
        Flag("Sync", nameof(SyncSalesOrders), c => c.SyncSalesOrders, (c, v) => c.SyncSalesOrders = v),
        Flag("Sync", nameof(SyncSuppliers), c => c.SyncSuppliers, (c, v) => c.SyncSuppliers = v),
        Flag("Sync", nameof(SyncCustomers), c => c.SyncCustomers, (c, v) => c.SyncCustomers = v),
        Flag("Sync", nameof(SyncNominalAccounts), c => c.SyncNominalAccounts, (c, v) => c.SyncNominalAccounts = v),
        Flag("Sync", nameof(SyncInvoices), c => c.SyncInvoices, (c, v) => c.SyncInvoices = v),
        Flag("Sync", nameof(SyncTransactions), c => c.SyncTransactions, (c, v) => c.SyncTransactions = v),
        Flag("Sync", nameof(SyncCustomerPrices), c => c.SyncCustomerPrices, (c, v) => c.SyncCustomerPrices = v),
        Flag("Sync", nameof(SyncCustomAlerts), c => c.SyncCustomAlerts, (c, v) => c.SyncCustomAlerts = v),

        Flag("Printer", nameof(PrinterEnabled), c => c.PrinterEnabled, (c, v) => c.PrinterEnabled = v),
        Text("Printer", nameof(PrinterIp), c => c.PrinterIp, (c, v) => c.PrinterIp = v),
        Number("Printer", nameof(PrinterPort), c => c.PrinterPort, (c, v) => c.PrinterPort = v),
        Text("Printer", nameof(PrinterMacAddress), c => c.PrinterMacAddress, (c, v) => c.PrinterMacAddress = v),
        Flag("Printer", nameof(PrinterAutoDiscover), c => c.PrinterAutoDiscover, (c, v) => c.PrinterAutoDiscover = v),
        Flag("Printer", nameof(PrinterConfirmPrinted), c => c.PrinterConfirmPrinted, (c, v) => c.PrinterConfirmPrinted = v),
        Text("Printer", nameof(PrinterDiscoveryHosts), c => c.PrinterDiscoveryHosts, (c, v) => c.PrinterDiscoveryHosts = v),
        Text("Printer", nameof(PrinterDiscoveryPorts), c => c.PrinterDiscoveryPorts, (c, v) => c.PrinterDiscoveryPorts = v ?? "9100"),

        Flag("Update", nameof(AutoUpdate), c => c.AutoUpdate, (c, v) => c.AutoUpdate = v),
        Text("Update", nameof(UpdateFeedUrl), c => c.UpdateFeedUrl, (c, v) => c.UpdateFeedUrl = v),
        Text("Update", nameof(UpdateChannel), c => c.UpdateChannel, (c, v) => c.UpdateChannel = v ?? ""),
        Number("Update", nameof(UpdateFeedCheckMinutes), c => c.UpdateFeedCheckMinutes, (c, v) => c.UpdateFeedCheckMinutes = v),
        Text("Update", nameof(UpdateWindow), c => c.UpdateWindow, (c, v) => c.UpdateWindow = v),
    };

    private static readonly Dictionary<string, Setting> ByKey =
        Settings.ToDictionary(s => s.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>Names the program's own messages use for a key outside its section
    /// ("Set OdbcDsn in config.ini").</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["OdbcDsn"] = nameof(SageOdbcDsn),
        ["FallbackUsername"] = nameof(SageFallbackUsername),
    };

    /// <summary>The setting a key names: the property name, else section + key, else an alias.</summary>
    private static Setting? Find(string section, string key)
    {
        if (ByKey.TryGetValue(key, out var setting))
            return setting;
        if (section.Length > 0 && ByKey.TryGetValue(section + key, out setting))
            return setting;
        return Aliases.TryGetValue(key, out var name) ? ByKey[name] : null;
    }

    /// <summary>Reads one line. A [Section] header updates <paramref name="section"/>; only a
    /// Key=Value line returns true. Values are trimmed and lose one pair of surrounding quotes.</summary>
    private static bool TryParseLine(string raw, ref string section, out string key, out string value)
    {
        key = value = "";
        var line = raw.Trim();
        if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            return false;
        if (line[0] == '[' && line[line.Length - 1] == ']')
        {
            section = line.Substring(1, line.Length - 2).Trim();
            return false;
        }
        int eq = line.IndexOf('=');
        if (eq <= 0)
            return false;
        key = line.Substring(0, eq).Trim();
        value = line.Substring(eq + 1).Trim();
        if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            value = value.Substring(1, value.Length - 2);
        return key.Length > 0;
    }

    private static string CurrentSection(string raw, string section)
    {
        var probe = section;
        TryParseLine(raw, ref probe, out _, out _);
        return probe;
    }

    /// <summary>Quotes a value whose edges are blank or quotes, so it reads back unchanged; line
    /// breaks become spaces.</summary>
    private static string Quote(string value)
    {
        value = value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        bool needs = value.Length > 0 && (value.Trim().Length != value.Length || value[0] == '"');
        return needs ? $"\"{value}\"" : value;
    }

    private static Setting Text(string section, string key, Func<ConnectorConfig, string?> get, Action<ConnectorConfig, string?> set)
        // An empty value reads as null for the optional settings and "" for the others.
        => new(section, key, c => get(c) ?? "", (c, v) => set(c, v.Length == 0 ? null : v));

    private static Setting Number(string section, string key, Func<ConnectorConfig, int> get, Action<ConnectorConfig, int> set)
        => new(section, key, c => get(c).ToString(CultureInfo.InvariantCulture), (c, v) =>
        {
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                set(c, n);
        });

    private static Setting Flag(string section, string key, Func<ConnectorConfig, bool> get, Action<ConnectorConfig, bool> set)
        => new(section, key, c => get(c) ? "true" : "false", (c, v) =>
        {
            switch (v.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": set(c, true); break;
                case "false": case "0": case "no": case "off": set(c, false); break;
            }
        });
}
