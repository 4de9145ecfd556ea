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

        [JsonProperty("sage_account_ref")]
        [JsonPropertyName("sage_account_ref")]
        public string SageAccountRef { get; set; } = "";

        /// <summary>
        /// Amounts are carried as the order holds them, as on SageInvoice.
        /// </summary>
        [JsonProperty("net_amount")]
        [JsonPropertyName("net_amount")]
        public decimal NetAmount { get; set; }

        [JsonProperty("tax_amount")]
        [JsonPropertyName("tax_amount")]
        public decimal TaxAmount { get; set; }

        [JsonProperty("gross_amount")]
        [JsonPropertyName("gross_amount")]
        public decimal GrossAmount { get; set; }

        /// <summary>
        /// The order's lines, in line order, under the same keys as an invoice's items.
        /// </summary>
        [JsonProperty("items")]
        [JsonPropertyName("items")]
        public List<SageInvoiceItem> Items { get; set; } = new List<SageInvoiceItem>();
    }
}
