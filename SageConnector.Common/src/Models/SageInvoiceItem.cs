using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One product line of a SageInvoice, under the keys the write queue's items[] carry. Amounts
    /// are taken as given; nothing here works net out from quantity and price.
    /// </summary>
    public class SageInvoiceItem
    {
        [JsonProperty("stock_code")]
        [JsonPropertyName("stock_code")]
        public string StockCode { get; set; } = "";

        [JsonProperty("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonProperty("quantity")]
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("unit_price")]
        [JsonPropertyName("unit_price")]
        public decimal UnitPrice { get; set; }

        [JsonProperty("net_amount")]
        [JsonPropertyName("net_amount")]
        public decimal NetAmount { get; set; }

        [JsonProperty("tax_amount")]
        [JsonPropertyName("tax_amount")]
        public decimal TaxAmount { get; set; }

        [JsonProperty("tax_code")]
        [JsonPropertyName("tax_code")]
        public string TaxCode { get; set; } = "";

        [JsonProperty("nominal_code")]
        [JsonPropertyName("nominal_code")]
        public string NominalCode { get; set; } = "";

        /// <summary>
        /// The discount fields are nullable, so a line sent without them can be told apart from
        /// one with a zero discount.
        /// </summary>
        [JsonProperty("discount_rate_expected")]
        [JsonPropertyName("discount_rate_expected")]
        public decimal? DiscountRateExpected { get; set; }

        [JsonProperty("scheme_rate")]
        [JsonPropertyName("scheme_rate")]
        public decimal? SchemeRate { get; set; }

        [JsonProperty("full_net")]
        [JsonPropertyName("full_net")]
        public decimal? FullNet { get; set; }

        [JsonProperty("discount_amount")]
        [JsonPropertyName("discount_amount")]
        public decimal? DiscountAmount { get; set; }

        [JsonProperty("add_disc_rate")]
        [JsonPropertyName("add_disc_rate")]
        public decimal? AddDiscRate { get; set; }
    }
}
