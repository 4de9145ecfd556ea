using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A range of transactions removed by a clear (cleared_tran_ranges). EventId is the
    /// SageClearAuditTrailEvent.UniqueId of the clear that removed it.
    /// </summary>
    public class SageClearedTranRange
    {
        [JsonProperty("unique_id")]
        [JsonPropertyName("unique_id")]
        public int UniqueId { get; set; }

        [JsonProperty("event_id")]
        [JsonPropertyName("event_id")]
        public int EventId { get; set; }

        [JsonProperty("first_tran_number")]
        [JsonPropertyName("first_tran_number")]
        public int FirstTranNumber { get; set; }

        [JsonProperty("last_tran_number")]
        [JsonPropertyName("last_tran_number")]
        public int LastTranNumber { get; set; }
    }
}
