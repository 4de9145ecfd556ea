using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A sales order. SageOrderNumber is Sage's own number, the key the write queue reads as
    /// sage_order_number; OrderNumber is the sender's, as on SageInvoice.
    /// </summary>
    public class SageSalesOrder
    {
        [JsonProperty("sage_order_number")]
        [JsonPropertyName("sage_order_number")]
        public string SageOrderNumber { get; set; } = "";

        [JsonProperty("order_number")]
        [JsonPropertyName("order_number")]
        public string OrderNumber { get; set; } = "";

        /// <summary>
        /// DateTime.MinValue when absent; the write handlers then check today's date instead.
        /// </summary>
        [JsonProperty("order_date")]
        [JsonPropertyName("order_date")]
        public DateTime OrderDate { get; set; }

        /// <summary>
        /// Null when the order has no despatch date, which is then not checked.
        /// </summary>
        [JsonProperty("despatch_date")]
        [JsonPropertyName("despatch_date")]
        public DateTime? DespatchDate { get; set; }
    }
}
