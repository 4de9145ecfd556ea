using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A direct debit payment request (direct_debit_payment_requests), keyed by its unique id.
    /// RequestDate stays null when the request has none.
    /// </summary>
    public class SageDirectDebitPaymentRequest
    {
        [JsonProperty("unique_id")]
        [JsonPropertyName("unique_id")]
        public int UniqueId { get; set; }

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public double Amount { get; set; }

        [JsonProperty("request_date")]
        [JsonPropertyName("request_date")]
        public string? RequestDate { get; set; }

        [JsonProperty("status")]
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
    }
}
