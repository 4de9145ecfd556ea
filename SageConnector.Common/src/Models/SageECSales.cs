/*
 * Defines two records. SageEcsalesFill is a per-account line with country code, indicator, net
 * value and VAT number. SageEcsalesSplit is a finer line that adds sage_id, type, date, details,
 * nominal code and ref. Both map snake_case keys for Newtonsoft.Json and System.Text.Json, and
 * their shared keys use the same names in each class.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageEcsalesFill
{
    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("country_code")]
    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = "";

    [JsonProperty("indicator")]
    [JsonPropertyName("indicator")]
    public string Indicator { get; set; } = "";

    [JsonProperty("net")]
    [JsonPropertyName("net")]
    public double Net { get; set; }

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";

    /// <summary>
    /// CollectionKey exists only on the fill record. Like that record's other strings, it defaults
    /// to empty when the key is absent.
    /// </summary>
    [JsonProperty("collection_key")]
    [JsonPropertyName("collection_key")]
    public string CollectionKey { get; set; } = "";
}

public class SageEcsalesSplit
{
    [JsonProperty("sage_id")]
    [JsonPropertyName("sage_id")]
    public int SageId { get; set; }

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonProperty("country_code")]
    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = "";

    /// <summary>
    /// Date is the only string without an initializer in either class, so it alone can be null
    /// after reading JSON that omits it.
    /// </summary>
    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string Date { get; set; }

    [JsonProperty("details")]
    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    [JsonProperty("indicator")]
    [JsonPropertyName("indicator")]
    public string Indicator { get; set; } = "";

    [JsonProperty("nominal_code")]
    [JsonPropertyName("nominal_code")]
    public string NominalCode { get; set; } = "";

    [JsonProperty("net")]
    [JsonPropertyName("net")]
    public double Net { get; set; }

    [JsonProperty("ref")]
    [JsonPropertyName("ref")]
    public string Ref { get; set; } = "";

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";
}
