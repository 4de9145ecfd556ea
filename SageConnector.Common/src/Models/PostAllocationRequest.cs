using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// Two entries on one account that are owed to each other, to be put against each other
    /// (post_allocation).
    /// </summary>
    public class PostAllocationRequest
    {
        [JsonProperty("request_id")]
        [JsonPropertyName("request_id")]
        public int RequestId { get; set; }

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("tran_a")]
        [JsonPropertyName("tran_a")]
        public long TranA { get; set; }

        [JsonProperty("tran_b")]
        [JsonPropertyName("tran_b")]
        public long TranB { get; set; }

        /// <summary>
        /// Decimal pounds as a string, not parsed here, as in PostBankRequest.
        /// </summary>
        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public string Amount { get; set; } = "";
    }

    /// <summary>
    /// No JSON attributes: SendAllocationPostResultAsync writes each field under its own key, the
    /// amounts as strings with two decimals.
    /// </summary>
    public class PostAllocationOutcome
    {
        public decimal Allocated { get; set; }

        /// <summary>True when the two were found allocated already.</summary>
        public bool AlreadyAllocated { get; set; }

        /// <summary>
        /// What is left outstanding on each entry afterwards.
        /// </summary>
        public decimal OutstandingA { get; set; }
        public decimal OutstandingB { get; set; }

        public string? Note { get; set; }
    }
}
