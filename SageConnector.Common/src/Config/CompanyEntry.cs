namespace SageConnector.Common.Config;

/// <summary>
/// One company the service runs: a companies\&lt;key&gt;.ini file, or the single-company config.ini
/// taken as the only company when there are no company files.
/// </summary>
public class CompanyEntry
{
    /// <summary>Lower-case key from the file name (MultiConfig.DeriveKey); scopes state, logs and
    /// the --company argument.</summary>
    public string Key { get; set; } = "";

    public ConnectorConfig Config { get; set; } = new();

    /// <summary>The file the settings were read from.</summary>
    public string SourcePath { get; set; } = "";

    /// <summary>True for the entry made from config.ini on an install without company files.</summary>
    public bool IsLegacy { get; set; }
}
