namespace SageConnector.Common.Services;

// When background reconciliation runs: at any time, inside the window, or at an edge of the
// machine's on-time when the last window was missed; the rest decline.
public enum ReconTiming { AnyTime, InWindow, OutsideWindow, NotOwed, NoHistory, MorningEdge, EveningEdge, OwedWaiting }

// Admission decision for one background-reconciliation authorization check.
// Allowed is exactly "there IS a current authorization". Reason is the
// telemetry detail for the decline case.
public readonly record struct ReconDecision(ReconTiming Timing, string Reason)
{
    /// <summary>
    /// OutsideWindow, NotOwed, NoHistory and OwedWaiting decline.
    /// </summary>
    public bool Allowed => Timing is ReconTiming.AnyTime
        or ReconTiming.InWindow or ReconTiming.MorningEdge or ReconTiming.EveningEdge;
}
