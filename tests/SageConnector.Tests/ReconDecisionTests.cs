/*
 * Checks that a ReconDecision's Allowed flag follows its timing alone, and that
 * MachineUptime.Decide, given a window that spans almost the whole day, allows a full
 * reconciliation with night-only either off or on.
 */
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

public class ReconDecisionTests
{
    // Every timing MachineUptime.Decide gives: the window, the edges and night-only off allow a
    // full reconciliation; the rest wait.
    [Theory]
    [InlineData(ReconTiming.AnyTime, true)]
    [InlineData(ReconTiming.InWindow, true)]
    [InlineData(ReconTiming.MorningEdge, true)]
    [InlineData(ReconTiming.EveningEdge, true)]
    [InlineData(ReconTiming.OutsideWindow, false)]
    [InlineData(ReconTiming.NotOwed, false)]
    [InlineData(ReconTiming.NoHistory, false)]
    [InlineData(ReconTiming.OwedWaiting, false)]
    public void AllowedFollowsTheTiming(ReconTiming timing, bool allowed)
    {
        Assert.Equal(allowed, new ReconDecision(timing, "").Allowed);
    }

    [Fact]
    public void DecideWithNightOnlyOffAllowsAtOnceAndInsideTheWindowAllows()
    {
        var uptime = new MachineUptime(null);
        // The window covers nearly every minute of the day, so the current time falls inside it
        // and the night-only call reports InWindow rather than a wait.
        var window = SyncSchedule.WindowOrDefault("00:00-23:59");
        Assert.True(uptime.Decide(DateTime.UtcNow, window, nightlyOnly: false).Allowed);
        Assert.Equal(ReconTiming.InWindow, uptime.Decide(DateTime.UtcNow, window, nightlyOnly: true).Timing);
    }
}
