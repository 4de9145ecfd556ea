using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One product's discount table, keyed by its stock code. The whole set is sent as
    /// product_discounts, and only when its fingerprint changes.
    /// </summary>
    public class SageProductDiscounts
    {
        [JsonProperty("stock_code")]
        [JsonPropertyName("stock_code")]
        public string StockCode { get; set; } = "";

        /// <summary>
        /// The quantity breaks, lowest level first. Starts empty, so a product without breaks
        /// writes "levels": [].
        /// </summary>
        [JsonProperty("levels")]
        [JsonPropertyName("levels")]
        public List<SageDiscountLevel> Levels { get; set; } = new List<SageDiscountLevel>();
    }

    /// <summary>
    /// One quantity break: from Quantity units on, DiscountRate percent off.
    /// </summary>
    public class SageDiscountLevel
    {
        [JsonProperty("level")]
        [JsonPropertyName("level")]
        public int Level { get; set; }

        [JsonProperty("quantity")]
        [JsonPropertyName("quantity")]
        public decimal Quantity { get; set; }

        [JsonProperty("discount_rate")]
        [JsonPropertyName("discount_rate")]
        public decimal DiscountRate { get; set; }
    }
}
