using Newtonsoft.Json;
using System;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One allocation, the read counterpart of PostAllocation (sage_allocations): an amount of one
    /// transaction put against another. Mirrors the allocation (usage) table, one field per column.
    /// </summary>
    public class SageAllocation
    {
        [JsonProperty("usage_number")]
        [JsonPropertyName("usage_number")]
        public int UsageNumber { get; set; }

        /// <summary>
        /// The split allocated, and the split it was allocated against.
        /// </summary>
        [JsonProperty("tran_number")]
        [JsonPropertyName("tran_number")]
        public int TranNumber { get; set; }

        [JsonProperty("cross_ref")]
        [JsonPropertyName("cross_ref")]
        public int CrossRef { get; set; }

        /// <summary>
        /// The allocating transaction's type (SC, SR, PP, ...).
        /// </summary>
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("date")]
        [JsonPropertyName("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Null when the record has no modify date.
        /// </summary>
        [JsonProperty("record_modify_date")]
        [JsonPropertyName("record_modify_date")]
        public DateTime? RecordModifyDate { get; set; }
    }
}
