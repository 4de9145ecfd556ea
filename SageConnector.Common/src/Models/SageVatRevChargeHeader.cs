/*
 * Holds header data as JSON: a date_from to date_to range kept as nullable strings, plus a name,
 * three address lines and a VAT number that default to empty. Keys match for Newtonsoft.Json and
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageVatRevChargeHeader {
    /// <summary>
    /// Both ends of the range are unparsed strings, so nothing here checks that the start comes
    /// before the end.
    /// </summary>
    [JsonProperty("date_from")]
    [JsonPropertyName("date_from")]
    public string? DateFrom { get; set; }

    [JsonProperty("date_to")]
    [JsonPropertyName("date_to")]
    public string? DateTo { get; set; }

    [JsonProperty("address_1")]
    [JsonPropertyName("address_1")]
    public string Address1 { get; set; } = "";

    [JsonProperty("address_2")]
    [JsonPropertyName("address_2")]
    public string Address2 { get; set; } = "";

    [JsonProperty("address_3")]
    [JsonPropertyName("address_3")]
    public string Address3 { get; set; } = "";

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";
}
