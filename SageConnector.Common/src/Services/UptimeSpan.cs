using System;
using System.Collections.Generic;

namespace SageConnector.Common.Services;

// Machine uptime: one run of consecutive powered-on time.
public sealed class UptimeSpan
{
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

// All-time history of machine uptime, tokenised as spans (see UptimeSpan).
public sealed class MachineUptimeState
{
    /// <summary>
    /// Spans are kept as stored; this type enforces no ordering or overlap rule.
    /// </summary>
    public List<UptimeSpan> Spans { get; set; } = new();

    // Last time a full reconciliation ran; null until one has run.
    public DateTime? LastFullReconUtc { get; set; }
}
