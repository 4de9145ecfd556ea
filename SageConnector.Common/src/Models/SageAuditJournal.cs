/*
 * Represents one audit-journal row exchanged as JSON, carrying amounts, dates, codes and
 * references as plain properties with no behaviour. Every property is tagged for both
 * Newtonsoft.Json and System.Text.Json with the same snake_case key, so either serializer reads
 * and writes identical JSON. Dates stay as nullable strings, numbers default to zero and text
 * fields default to empty when their key is absent.
 */
using System;
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageAuditJournal {
    /// <summary>
    /// Both attributes must name the same key; changing only one makes the two serializers disagree
    /// about this field's name in the JSON.
    /// </summary>
    [JsonProperty("amount")]
    [JsonPropertyName("amount")]
    public double Amount { get; set; }

    [JsonProperty("foreign_amount")]
    [JsonPropertyName("foreign_amount")]
    public double ForeignAmount { get; set; }

    /// <summary>
    /// Kept as an unparsed string, so no date format is checked here and an absent key leaves null.
    /// </summary>
    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string? Date { get; set; }

    [JsonProperty("date_entered")]
    [JsonPropertyName("date_entered")]
    public string? DateEntered { get; set; }

    [JsonProperty("dept_number")]
    [JsonPropertyName("dept_number")]
    public int DeptNumber { get; set; }

    [JsonProperty("fund_id")]
    [JsonPropertyName("fund_id")]
    public int FundId { get; set; }

    [JsonProperty("header_number")]
    [JsonPropertyName("header_number")]
    public int HeaderNumber { get; set; }

    /// <summary>
    /// Held as an int rather than a bool, so the JSON carries this flag as a number.
    /// </summary>
    [JsonProperty("deleted_flag")]
    [JsonPropertyName("deleted_flag")]
    public int DeletedFlag { get; set; }

    [JsonProperty("split_number")]
    [JsonPropertyName("split_number")]
    public int SplitNumber { get; set; }

    [JsonProperty("tran_number")]
    [JsonPropertyName("tran_number")]
    public int TranNumber { get; set; }

    [JsonProperty("sage_modified_at")]
    [JsonPropertyName("sage_modified_at")]
    public string? SageModifiedAt { get; set; }

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("bank_code")]
    [JsonPropertyName("bank_code")]
    public string BankCode { get; set; } = "";

    [JsonProperty("dept_name")]
    [JsonPropertyName("dept_name")]
    public string DeptName { get; set; } = "";

    [JsonProperty("details")]
    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    [JsonProperty("inv_ref")]
    [JsonPropertyName("inv_ref")]
    public string InvRef { get; set; } = "";

    [JsonProperty("nominal_code")]
    [JsonPropertyName("nominal_code")]
    public string NominalCode { get; set; } = "";

    [JsonProperty("tax_code")]
    [JsonPropertyName("tax_code")]
    public string TaxCode { get; set; } = "";

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonProperty("user_name")]
    [JsonPropertyName("user_name")]
    public string UserName { get; set; } = "";
}
