using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A record of the audit trail being cleared (clear_audit_trail_events): the date it was
    /// cleared up to, when the clear ran and who ran it.
    /// </summary>
    public class SageClearAuditTrailEvent
    {
        [JsonProperty("unique_id")]
        [JsonPropertyName("unique_id")]
        public int UniqueId { get; set; }

        [JsonProperty("clear_date")]
        [JsonPropertyName("clear_date")]
        public string? ClearDate { get; set; }

        [JsonProperty("run_date")]
        [JsonPropertyName("run_date")]
        public string? RunDate { get; set; }

        [JsonProperty("username")]
        [JsonPropertyName("username")]
        public string Username { get; set; } = "";
    }
}
