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
    }
}
