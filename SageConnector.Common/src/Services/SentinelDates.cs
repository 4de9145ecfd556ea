namespace SageConnector.Common.Services;

/// <summary>
/// Pure date-sentinel logic for the zero-backlog gate, extracted so its clock-rule behaviour is
/// unit-testable without a live database.
/// </summary>
public static class SentinelDates
{
    /// <summary>Exclusive earliest plausible data-event date.</summary>
    public static readonly DateTime Earliest = new(1990, 1, 1);

    /// <summary>Exclusive latest plausible data-event date (a bad clock can be wrong by a
    /// year or two; 2100 leaves headroom without declaring current data implausible).</summary>
    public static readonly DateTime Latest = new(2100, 1, 1);
    /// <summary>
    /// Last scan at 10:00 and now 11:00 gives an age of exactly one hour, so the scan is due. A
    /// default (unset) time always counts as due.
    /// </summary>
    public static readonly TimeSpan FullScanEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Both bounds are exclusive, so exactly 1990-01-01 or 2100-01-01 is rejected.
    /// </summary>
    public static bool IsPlausible(DateTime d) => d > Earliest && d < Latest;

    /// <summary>
    /// True when the full scan is due: <c>lastUtc</c> is unset or its
    /// age reaches <see cref="FullScanEvery"/>.
    /// </summary>
    public static bool FullScanDue(DateTime lastUtc, DateTime nowUtc)
        => lastUtc == default || nowUtc - lastUtc >= FullScanEvery;

    /// <summary>
    /// Newest of two CT watermarks (<c>MAX(CT*_TimeStamp)</c>), treating a null as no observation;
    /// returns null only when both are null.
    /// </summary>
    public static DateTime? Newest(DateTime? a, DateTime? b) => a.HasValue ? (b.HasValue && b.Value > a.Value ? b : a) : b;

}
