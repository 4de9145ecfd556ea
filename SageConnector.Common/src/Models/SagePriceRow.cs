/*
 * Models one stored price row as JSON, holding a calculation method and value, rounding settings
 * and the resulting stored price, keyed by price id, pricing reference and stock code. Each
 * property has identical key names for Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SagePriceRow {
    /// <summary>
    /// The calculation method, rounding direction and rounding method are raw ints with no enum
    /// mapping, so any number deserializes and its meaning is left to callers.
    /// </summary>
    [JsonProperty("calc_method")]
    [JsonPropertyName("calc_method")]
    public int CalcMethod { get; set; }

    [JsonProperty("calc_value")]
    [JsonPropertyName("calc_value")]
    public double CalcValue { get; set; }

    [JsonProperty("rounder_adjustment")]
    [JsonPropertyName("rounder_adjustment")]
    public double RounderAdjustment { get; set; }

    [JsonProperty("rounder_direction")]
    [JsonPropertyName("rounder_direction")]
    public int RounderDirection { get; set; }

    [JsonProperty("rounder_method")]
    [JsonPropertyName("rounder_method")]
    public int RounderMethod { get; set; }

    [JsonProperty("rounder_multiple_of")]
    [JsonPropertyName("rounder_multiple_of")]
    public double RounderMultipleOf { get; set; }

    [JsonProperty("stored_price")]
    [JsonPropertyName("stored_price")]
    public double StoredPrice { get; set; }

    [JsonProperty("price_id")]
    [JsonPropertyName("price_id")]
    public string PriceId { get; set; } = "";

    [JsonProperty("pricing_ref")]
    [JsonPropertyName("pricing_ref")]
    public string PricingRef { get; set; } = "";

    [JsonProperty("stock_code")]
    [JsonPropertyName("stock_code")]
    public string StockCode { get; set; } = "";

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
}
