using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// The company's discount settings, sent as a one-row discount_settings set.
    /// </summary>
    public class SageDiscountSettings
    {
        /// <summary>
        /// True when the products' quantity-break tables (product_discounts) apply.
        /// </summary>
        [JsonProperty("quantity_discounts")]
        [JsonPropertyName("quantity_discounts")]
        public bool QuantityDiscounts { get; set; }

        /// <summary>
        /// True when a customer's own discount rate applies to the whole invoice.
        /// </summary>
        [JsonProperty("invoice_discounts")]
        [JsonPropertyName("invoice_discounts")]
        public bool InvoiceDiscounts { get; set; }

        /// <summary>
        /// The decimal places a discount rate keeps.
        /// </summary>
        [JsonProperty("discount_decimals")]
        [JsonPropertyName("discount_decimals")]
        public int DiscountDecimals { get; set; }
    }
}
