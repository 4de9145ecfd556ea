/*
 * Tests ConnectorConfig's ini load and save, and MultiConfig's discovery of company files.
 * MultiConfig reads fixed paths beside the test binaries, so the constructor moves any existing
 * companies folder and config.ini aside under unique names. Dispose deletes whatever the test
 * wrote and moves the originals back, so each test starts with neither path present. Only the
 * round-trip test uses the private temp folder.
 */
using SageConnector.Common.Config;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// config.ini read/write and the company inventory. The inventory reads companies\ and config.ini
/// beside the program, so these tests use the test run's own folder (anything already there is
/// moved aside and put back) and share one collection so nothing else runs against it meanwhile.
/// </summary>
[Collection("AppDir")]
public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test, so every test gets its own temp folder.
    /// </summary>
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "cfgtests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The GUID suffix keeps each aside name unique, so it cannot clash with a leftover from an
    /// earlier run.
    /// </summary>
    private readonly string _companiesAside = MultiConfig.CompaniesDirectory + ".aside-" + Guid.NewGuid().ToString("N");
    private readonly string _legacyAside = MultiConfig.LegacyConfigPath + ".aside-" + Guid.NewGuid().ToString("N");

    public ConfigTests()
    {
        Directory.CreateDirectory(_temp);
        if (Directory.Exists(MultiConfig.CompaniesDirectory)) Directory.Move(MultiConfig.CompaniesDirectory, _companiesAside);
        if (File.Exists(MultiConfig.LegacyConfigPath)) File.Move(MultiConfig.LegacyConfigPath, _legacyAside);
    }

    public void Dispose()
    {
        // The test's own files must go before the originals move back, since the moves need the
        // destination to be absent.
        if (Directory.Exists(MultiConfig.CompaniesDirectory)) Directory.Delete(MultiConfig.CompaniesDirectory, true);
        if (File.Exists(MultiConfig.LegacyConfigPath)) File.Delete(MultiConfig.LegacyConfigPath);
        if (Directory.Exists(_companiesAside)) Directory.Move(_companiesAside, MultiConfig.CompaniesDirectory);
        if (File.Exists(_legacyAside)) File.Move(_legacyAside, MultiConfig.LegacyConfigPath);
        Directory.Delete(_temp, true);
    }

    /// <summary>
    /// Builds a company file with both sections; broken.ini below lacks the ConnectorId this
    /// includes, and that is what gets it rejected.
    /// </summary>
    private static string Company(string id, string dataPath = @"C:\Sage\ACCDATA") =>
        $"[Connector]\nWebSocketUrl=wss://backend.test/ws/sage\nConnectorId={id}\n[Sage]\nSageDataPath={dataPath}\n";

    [Fact]
    public void Config_RoundTrips_KeepsDefaults_AndReportsMissingFile()
    {
        var path = Path.Combine(_temp, "config.ini");
        new ConnectorConfig
        {
            WebSocketUrl = "wss://backend.test/ws/sage",
            ConnectorId = "conn-1",
            SagePassword = " secret; with edges ",
            SageVersion = 32,
            SyncInvoices = false,
            PrinterIp = "10.0.0.5",
            SiteSentinelIntervalSeconds = 5,
        }.Save(path);

        var loaded = ConnectorConfig.Load(path);
        Assert.True(loaded.IsLoaded);
        Assert.Null(loaded.LoadError);
        Assert.Equal("wss://backend.test/ws/sage", loaded.WebSocketUrl);
        Assert.Equal("conn-1", loaded.ConnectorId);
        Assert.Equal(" secret; with edges ", loaded.SagePassword);
        Assert.Equal(32, loaded.SageVersion);
        Assert.False(loaded.SyncInvoices);
        Assert.Equal("10.0.0.5", loaded.PrinterIp);
        Assert.Null(loaded.SiteSentinelIntervalSeconds); // runtime only, never saved

        // A hand-written file: comments, tolerant keys and values, the rest defaults.
        File.WriteAllText(path, "; comment\n[Sage]\nodbcdsn = SageLine50v32\nDataPath=\"C:\\Data\"\n[Sync]\nSyncProducts=no\n");
        // Lower-case and short key names, spaces around the equals sign, a quoted value and "no"
        // as false are all accepted; keys left out keep their defaults, such as PrinterPort 9100.
        var partial = ConnectorConfig.Load(path);
        Assert.True(partial.IsLoaded);
        Assert.Equal("SageLine50v32", partial.SageOdbcDsn);
        Assert.Equal(@"C:\Data", partial.SageDataPath);
        Assert.False(partial.SyncProducts);
        Assert.True(partial.SyncCustomers);
        Assert.Equal(9100, partial.PrinterPort);
        // With no site interval set, the effective interval falls back to SentinelIntervalSeconds.
        Assert.Equal(partial.SentinelIntervalSeconds, partial.EffectiveSentinelIntervalSeconds);

        // A missing file does not throw: IsLoaded is false, LoadError says why, and the defaults
        // still hold.
        var missing = ConnectorConfig.Load(Path.Combine(_temp, "nope.ini"));
        Assert.False(missing.IsLoaded);
        Assert.NotNull(missing.LoadError);
        Assert.Equal(9100, missing.PrinterPort);
    }

    [Fact]
    public void LoadAll_TakesCompanyFiles_SkipsOff_NamesBrokenOnes()
    {
        Directory.CreateDirectory(MultiConfig.CompaniesDirectory);
        File.WriteAllText(Path.Combine(MultiConfig.CompaniesDirectory, "Acme Ltd.ini"), Company("conn-acme"));
        File.WriteAllText(Path.Combine(MultiConfig.CompaniesDirectory, "broken.ini"), "[Sage]\nSageDataPath=C:\\x\n");
        File.WriteAllText(Path.Combine(MultiConfig.CompaniesDirectory, "paused.ini.off"), Company("conn-paused"));
        File.WriteAllText(MultiConfig.LegacyConfigPath, Company("conn-legacy"));

        var companies = MultiConfig.LoadAll(out var problems);

        // Both .ini files count, the broken one too, but paused.ini.off does not; config.ini is
        // ignored because company files exist.
        Assert.Equal(2, MultiConfig.CompanyFileCount());
        var acme = Assert.Single(companies);
        // The key comes from the file name in lower case with the space made a hyphen ("Acme Ltd"
        // becomes "acme-ltd"), and Find matches it regardless of case.
        Assert.Equal("acme-ltd", acme.Key);
        Assert.False(acme.IsLegacy);
        Assert.Equal("conn-acme", acme.Config.ConnectorId);
        Assert.Same(acme, MultiConfig.Find(companies, "ACME-LTD"));
        Assert.Null(MultiConfig.Find(companies, "paused"));
        // A rejected file does not stop the load: it becomes a message naming the file and the
        // missing key.
        var problem = Assert.Single(problems);
        Assert.Contains("broken.ini", problem);
        Assert.Contains("ConnectorId", problem);
    }

    [Fact]
    public void LoadAll_WithoutCompanyFiles_RunsConfigIniAsTheOneCompany()
    {
        // Without a companies folder, config.ini alone becomes the single company, keyed "default"
        // and marked IsLegacy.
        File.WriteAllText(MultiConfig.LegacyConfigPath, Company("conn-legacy"));

        var companies = MultiConfig.LoadAll(out var problems);

        Assert.Equal(0, MultiConfig.CompanyFileCount());
        Assert.Empty(problems);
        var legacy = Assert.Single(companies);
        Assert.True(legacy.IsLegacy);
        Assert.Equal("default", legacy.Key);
        Assert.Equal(MultiConfig.LegacyConfigPath, legacy.SourcePath);
        Assert.Equal("conn-legacy", legacy.Config.ConnectorId);
    }
}
