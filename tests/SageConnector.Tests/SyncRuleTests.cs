/*
 * Exercises the small rule objects the sync loop and the update check consult. Each test drives
 * one object through a sequence of calls with explicit times or coverage. The sequence shows how
 * one call's state decides the next call's answer.
 */
using SageConnector.Common.Services;
using SageConnector.Common.Update;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The refusal and deferral rules the running sync rests on.</summary>
public class SyncRuleTests
{
    [Fact]
    public void ARefusedType_IsSkippedForAWeek_ThenRetriedOnce_AndClearedBySuccess()
    {
        var refused = new RefusedSyncTypes();
        var t0 = new DateTime(2026, 1, 5, 12, 0, 0, DateTimeKind.Utc);
        // Only the backend's unknown-type refusal counts; a plain server error does not.
        Assert.True(RefusedSyncTypes.IsUnknownTypeRefusal(new[] { "400: sync_unknown_entity_type: Unknown sync type 'funds'" }));
        Assert.False(RefusedSyncTypes.IsUnknownTypeRefusal(new[] { "500 Internal Server Error" }));

        // The first refusal of a type returns true.
        Assert.True(refused.RecordRefused("funds", t0));
        // Type names match without regard to case; six days after the refusal the type is still
        // skipped.
        Assert.Equal(RefusedSyncTypes.Decision.Skip, refused.Decide("FUNDS", t0.AddDays(6)));
        // At exactly seven days one retry is allowed.
        Assert.Equal(RefusedSyncTypes.Decision.Retry, refused.Decide("funds", t0.AddDays(7)));
        // That retry restarts the skip, so an hour later it is skipped again and not retried each
        // pass.
        Assert.Equal(RefusedSyncTypes.Decision.Skip, refused.Decide("funds", t0.AddDays(7).AddHours(1)));

        // The JSON round trip keeps the refusal and its retry time.
        var reloaded = RefusedSyncTypes.FromJson(refused.ToJson());
        Assert.Equal(RefusedSyncTypes.Decision.Skip, reloaded.Decide("funds", t0.AddDays(8)));
        Assert.True(reloaded.Clear("funds"));
        Assert.Equal(RefusedSyncTypes.Decision.Sync, reloaded.Decide("funds", t0.AddDays(8)));
    }

    [Fact]
    public void DeferredFullSyncs_CollapseAndAreDroppedOnlyWhenACompleteReconCoveredThem()
    {
        var deferred = new DeferredFullSyncs();
        Assert.True(deferred.Add("Customers"));
        // Names are trimmed and compared without case, so this collapses into the existing entry
        // and returns false.
        Assert.False(deferred.Add(" customers "));
        deferred.Add("invoices");

        var coverage = new ReconCoverage();
        coverage.MarkRead("customers");
        // Customers were read by the reconciliation, so only invoices remain to run.
        Assert.Equal(new[] { "invoices" }, deferred.TakeAfterRecon(coverage.Covered, reconSucceeded: true));
        Assert.Equal(0, deferred.Count);

        deferred.Add("customers");
        coverage.MarkNotRead();
        Assert.DoesNotContain("all", coverage.Covered);
        // After a failed reconciliation with nothing marked read, the deferred sync is handed
        // back, not dropped.
        Assert.Equal(new[] { "customers" }, deferred.TakeAfterRecon(coverage.Covered, reconSucceeded: false));
    }
}

/// <summary>The rules the update check chooses a release from the feed by.</summary>
public class ReleaseFeedRuleTests
{
    [Fact]
    public void Choose_TakesAVersionWrittenWithALeadingV()
    {
        var manifest = new ReleaseManifest();
        manifest.Releases.Add(new Release { Version = "v2.1.0", File = "sageconnector-2.1.0.zip", Sha256 = new string('a', 64), Size = 10, Channels = { "stable" } });
        // The current version is written with an upper-case V and the feed entry with a lower-case
        // v; the chosen release must be the same object from the manifest.
        Assert.Same(manifest.Releases[0], ReleaseFeed.Choose(manifest, "V2.0.3", "stable", new[] { "c1" }, new List<string>()));
    }
}
