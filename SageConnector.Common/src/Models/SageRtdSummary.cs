/*
 * Summarises amounts for one vat_box and tax_code pair, split by kind from bank through
 * adjustment. It uses snake_case keys shared by Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageRtdSummary
{
    [JsonProperty("vat_box")]
    [JsonPropertyName("vat_box")]
    public int VatBox { get; set; }

    [JsonProperty("tax_code")]
    [JsonPropertyName("tax_code")]
    public string TaxCode { get; set; } = "";

    [JsonProperty("vat_box_name")]
    [JsonPropertyName("vat_box_name")]
    public string VatBoxName { get; set; } = "";

    /// <summary>
    /// The eight amount fields are separate doubles, and no total is computed here. Summing them is
    /// floating-point arithmetic, so small rounding differences can appear; for example, 0.1 + 0.2
    /// gives 0.30000000000000004.
    /// </summary>
    [JsonProperty("amount_bank")]
    [JsonPropertyName("amount_bank")]
    public double AmountBank { get; set; }

    [JsonProperty("amount_credit")]
    [JsonPropertyName("amount_credit")]
    public double AmountCredit { get; set; }

    [JsonProperty("amount_discount")]
    [JsonPropertyName("amount_discount")]
    public double AmountDiscount { get; set; }

    [JsonProperty("amount_invoice")]
    [JsonPropertyName("amount_invoice")]
    public double AmountInvoice { get; set; }

    [JsonProperty("amount_journal")]
    [JsonPropertyName("amount_journal")]
    public double AmountJournal { get; set; }

    [JsonProperty("amount_refund")]
    [JsonPropertyName("amount_refund")]
    public double AmountRefund { get; set; }

    [JsonProperty("amount_revaluation")]
    [JsonPropertyName("amount_revaluation")]
    public double AmountRevaluation { get; set; }

    [JsonProperty("amount_adjustment")]
    [JsonPropertyName("amount_adjustment")]
    public double AmountAdjustment { get; set; }
}
