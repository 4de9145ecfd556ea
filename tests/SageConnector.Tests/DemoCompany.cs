using System.Diagnostics;
using System.Runtime.InteropServices;
using SageConnector.Common.Config;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// A demo company made by the accounting-package stand-in's own command (stubs/sage/make-company.sh),
/// with its DSN selected through ODBCINI, shared by every test that reads or logs in to it.
/// </summary>
public sealed class DemoCompany : IDisposable
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    public const string Dsn = "SageLine50v34";

    public static string RepoRoot { get; } = FindRepoRoot();

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "sagedemo-" + Guid.NewGuid().ToString("N")[..8]);
    public string DataPath => Path.Combine(Dir, "ACCDATA");
    public string Database => Path.Combine(DataPath, "company.sqlite");

    public DemoCompany()
    {
        Run("bash", Path.Combine(RepoRoot, "stubs", "sage", "make-company.sh"), Dir, "", Dsn);
        var ini = Path.Combine(Dir, "odbc.ini");
        // unixODBC reads the process environment, which Environment.SetEnvironmentVariable leaves alone.
        setenv("ODBCINI", ini, 1);
        Environment.SetEnvironmentVariable("ODBCINI", ini);
    }

    public ConnectorConfig Config(string password = "manager", string? fallback = null) => new()
    {
        SageDataPath = DataPath,
        SageUsername = "MANAGER",
        SagePassword = password,
        SageFallbackUsername = fallback,
        SageOdbcDsn = Dsn,
        SageVersion = 34,
    };

    /// <summary>Changes the company data behind the connector's back, as a user in the package would.</summary>
    public void Sql(string sql) => Run("sqlite3", Database, sql);

    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The running service holds the company's write lock for a moment now and then; wait for it, as its driver does.
        if (file == "sqlite3") { psi.ArgumentList.Add("-cmd"); psi.ArgumentList.Add(".timeout 10000"); }
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"{file} failed: {error}{output}");
        return output;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "SageConnector.sln"))) dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("SageConnector.sln not found above the test folder");
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Demo company")]
public class DemoCompanyCollection : ICollectionFixture<DemoCompany>
{
}
