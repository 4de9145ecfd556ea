using System.IO;

namespace SageConnector.Common.Config;

/// <summary>A company data folder listed in Sage's COMPANY register.</summary>
public class RegisteredCompany
{
    /// <summary>The company's ACCDATA folder.</summary>
    public string AccdataPath { get; set; } = "";

    /// <summary>Whether that folder is on disk.</summary>
    public bool Exists { get; set; }
}

/// <summary>
/// The companies Sage Accounts has registered on this machine: the data paths listed, one per
/// line, in the COMPANY file of its program folder.
/// </summary>
public static class SageCompanyRegistry
{
    /// <summary>
    /// Every registered company, once each. Empty when Sage is not installed, and always empty off
    /// Windows. A register that cannot be read throws; callers report that.
    /// </summary>
    public static List<RegisteredCompany> Enumerate()
    {
        var companies = new List<RegisteredCompany>();
        if (!OperatingSystem.IsWindows())
            return companies;

        foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles })
        {
            var programFiles = Environment.GetFolderPath(root);
            if (string.IsNullOrEmpty(programFiles))
                continue;
            var register = Path.Combine(programFiles, "Sage", "Accounts", "COMPANY");
            if (!File.Exists(register))
                continue;

            foreach (var raw in File.ReadAllLines(register))
            {
                var path = raw.Trim().Trim('"').TrimEnd('\\', '/');
                if (path.Length == 0)
                    continue;
                // The register may name the company folder or its ACCDATA folder.
                var accdata = string.Equals(Path.GetFileName(path), "ACCDATA", StringComparison.OrdinalIgnoreCase)
                    ? path
                    : Path.Combine(path, "ACCDATA");
                if (companies.Any(c => string.Equals(c.AccdataPath, accdata, StringComparison.OrdinalIgnoreCase)))
                    continue;
                companies.Add(new RegisteredCompany { AccdataPath = accdata, Exists = Directory.Exists(accdata) });
            }
        }
        return companies;
    }
}
