namespace SageConnector.Common.Services;

// When background reconciliation runs. BootFallback is the service's backstop
// for a spanless record; a shape the reader can't parse decodes to Never.
public enum ReconTiming { BootFallback, OneDay, None, Never, TwoDay, Weekly }

// Admission decision for one background-reconciliation authorization check.
// Allowed is exactly "there IS a current authorization". Reason is the
// telemetry detail for the decline case.
public readonly record struct ReconDecision(ReconTiming Timing, string Reason)
{
    /// <summary>
    /// None and Never decline. Because an unparseable record decodes to Never, bad data blocks
    /// reconciliation rather than allowing it.
    /// </summary>
    public bool Allowed => Timing is ReconTiming.BootFallback
        or ReconTiming.OneDay or ReconTiming.TwoDay or ReconTiming.Weekly;
}
