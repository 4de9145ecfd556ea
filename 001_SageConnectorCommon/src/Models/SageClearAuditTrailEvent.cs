namespace SageConnector.Common.Models
{
    /// <summary>
    /// A record of the audit trail being cleared (clear_audit_trail_events).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageClearAuditTrailEvent
    {
    }
}
