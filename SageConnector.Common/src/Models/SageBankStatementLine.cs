/*
 * Carries one line of a bank statement as JSON: an amount, an item number, a transaction number
 * and an account reference, each keyed identically for Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageBankStatementLine {
    [JsonProperty("amount")]
    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonProperty("item_number")]
    [JsonPropertyName("item_number")]
    public int ItemNumber { get; set; }

    [JsonProperty("tran_number")]
    [JsonPropertyName("tran_number")]
    public int TranNumber { get; set; }

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";
}
