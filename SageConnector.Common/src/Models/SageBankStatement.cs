/*
 * Models one bank statement record as a JSON data carrier: opening and closing balances, money in
 * and out, and charges and interest, each paired with a date, an int id and a nominal code. Every
 * property declares its key twice, once for Newtonsoft.Json and once for System.Text.Json, using
 * identical names. The class computes nothing and does not check that the balances agree with the
 * amounts.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageBankStatement {
    [JsonProperty("amount_in")]
    [JsonPropertyName("amount_in")]
    public double AmountIn { get; set; }

    [JsonProperty("amount_out")]
    [JsonPropertyName("amount_out")]
    public double AmountOut { get; set; }

    [JsonProperty("charges")]
    [JsonPropertyName("charges")]
    public double Charges { get; set; }

    [JsonProperty("charges_date")]
    [JsonPropertyName("charges_date")]
    public string? ChargesDate { get; set; }

    [JsonProperty("charges_id")]
    [JsonPropertyName("charges_id")]
    public int ChargesId { get; set; }

    [JsonProperty("closing_balance")]
    [JsonPropertyName("closing_balance")]
    public double ClosingBalance { get; set; }

    [JsonProperty("interest")]
    [JsonPropertyName("interest")]
    public double Interest { get; set; }

    [JsonProperty("interest_date")]
    [JsonPropertyName("interest_date")]
    public string? InterestDate { get; set; }

    [JsonProperty("interest_id")]
    [JsonPropertyName("interest_id")]
    public int InterestId { get; set; }

    [JsonProperty("opening_balance")]
    [JsonPropertyName("opening_balance")]
    public double OpeningBalance { get; set; }

    /// <summary>
    /// Dates are nullable strings, so an absent key leaves null, unlike the text fields below,
    /// which fall back to an empty string.
    /// </summary>
    [JsonProperty("reconciliation_date")]
    [JsonPropertyName("reconciliation_date")]
    public string? ReconciliationDate { get; set; }

    [JsonProperty("statement_date")]
    [JsonPropertyName("statement_date")]
    public string? StatementDate { get; set; }

    /// <summary>
    /// Text fields start as empty strings, so an absent key yields "" rather than null.
    /// </summary>
    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("charges_nom_code")]
    [JsonPropertyName("charges_nom_code")]
    public string ChargesNomCode { get; set; } = "";

    [JsonProperty("interest_nom_code")]
    [JsonPropertyName("interest_nom_code")]
    public string InterestNomCode { get; set; } = "";

    [JsonProperty("statement_ref")]
    [JsonPropertyName("statement_ref")]
    public string StatementRef { get; set; } = "";
}
