using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace SageConnector.Common.Services;

/// <summary>
/// Detects installed Sage 50 Accounts installation and configuration
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class SageDetectionService
{
    private readonly ILogger<SageDetectionService>? _logger;

    public SageDetectionService(ILogger<SageDetectionService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Detects all Sage installations on the system
    /// </summary>
    public SageInstallation DetectSageInstallation()
    {
        var installation = new SageInstallation();

        try
        {
            // Order matters. The service step sets Version first, and the DSN step only fills
            // Version while it is still 0, so a version from the service name wins over one from
            // the DSN.
            DetectSageService(installation);
            DetectDataPaths(installation);
            DetectOdbcDsn(installation);

            // Check if SDO key is needed
            if (installation.Version > 0)
            {
                // This is reached only when a version was parsed; otherwise RequiresSdoKey stays
                // false. Version 19 gives true and 20 gives false.
                installation.RequiresSdoKey = installation.Version < 20;
            }

            _logger?.LogInformation(
                "Sage detection complete: Service={ServiceFound}, Version={Version}, DataPaths={PathCount}, DSN={Dsn}",
                installation.ServiceFound,
                installation.Version,
                installation.DataPaths.Count,
                installation.OdbcDsn ?? "not found");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error detecting Sage installation");
            // Values set by steps that finished before the exception stay in the returned object.
            installation.DetectionError = ex.Message;
        }

        return installation;
    }

    /// <summary>
    /// Detects if Sage Windows service is installed and running
    /// </summary>
    private void DetectSageService(SageInstallation installation)
    {
        try
        {
            var services = ServiceController.GetServices();
            foreach (var service in services)
            {
                // Only the first matching service is recorded, because the break below stops the
                // scan. The version is the digits after the first "v" that is followed by a digit,
                // so a display name ending in "v29" gives 29.
                if (service.ServiceName.Contains("Sage 50 Accounts", StringComparison.OrdinalIgnoreCase) ||
                    service.DisplayName.Contains("Sage 50 Accounts", StringComparison.OrdinalIgnoreCase) ||
                    service.ServiceName.Contains("SageLine50", StringComparison.OrdinalIgnoreCase))
                {
                    installation.ServiceFound = true;
                    installation.ServiceName = service.DisplayName;
                    installation.ServiceStatus = service.Status.ToString();

                    // Try to extract version from display name
                    var versionMatch = System.Text.RegularExpressions.Regex.Match(
                        service.DisplayName, @"v(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (versionMatch.Success && int.TryParse(versionMatch.Groups[1].Value, out int version))
                    {
                        installation.Version = version;
                    }

                    _logger?.LogDebug("Found Sage service: {Name}, Status: {Status}", 
                        service.DisplayName, service.Status);
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error querying Windows services");
        }
    }

    /// <summary>
    /// Detects Sage data paths by scanning common locations
    /// </summary>
    private void DetectDataPaths(SageInstallation installation)
    {
        // Common Sage data locations
        var searchPaths = new[]
        {
            @"C:\ProgramData\Sage\Accounts",
            @"C:\Users\Public\Documents\Sage\Accounts",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\Sage\Accounts"
        };

        try
        {
            // On a default setup the second and third search roots are the same folder, searched once.
            foreach (var basePath in searchPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(basePath))
                    continue;

                // Look for version folders (1, 2, 3, etc.)
                var versionDirs = Directory.GetDirectories(basePath)
                    .Where(d => Path.GetFileName(d).All(char.IsDigit) ||
                               Path.GetFileName(d).StartsWith("Company", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d);

                foreach (var versionDir in versionDirs)
                {
                    // Look for Company folders
                    var companyDirs = Directory.GetDirectories(versionDir, "Company*");
                    foreach (var companyDir in companyDirs)
                    {
                        // Check for ACCDATA files
                        if (File.Exists(Path.Combine(companyDir, "ACCDATA.DTA")) ||
                            File.Exists(Path.Combine(companyDir, "ACCDATA")) ||
                            Directory.GetFiles(companyDir, "*.DTA").Any())
                        {
                            installation.DataPaths.Add(companyDir);
                            _logger?.LogDebug("Found Sage data path: {Path}", companyDir);
                        }
                    }

                    // Also check directly in version folder
                    if (File.Exists(Path.Combine(versionDir, "ACCDATA.DTA")) ||
                        Directory.GetFiles(versionDir, "*.DTA").Any())
                    {
                        installation.DataPaths.Add(versionDir);
                    }
                }
            }

            // Try reading from registry
            try
            {
                // This block runs only if the folder scan did not throw. An exception there jumps
                // to the outer catch and skips the registry read. A registry failure here is
                // logged at Debug and leaves the scanned paths in place.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Sage\Accounts");
                if (key != null)
                {
                    var dataPath = key.GetValue("DataPath") as string;
                    if (!string.IsNullOrEmpty(dataPath) && Directory.Exists(dataPath))
                    {
                        if (!installation.DataPaths.Contains(dataPath))
                        {
                            // Index 0 makes the registry path the PrimaryDataPath. The Contains
                            // check is an exact, case-sensitive string match, so a path the scan
                            // already found keeps its scanned position.
                            installation.DataPaths.Insert(0, dataPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Could not read Sage registry key");
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error scanning for Sage data paths");
        }
    }

    /// <summary>
    /// Detects Sage ODBC DSN
    /// </summary>
    private void DetectOdbcDsn(SageInstallation installation)
    {
        try
        {
            // Check ODBC DSN registry
            var hives = new[]
            {
                @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources",
                @"SOFTWARE\WOW6432Node\ODBC\ODBC.INI\ODBC Data Sources"
            };

            // The native key is read before the WOW6432Node view. The first value name starting
            // with SageLine50 wins, and the return below ends both loops.
            foreach (var hive in hives)
            {
                using var key = Registry.LocalMachine.OpenSubKey(hive);
                if (key == null)
                    continue;

                foreach (var valueName in key.GetValueNames())
                {
                    if (valueName.StartsWith("SageLine50", StringComparison.OrdinalIgnoreCase))
                    {
                        installation.OdbcDsn = valueName;

                        // Extract version from DSN name if not already set
                        if (installation.Version == 0)
                        {
                            var versionMatch = System.Text.RegularExpressions.Regex.Match(
                                valueName, @"v(\d+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (versionMatch.Success && int.TryParse(versionMatch.Groups[1].Value, out int version))
                            {
                                installation.Version = version;
                            }
                        }

                        _logger?.LogDebug("Found Sage ODBC DSN: {Dsn}", valueName);
                        return;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Error searching for ODBC DSN");
        }
    }

    /// <summary>
    /// Gets the Windows OS version
    /// </summary>
    public static string GetOsVersion()
    {
        return $"{Environment.OSVersion.VersionString} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})";
    }
}

/// <summary>
/// Represents a detected Sage installation
/// </summary>
public class SageInstallation
{
    /// <summary>
    /// Whether the Sage Windows service was found
    /// </summary>
    public bool ServiceFound { get; set; }

    /// <summary>
    /// Display name of the Sage service
    /// </summary>
    public string? ServiceName { get; set; }

    /// <summary>
    /// Current status of the Sage service (Running, Stopped, etc.)
    /// </summary>
    public string? ServiceStatus { get; set; }

    /// <summary>
    /// Detected Sage version (e.g., 30, 31, 32)
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// Paths to Sage data folders (may contain multiple company folders)
    /// </summary>
    public List<string> DataPaths { get; set; } = new List<string>();

    /// <summary>
    /// ODBC DSN name if configured
    /// </summary>
    public string? OdbcDsn { get; set; }

    /// <summary>
    /// Whether an SDO key is required (versions before 20)
    /// </summary>
    public bool RequiresSdoKey { get; set; }

    /// <summary>
    /// Error message if detection failed
    /// </summary>
    public string? DetectionError { get; set; }

    /// <summary>
    /// Gets the primary (first) data path
    /// </summary>
    public string? PrimaryDataPath => DataPaths.FirstOrDefault();

    /// <summary>
    /// Whether Sage appears to be installed
    /// </summary>
    public bool IsDetected => ServiceFound || DataPaths.Count > 0 || !string.IsNullOrEmpty(OdbcDsn);

    /// <summary>
    /// Gets a human-readable summary
    /// </summary>
    public string Summary
    {
        get
        {
            if (!IsDetected)
                return "Sage 50 Accounts not detected";

            var parts = new List<string>();
            
            // A product label appears only with a version or a found service, so a detection from
            // paths or a DSN alone starts with the remaining parts. Example: "Sage 50 v29 |
            // Service: Running | 2 data path(s) found | ODBC: SageLine50v29".
            if (Version > 0)
                parts.Add($"Sage 50 v{Version}");
            else if (ServiceFound)
                parts.Add("Sage 50 Accounts");

            if (ServiceFound && !string.IsNullOrEmpty(ServiceStatus))
                parts.Add($"Service: {ServiceStatus}");

            if (DataPaths.Count > 0)
                parts.Add($"{DataPaths.Count} data path(s) found");

            if (!string.IsNullOrEmpty(OdbcDsn))
                parts.Add($"ODBC: {OdbcDsn}");

            return string.Join(" | ", parts);
        }
    }
}
