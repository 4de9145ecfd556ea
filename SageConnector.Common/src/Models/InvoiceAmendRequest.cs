using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// Changes to a sales invoice already in Sage (amend_invoice). The answer goes back as
    /// invoice_amend_result.
    /// </summary>
    public class InvoiceAmendRequest
    {
        [JsonProperty("request_id")]
        [JsonPropertyName("request_id")]
        public int RequestId { get; set; }

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        /// <summary>
        /// The invoice to change, under the same key that PostInvoiceRequest uses and that the
        /// result reports.
        /// </summary>
        [JsonProperty("invoice_number")]
        [JsonPropertyName("invoice_number")]
        public int Invoice { get; set; }

        [JsonProperty("account")]
        [JsonPropertyName("account")]
        public string Account { get; set; } = "";

        /// <summary>
        /// The changed lines, each kept as the JSON it came in. Starts empty.
        /// </summary>
        [JsonProperty("lines")]
        [JsonPropertyName("lines")]
        public List<object> Lines { get; set; } = new();
    }
}
