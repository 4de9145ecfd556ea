using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One stock record. The stock code is the key, named like SageInvoice's and SageCustomer's
    /// keys. Strings default to empty and amounts to 0 when their keys are absent.
    /// </summary>
    public class SageProduct
    {
        [JsonProperty("sage_stock_code")]
        [JsonPropertyName("sage_stock_code")]
        public string SageStockCode { get; set; } = "";

        [JsonProperty("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonProperty("sale_price")]
        [JsonPropertyName("sale_price")]
        public decimal SalePrice { get; set; }

        [JsonProperty("cost_price")]
        [JsonPropertyName("cost_price")]
        public decimal CostPrice { get; set; }

        [JsonProperty("reorder_level")]
        [JsonPropertyName("reorder_level")]
        public decimal ReorderLevel { get; set; }

        [JsonProperty("qty_in_stock")]
        [JsonPropertyName("qty_in_stock")]
        public decimal QtyInStock { get; set; }
    }
}
