/*
 * Holds one header record with snake_case JSON keys. Each property carries both a Newtonsoft.Json
 * JsonProperty attribute and a System.Text.Json JsonPropertyName attribute, so either serializer
 * reads and writes the same key names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageAuditHistoryHeader
{
    [JsonProperty("tran_number")]
    [JsonPropertyName("tran_number")]
    public int TranNumber { get; set; }

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    /// <summary>
    /// Date has no initializer, so it stays null when the key is absent. The text fields instead
    /// keep their empty-string default.
    /// </summary>
    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string Date { get; set; }

    [JsonProperty("details")]
    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    [JsonProperty("bank_code")]
    [JsonPropertyName("bank_code")]
    public string BankCode { get; set; } = "";

    [JsonProperty("net_amount")]
    [JsonPropertyName("net_amount")]
    public double NetAmount { get; set; }

    [JsonProperty("tax_amount")]
    [JsonPropertyName("tax_amount")]
    public double TaxAmount { get; set; }

    [JsonProperty("gross_amount")]
    [JsonPropertyName("gross_amount")]
    public double GrossAmount { get; set; }

    [JsonProperty("header_number")]
    [JsonPropertyName("header_number")]
    public int HeaderNumber { get; set; }
}
