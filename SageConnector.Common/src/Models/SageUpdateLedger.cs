/*
 * Carries one ledger update row as JSON, with gross, net and tax amounts, carriage gross,
 * quantity, invoice and transaction numbers, codes and an error message. Newtonsoft.Json and
 * System.Text.Json attributes give each property the same key. Nothing here recomputes gross from
 * net and tax; the three amounts are stored exactly as given.
 */
using System;
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageUpdateLedger {
    [JsonProperty("carr_gross")]
    [JsonPropertyName("carr_gross")]
    public double CarrGross { get; set; }

    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonProperty("gross_amount")]
    [JsonPropertyName("gross_amount")]
    public double GrossAmount { get; set; }

    [JsonProperty("invoice_number")]
    [JsonPropertyName("invoice_number")]
    public int InvoiceNumber { get; set; }

    [JsonProperty("net_amount")]
    [JsonPropertyName("net_amount")]
    public double NetAmount { get; set; }

    [JsonProperty("quantity")]
    [JsonPropertyName("quantity")]
    public double Quantity { get; set; }

    [JsonProperty("tax_amount")]
    [JsonPropertyName("tax_amount")]
    public double TaxAmount { get; set; }

    [JsonProperty("tran_number")]
    [JsonPropertyName("tran_number")]
    public int TranNumber { get; set; }

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// An absent error key leaves an empty string, so callers testing for an error see "" rather
    /// than null.
    /// </summary>
    [JsonProperty("error")]
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";

    [JsonProperty("nominal_code")]
    [JsonPropertyName("nominal_code")]
    public string NominalCode { get; set; } = "";

    [JsonProperty("stock_code")]
    [JsonPropertyName("stock_code")]
    public string StockCode { get; set; } = "";

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";
}
