/*
 * Holds one detail row as JSON: an amount, a date string, a transaction number, and customer,
 * nominal, transaction type and VAT number text, keyed the same for Newtonsoft.Json and
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageVatRevChargeDetail {
    [JsonProperty("amount")]
    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    /// <summary>
    /// The key here is trans_no, unlike the tran_number key used by the other models.
    /// </summary>
    [JsonProperty("trans_no")]
    [JsonPropertyName("trans_no")]
    public int TransNo { get; set; }

    [JsonProperty("customer_ref")]
    [JsonPropertyName("customer_ref")]
    public string CustomerRef { get; set; } = "";

    [JsonProperty("nominal_ref")]
    [JsonPropertyName("nominal_ref")]
    public string NominalRef { get; set; } = "";

    [JsonProperty("tran_type")]
    [JsonPropertyName("tran_type")]
    public string TranType { get; set; } = "";

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";
}
