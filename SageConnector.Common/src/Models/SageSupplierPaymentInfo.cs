/*
 * Links a supplier account_ref to a numeric payee_status and its text description, with the same
 * snake_case keys for Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageSupplierPaymentInfo
{
    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("payee_status")]
    [JsonPropertyName("payee_status")]
    public int PayeeStatus { get; set; }

    [JsonProperty("payee_status_description")]
    [JsonPropertyName("payee_status_description")]
    public string PayeeStatusDescription { get; set; } = "";
}
