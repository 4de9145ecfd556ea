/*
 * Exercises SageSdoService's login against the demo company: a good login, each kind of refusal,
 * the fallback user when the configured one is taken, LastError per caller, and a field map built
 * from a live connection. Each service is disposed through using at the end of its scope, and the
 * in-use checks depend on this, since a second login as the same user is refused while the first
 * is held.
 */
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

[Collection("Demo company")]
public class SageConnectionTests
{
    private readonly DemoCompany _company;

    public SageConnectionTests(DemoCompany company) => _company = company;

    [Fact]
    public void Connect_LogsInThroughTheEngine_AndReadsTheCompany()
    {
        using var sdo = new SageSdoService(_company.Config());
        Assert.True(sdo.Connect(), sdo.LastError);
        Assert.Equal("SDOEngine.34", sdo.EngineProgId);
        Assert.Equal("MANAGER", sdo.ConnectedAsUser);
        // The configured user logged in, so ConnectedOnFallback stays false and ConnectedAsUser
        // reports MANAGER.
        Assert.False(sdo.ConnectedOnFallback);
        Assert.Equal("Demo Trading Ltd", sdo.CompanyName);
        Assert.True(sdo.TestConnection());
        sdo.Disconnect();
        Assert.False(sdo.IsConnected);
    }

    [Fact]
    public void Connect_Fails_WithTheEnginesReasonAndKind()
    {
        using (var wrong = new SageSdoService(_company.Config(password: "nope")))
        {
            Assert.False(wrong.Connect());
            Assert.Equal("Invalid username or password", wrong.LastError);
            // Beside the engine's message, the service classifies a wrong password as bad_login.
            Assert.Equal("bad_login", wrong.LastConnectFailureKind);
        }

        var noPath = _company.Config();
        // A data path that does not exist fails with the kind data_path.
        noPath.SageDataPath = Path.Combine(_company.Dir, "missing", "ACCDATA");
        using (var missing = new SageSdoService(noPath))
        {
            Assert.False(missing.Connect());
            Assert.StartsWith("Cannot find all files in data path", missing.LastError);
            Assert.Equal("data_path", missing.LastConnectFailureKind);
        }

        using var first = new SageSdoService(_company.Config());
        Assert.True(first.Connect(), first.LastError);
        using var second = new SageSdoService(_company.Config());
        // first still holds the configured user, so second is refused as login_in_use, and
        // ClassifyLoginFailure derives the same kind from the message alone.
        Assert.False(second.Connect());
        Assert.Equal("login_in_use", second.LastConnectFailureKind);
        Assert.Equal("login_in_use", SageSdoService.ClassifyLoginFailure(second.LastError));
    }

    [Fact]
    public void Connect_UsesTheFallbackUser_WhenTheConfiguredOneIsInUse()
    {
        using var first = new SageSdoService(_company.Config());
        Assert.True(first.Connect(), first.LastError);

        // With a fallback user set, the refused login is retried as that user, who is reported in
        // upper case.
        using var second = new SageSdoService(_company.Config(fallback: "sync"));
        Assert.True(second.Connect(), second.LastError);
        Assert.True(second.ConnectedOnFallback);
        Assert.Equal("SYNC", second.ConnectedAsUser);
    }

    [Fact]
    public void LastError_IsTheCallersOwn_WhenAnotherCallerIsRefusedMeanwhile()
    {
        using var sdo = new SageSdoService(_company.Config());
        // BOLT-M6 already exists in the demo company, so the create fails and records this
        // caller's error.
        Assert.False(sdo.CreateProduct(new SageProduct { SageStockCode = "BOLT-M6", Description = "Again" }));
        // Another socket handler's call, refused between this caller's call and its reading of the error.
        Task.Run(() => Assert.False(sdo.AdjustStock("NOPE-1", 1m))).Wait();
        // The other thread's AdjustStock failed after this call, yet this thread still reads its
        // own message, so LastError is kept per calling thread.
        Assert.Equal("Product BOLT-M6 already exists", sdo.LastError);
    }

    [Fact]
    public void FieldMap_IsGeneratedFromTheLiveEngine()
    {
        using var sdo = new SageSdoService(_company.Config());
        Assert.True(sdo.Connect(), sdo.LastError);
        // GenerateForVersion reads the object types and fields from the connected engine and
        // writes them to sdo-fields-v34.ini in the program data directory, which the last
        // assertion checks.
        var map = SdoFieldMap.GenerateForVersion(sdo, 34, null!);

        Assert.True(map.IsLoaded);
        Assert.Contains("SalesRecord", map.GetObjectTypes());
        Assert.True(map.HasField("SalesRecord", "ACCOUNT_REF"));
        Assert.False(map.HasField("SalesRecord", "NO_SUCH_FIELD"));
        Assert.True(File.Exists(Path.Combine(SdoFieldMap.GetProgramDataDir(), "sdo-fields-v34.ini")));
    }
}
