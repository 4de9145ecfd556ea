using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A price record to write, from a price_record queue item. The price list fields are
    /// nullable: the list is upserted first only when both ListCurrencySdo and ExtRef are given.
    /// </summary>
    public class SagePriceWrite
    {
        /// <summary>
        /// "" when absent; the write queue then takes the item's entity_code.
        /// </summary>
        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        /// <summary>
        /// The price list's own reference.
        /// </summary>
        [JsonProperty("ext_ref")]
        [JsonPropertyName("ext_ref")]
        public string? ExtRef { get; set; }

        /// <summary>
        /// The list's currency as the SDO numbers it.
        /// </summary>
        [JsonProperty("list_currency_sdo")]
        [JsonPropertyName("list_currency_sdo")]
        public int? ListCurrencySdo { get; set; }

        /// <summary>
        /// Whether the list holds static prices.
        /// </summary>
        [JsonProperty("list_static")]
        [JsonPropertyName("list_static")]
        public bool? ListStatic { get; set; }

        /// <summary>
        /// The record's fields, named as SagePriceRow reads them; each is written only when given.
        /// </summary>
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public string? Type { get; set; }

        [JsonProperty("pricing_ref")]
        [JsonPropertyName("pricing_ref")]
        public string? PricingRef { get; set; }

        [JsonProperty("stock_code")]
        [JsonPropertyName("stock_code")]
        public string? StockCode { get; set; }

        [JsonProperty("calc_method")]
        [JsonPropertyName("calc_method")]
        public int? CalcMethod { get; set; }

        [JsonProperty("calc_value")]
        [JsonPropertyName("calc_value")]
        public decimal? CalcValue { get; set; }

        [JsonProperty("rounder_adjustment")]
        [JsonPropertyName("rounder_adjustment")]
        public decimal? RounderAdjustment { get; set; }

        [JsonProperty("rounder_direction")]
        [JsonPropertyName("rounder_direction")]
        public int? RounderDirection { get; set; }

        [JsonProperty("rounder_method")]
        [JsonPropertyName("rounder_method")]
        public int? RounderMethod { get; set; }

        [JsonProperty("rounder_multiple_of")]
        [JsonPropertyName("rounder_multiple_of")]
        public decimal? RounderMultipleOf { get; set; }

        [JsonProperty("stored_price")]
        [JsonPropertyName("stored_price")]
        public decimal? StoredPrice { get; set; }
    }
}
