/*
 * Carries one VAT line of an audit record, keyed by tran_number, with the same snake_case keys for
 * Newtonsoft.Json and System.Text.Json. header_number is the same key that SageAuditHistoryHeader
 * carries. Amounts are doubles, so sums of many values can pick up binary rounding error. Text
 * fields default to empty strings, while Date and SageModifiedAt default to null.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageAuditVat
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

    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string Date { get; set; }

    [JsonProperty("nominal_code")]
    [JsonPropertyName("nominal_code")]
    public string NominalCode { get; set; } = "";

    [JsonProperty("details")]
    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    [JsonProperty("inv_ref")]
    [JsonPropertyName("inv_ref")]
    public string InvRef { get; set; } = "";

    [JsonProperty("tax_code")]
    [JsonPropertyName("tax_code")]
    public string TaxCode { get; set; } = "";

    [JsonProperty("vat_box_name")]
    [JsonPropertyName("vat_box_name")]
    public string VatBoxName { get; set; } = "";

    /// <summary>
    /// Amount and the four per-kind amounts that follow are separate fields. Nothing here ties them
    /// together or checks that they add up.
    /// </summary>
    [JsonProperty("amount")]
    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonProperty("amount_invoice")]
    [JsonPropertyName("amount_invoice")]
    public double AmountInvoice { get; set; }

    [JsonProperty("amount_credit")]
    [JsonPropertyName("amount_credit")]
    public double AmountCredit { get; set; }

    [JsonProperty("amount_bank")]
    [JsonPropertyName("amount_bank")]
    public double AmountBank { get; set; }

    [JsonProperty("amount_journal")]
    [JsonPropertyName("amount_journal")]
    public double AmountJournal { get; set; }

    [JsonProperty("fund_id")]
    [JsonPropertyName("fund_id")]
    public int FundId { get; set; }

    [JsonProperty("vat_box")]
    [JsonPropertyName("vat_box")]
    public int VatBox { get; set; }

    /// <summary>
    /// VatFlagCode and VatFlag, like VatTran and VatTranName, pair a number with a text value. Each
    /// is set on its own, and no mapping between them is kept here.
    /// </summary>
    [JsonProperty("vat_flag_code")]
    [JsonPropertyName("vat_flag_code")]
    public int VatFlagCode { get; set; }

    [JsonProperty("vat_flag")]
    [JsonPropertyName("vat_flag")]
    public string VatFlag { get; set; } = "";

    [JsonProperty("vat_tran")]
    [JsonPropertyName("vat_tran")]
    public int VatTran { get; set; }

    [JsonProperty("vat_tran_name")]
    [JsonPropertyName("vat_tran_name")]
    public string VatTranName { get; set; } = "";

    [JsonProperty("header_number")]
    [JsonPropertyName("header_number")]
    public int HeaderNumber { get; set; }

    [JsonProperty("split_number")]
    [JsonPropertyName("split_number")]
    public int SplitNumber { get; set; }

    [JsonProperty("dept_number")]
    [JsonPropertyName("dept_number")]
    public int DeptNumber { get; set; }

    /// <summary>
    /// Kept as raw text rather than DateTime, so any JSON string value is accepted as is and no
    /// date parsing happens during deserialization; callers parse it if they need to.
    /// </summary>
    [JsonProperty("sage_modified_at")]
    [JsonPropertyName("sage_modified_at")]
    public string SageModifiedAt { get; set; }
}
