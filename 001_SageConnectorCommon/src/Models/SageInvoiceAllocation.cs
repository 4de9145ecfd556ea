using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// An allocation against an invoice (invoice_allocations): a credit note's amount put against
    /// an invoice. Mirrors the allocation (usage) table, one field per column, as SageAllocation
    /// does; only the credit-note (TYPE SC) rows are read into it.
    /// </summary>
    public class SageInvoiceAllocation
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
