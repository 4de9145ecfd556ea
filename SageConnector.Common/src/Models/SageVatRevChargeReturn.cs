/*
 * Holds one row of twelve monthly amounts as JSON, with a customer reference and a VAT number
 * identifying the row. Each month is its own double property, keyed month_1 to month_12 for both
 * Newtonsoft.Json and System.Text.Json, rather than an array.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageVatRevChargeReturn {
    /// <summary>
    /// An absent month key leaves 0.0, so a missing month cannot be told apart from a zero amount;
    /// no total across the months is kept here.
    /// </summary>
    [JsonProperty("month_1")]
    [JsonPropertyName("month_1")]
    public double Month1 { get; set; }

    [JsonProperty("month_2")]
    [JsonPropertyName("month_2")]
    public double Month2 { get; set; }

    [JsonProperty("month_3")]
    [JsonPropertyName("month_3")]
    public double Month3 { get; set; }

    [JsonProperty("month_4")]
    [JsonPropertyName("month_4")]
    public double Month4 { get; set; }

    [JsonProperty("month_5")]
    [JsonPropertyName("month_5")]
    public double Month5 { get; set; }

    [JsonProperty("month_6")]
    [JsonPropertyName("month_6")]
    public double Month6 { get; set; }

    [JsonProperty("month_7")]
    [JsonPropertyName("month_7")]
    public double Month7 { get; set; }

    [JsonProperty("month_8")]
    [JsonPropertyName("month_8")]
    public double Month8 { get; set; }

    [JsonProperty("month_9")]
    [JsonPropertyName("month_9")]
    public double Month9 { get; set; }

    [JsonProperty("month_10")]
    [JsonPropertyName("month_10")]
    public double Month10 { get; set; }

    [JsonProperty("month_11")]
    [JsonPropertyName("month_11")]
    public double Month11 { get; set; }

    [JsonProperty("month_12")]
    [JsonPropertyName("month_12")]
    public double Month12 { get; set; }

    /// <summary>
    /// The identifying fields default to empty strings when their keys are absent.
    /// </summary>
    [JsonProperty("customer_ref")]
    [JsonPropertyName("customer_ref")]
    public string CustomerRef { get; set; } = "";

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";
}
