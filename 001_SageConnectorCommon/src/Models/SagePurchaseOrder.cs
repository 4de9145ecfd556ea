using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A purchase order, keyed by Sage's order number under the same key as SageSalesOrder's.
    /// </summary>
    public class SagePurchaseOrder
    {
        [JsonProperty("sage_order_number")]
        [JsonPropertyName("sage_order_number")]
        public string SageOrderNumber { get; set; } = "";

        /// <summary>
        /// DateTime.MinValue when absent; the create handler then checks today's date instead.
        /// </summary>
        [JsonProperty("order_date")]
        [JsonPropertyName("order_date")]
        public DateTime OrderDate { get; set; }
    }
}
