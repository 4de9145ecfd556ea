using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// Loads and queries the Sage SDO field map.
/// The field map tells us which fields exist on each Sage object type for a given Sage version.
/// This prevents runtime errors from accessing non-existent fields (e.g., a custom field on a fresh Sage install).
///
/// The field map is looked up in:
///   1. %ProgramData%\SageConnector\sdo-fields-v{N}.ini
///   2. sdo-fields-v{N}.ini next to the DLL
///
/// Format:
///   [CUSTOMER]
///   Fields = CUSTOMER_REF,COMPANY_NAME,BALANCE,ADDRESS_1,...
/// </summary>
public class SdoFieldMap
{
    private readonly ILogger _logger;
    /// <summary>
    /// Both object types and field names are matched ignoring case.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _fields = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lowest version LogDiffWithPreviousVersion searches down to when looking for an older map.
    /// </summary>
    private const int SDO_VERSION_MIN_FOR_DIFF = 26;

    public SdoFieldMap(ILogger logger = null)
    {
        _logger = logger;
    }

    /// <summary>Whether a field map has been loaded (false = unknown Sage version, skip field checks).</summary>
    public bool IsLoaded => _fields.Count > 0;

    /// <summary>Sage major version the map was generated for, or 0 if unknown.</summary>
    public int Version { get; private set; }

    /// <summary>
    /// Load the field map from an .ini file.
    /// </summary>
    public bool LoadFromFile(string path)
    {
        if (!File.Exists(path))
        {
            _logger?.LogWarning("Field map file not found: {Path}", path);
            return false;
        }

        try
        {
            // Cleared first, so loading a second file replaces the sections rather than merging
            // into them.
            _fields.Clear();
            string currentType = null;

            foreach (var line in File.ReadAllLines(path))
            {
                var trimmed = line.Trim();
                if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
                {
                    // Reads the "; Version = N" line that WriteIni writes. A value with a second
                    // '=' or one that is not a number leaves Version as it was.
                    if (trimmed.StartsWith("; Version"))
                    {
                        var parts = trimmed.Split('=', StringSplitOptions.None);
                        if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out var v))
                            Version = v;
                    }
                    continue;
                }

                // Parse [OBJECTNAME]
                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    // A repeated section name adds its fields to the existing set rather than
                    // replacing it.
                    currentType = trimmed[1..^1];
                    if (!_fields.ContainsKey(currentType))
                        _fields[currentType] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                // Parse Fields = X,Y,Z
                if (currentType != null && trimmed.StartsWith("Fields", StringComparison.OrdinalIgnoreCase))
                {
                    var equalsIndex = trimmed.IndexOf('=');
                    // A line with no '=', or one that starts with '=', adds nothing.
                    if (equalsIndex > 0)
                    {
                        var fieldList = trimmed[(equalsIndex + 1)..].Trim();
                        foreach (var field in fieldList.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0))
                            _fields[currentType].Add(field);
                    }
                }
            }

            _logger?.LogInformation(
                "Loaded field map v{Version} with {Count} object types",
                Version, _fields.Count);
            // A file without any section counts as not loaded, so LoadForVersion falls through to
            // the next location.
            return _fields.Count > 0;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error loading field map from {Path}", path);
            return false;
        }
    }

    /// <summary>Check if a field exists on an object type. Returns true if the map is not loaded (assume safe).</summary>
    public bool HasField(string objectType, string fieldName)
    {
        if (!IsLoaded) return true; // No map loaded → assume field exists (will try/catch at runtime)
        // An object type the loaded map does not list is also treated as having the field.
        return !_fields.TryGetValue(objectType, out var fields) || fields.Contains(fieldName);
    }

    /// <summary>Get all field names for an object type.</summary>
    public IReadOnlyCollection<string> GetFieldNames(string objectType)
        => _fields.TryGetValue(objectType, out var fields) ? fields : null;

    /// <summary>Get all object types in the map.</summary>
    public IReadOnlyCollection<string> GetObjectTypes() => _fields.Keys;

    /// <summary>Find which field in the ordered list exists on the object type.</summary>
    public string FindField(string objectType, params string[] candidates)
    {
        // An unloaded map or an unknown type gives the first candidate unchecked. A known type
        // with no matching candidate gives null, and so does an empty candidate list.
        if (!IsLoaded) return candidates.FirstOrDefault();
        if (!_fields.TryGetValue(objectType, out var fields)) return candidates.FirstOrDefault();
        return candidates.FirstOrDefault(c => fields.Contains(c));
    }

    /// <summary>
    /// Generate a field map from discovered DIR data and write it to file.
    /// Called by the service on first run when no field map exists for the detected version.
    /// </summary>
    /// <param name="fieldMap">Dictionary of object type to field names from DIR traversal.</param>
    /// <param name="version">Sage major version number.</param>
    /// <param name="outputPath">Path to write the .ini file.</param>
    public static void WriteIni(Dictionary<string, List<string>> fieldMap, int version, string outputPath)
    {
        var dir = Path.GetDirectoryName(outputPath);
        if (dir != null && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // An existing file at outputPath is overwritten.
        using var writer = new StreamWriter(outputPath);
        writer.WriteLine($"; Sage SDO Field Map");
        // Keep this exact form; LoadFromFile reads the version back from this comment line.
        writer.WriteLine($"; Version = {version}");
        writer.WriteLine($"; Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        writer.WriteLine();

        // Sections are sorted by name; fields keep the order they were given in.
        foreach (var kvp in fieldMap.OrderBy(k => k.Key))
        {
            writer.WriteLine($"[{kvp.Key}]");
            writer.WriteLine($"Fields = {string.Join(",", kvp.Value)}");
            writer.WriteLine();
        }
    }

    /// <summary>Get the ProgramData SageConnector directory.</summary>
    public static string GetProgramDataDir()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SageConnector");

    /// <summary>
    /// Load the field map for a specific Sage version from all known locations.
    /// Priority: ProgramData → next to the DLL. If no map is found, an empty map is returned.
    /// </summary>
    public static SdoFieldMap LoadForVersion(int version, ILogger logger = null)
    {
        var map = new SdoFieldMap(logger);

        // 1. ProgramData\SageConnector\sdo-fields-v{N}.ini
        var programDataPath = Path.Combine(GetProgramDataDir(), $"sdo-fields-v{version}.ini");
        // A map in ProgramData wins over the one shipped next to the DLL.
        if (map.LoadFromFile(programDataPath))
            return map;

        // 2. sdo-fields-v{N}.ini next to the DLL
        var dllPath = Path.Combine(AppContext.BaseDirectory, $"sdo-fields-v{version}.ini");
        if (map.LoadFromFile(dllPath))
        {
            // Auto-deploy to ProgramData so it persists
            try
            {
                var dataDir = GetProgramDataDir();
                if (!Directory.Exists(dataDir))
                    Directory.CreateDirectory(dataDir);
                // After the copy, the next load finds the map in ProgramData. A copy that fails is
                // only logged, and the loaded map is still returned.
                File.Copy(dllPath, programDataPath, overwrite: true);
                logger?.LogInformation("Copied field map to ProgramData: {Path}", programDataPath);
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Could not copy field map to ProgramData: {Error}", ex.Message);
            }
            return map;
        }

        // 3. No field map
        logger?.LogInformation("No field map found for v{Version} - field access will use try/catch", version);
        // The map is empty, so IsLoaded is false and HasField answers true for every field.
        return map;
    }

    /// <summary>
    /// Auto-generate field map for the current Sage version by traversing the DIR.
    /// Called at service startup when no field map exists.
    /// Uses the existing DIR-based discovery from SageSdoService.DumpFieldMap().
    /// Also diffs against previous version maps to detect schema drift across Sage upgrades.
    /// </summary>
    public static SdoFieldMap GenerateForVersion(SageSdoService sdo, int version, ILogger logger)
    {
        logger?.LogInformation("Auto-generating field map for Sage v{Version}...", version);

        var fieldMap = sdo.DumpFieldMap();
        if (fieldMap.Count == 0)
        {
            logger?.LogWarning("Field dump returned no data for v{Version}", version);
            // An empty map means field checks are skipped; nothing is written to disk.
            return new SdoFieldMap(logger);
        }

        var outputPath = Path.Combine(GetProgramDataDir(), $"sdo-fields-v{version}.ini");
        // Written before the diff. That is harmless because the diff only looks at versions below
        // this one.
        WriteIni(fieldMap, version, outputPath);

        logger?.LogInformation(
            "Auto-generated field map for v{Version}: {Count} object types -> {Path}",
            version, fieldMap.Count, outputPath);

        // Diff against previous version map to detect schema changes during Sage upgrades
        LogDiffWithPreviousVersion(version, fieldMap, logger);

        var generated = new SdoFieldMap(logger);
        // Read back from the file, so the map returned is parsed exactly as a later start would
        // load it.
        generated.LoadFromFile(outputPath);
        return generated;
    }

    /// <summary>
    /// Log the diff between a new version's field map and the previous version's map.
    /// Only diffs against versions that have their field map available.
    /// </summary>
    private static void LogDiffWithPreviousVersion(int newVersion, Dictionary<string, List<string>> newFields, ILogger logger)
    {
        // Without a logger there is nothing to report the diff to, so the disk scan is skipped.
        if (logger == null || newVersion <= 1) return;

        var dataDir = GetProgramDataDir();
        if (!Directory.Exists(dataDir)) return;

        SdoFieldMap previousMap = null;
        int previousVersion = 0;

        // Find the most recent previous version with a field map on disk
        for (int v = newVersion - 1; v >= SDO_VERSION_MIN_FOR_DIFF; v--)
        {
            // Searches downward and stops at the first map that loads. Example: v29 tries v28,
            // then v27, then v26.
            var mapPath = Path.Combine(dataDir, $"sdo-fields-v{v}.ini");
            if (File.Exists(mapPath))
            {
                previousMap = new SdoFieldMap();
                if (previousMap.LoadFromFile(mapPath))
                {
                    previousVersion = v;
                    break;
                }
                // A file that exists but does not load is skipped, and the search goes on to lower
                // versions.
                previousMap = null;
            }
        }

        if (previousMap == null || !previousMap.IsLoaded) return;

        logger.LogInformation("Comparing v{New} field map against v{Old}...", newVersion, previousVersion);

        foreach (var kvp in newFields)
        {
            var objectType = kvp.Key;
            // A difference only in case between the two versions is not reported as an added or
            // removed field.
            var newFieldSet = new HashSet<string>(kvp.Value, StringComparer.OrdinalIgnoreCase);
            var oldFieldSet = previousMap.GetFieldNames(objectType);

            if (oldFieldSet == null)
            {
                logger.LogInformation("v{Version} {Object}: new object type with {Count} fields",
                    newVersion, objectType, newFieldSet.Count);
                continue;
            }

            var added = newFieldSet.Except(oldFieldSet, StringComparer.OrdinalIgnoreCase).ToList();
            var removed = oldFieldSet.Except(newFieldSet, StringComparer.OrdinalIgnoreCase).ToList();

            if (added.Count > 0 || removed.Count > 0)
            {
                logger.LogInformation("v{Version} {Object}: +{Added} fields ({AddedNames}), -{Removed} fields ({RemovedNames})",
                    newVersion, objectType,
                    added.Count, added.Count > 0 ? string.Join(", ", added) : "none",
                    removed.Count, removed.Count > 0 ? string.Join(", ", removed) : "none");
            }
        }

        // Check for object types in old map that no longer exist
        var newObjectTypes = new HashSet<string>(newFields.Keys, StringComparer.OrdinalIgnoreCase);
        foreach (var oldType in previousMap.GetObjectTypes())
        {
            if (!newObjectTypes.Contains(oldType))
            {
                logger.LogInformation("v{Version}: object type {Object} no longer present (existed in v{Old})",
                    newVersion, oldType, previousVersion);
            }
        }
    }
}
