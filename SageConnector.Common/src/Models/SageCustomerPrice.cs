using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A price set for a customer (customer_prices): one product's price, and the discount off
    /// it, agreed with one account.
    /// </summary>
    public class SageCustomerPrice
    {
        [JsonProperty("price_id")]
        [JsonPropertyName("price_id")]
        public int PriceId { get; set; }

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("stock_code")]
        [JsonPropertyName("stock_code")]
        public string StockCode { get; set; } = "";

        [JsonProperty("price")]
        [JsonPropertyName("price")]
        public decimal Price { get; set; }

        /// <summary>
        /// A percentage: 2.5 means 2.5 % off.
        /// </summary>
        [JsonProperty("discount_rate")]
        [JsonPropertyName("discount_rate")]
        public decimal DiscountRate { get; set; }
    }
}
