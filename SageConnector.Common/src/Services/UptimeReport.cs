using System;

namespace SageConnector.Common.Services;

// Shared uptime report: the usual on/off times, the current uptime span's start,
// and the last time the machine went off. UpSinceUtc is null when the machine
// isn't up; LastOffUtc is null when there's no recorded off period to anchor.
// HistoryDays is the total recorded period.
public sealed record UptimeReport(
    string UsualOn,
    string UsualOff,
    DateTime? UpSinceUtc,
    DateTime? LastOffUtc,
    int HistoryDays);
