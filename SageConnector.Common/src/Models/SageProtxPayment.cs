using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A card payment taken through the payment gateway (protx_payments), keyed by its unique id;
    /// VendorTxCode is the gateway's own reference for it.
    /// </summary>
    public class SageProtxPayment
    {
        [JsonProperty("unique_id")]
        [JsonPropertyName("unique_id")]
        public int UniqueId { get; set; }

        [JsonProperty("vendor_tx_code")]
        [JsonPropertyName("vendor_tx_code")]
        public string VendorTxCode { get; set; } = "";

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public double Amount { get; set; }

        [JsonProperty("tran_date")]
        [JsonPropertyName("tran_date")]
        public string? TranDate { get; set; }

        [JsonProperty("status")]
        [JsonPropertyName("status")]
        public string Status { get; set; } = "";
    }
}
