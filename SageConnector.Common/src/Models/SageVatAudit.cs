/*
 * Mirrors one VAT audit row for JSON. Integer, decimal and boolean fields default to zero or
 * false. The date fields are nullable, so a missing date stays null instead of becoming
 * DateTime.MinValue, and every text field defaults to an empty string. The row carries five
 * separate amount columns, numeric VAT codes alongside their joined text, and two separate
 * deletion markers. The type only holds data; nothing in it computes, converts or checks a field.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

// Audit record returned by GET /v1/vat/audit.
// Field names use Newtonsoft.Json [JsonPropertyAttribute] (sent as the wire format).
// System.Text.Json.Serialization [JsonPropertyName] attributes are also present on every
// property so that anything serializing with System.Text.Json produces the same snake_case names.

public class SageVatAudit
{
    // ── empbank_sage50us ──────────────────────────────────────────────────────
    [JsonPropertyAttribute("tran_number")]         [System.Text.Json.Serialization.JsonPropertyName("tran_number")]         public long      TranNumber         { get; set; }
    /// <summary>
    /// Held as a long, like TranNumber and SplitNumber, while the code fields below are int.
    /// </summary>
    [JsonPropertyAttribute("header_number")]       [System.Text.Json.Serialization.JsonPropertyName("header_number")]       public long      HeaderNumber       { get; set; }
    [JsonPropertyAttribute("split_number")]        [System.Text.Json.Serialization.JsonPropertyName("split_number")]        public long      SplitNumber        { get; set; }
    /// <summary>
    /// Nullable: a row with no transaction date deserializes to null rather than DateTime.MinValue,
    /// so check HasValue before using it.
    /// </summary>
    [JsonPropertyAttribute("transaction_date")]    [System.Text.Json.Serialization.JsonPropertyName("transaction_date")]    public DateTime? TransactionDate    { get; set; }
    /// <summary>
    /// A separate field from TransactionDate; neither is derived from the other here.
    /// </summary>
    [JsonPropertyAttribute("date_entered")]        [System.Text.Json.Serialization.JsonPropertyName("date_entered")]        public DateTime? DateEntered        { get; set; }
    /// <summary>
    /// Only the number; DeptName below carries the joined text.
    /// </summary>
    [JsonPropertyAttribute("dept_number")]         [System.Text.Json.Serialization.JsonPropertyName("dept_number")]         public int       DeptNumber         { get; set; }
    /// <summary>
    /// Amount and the four amount columns below are independent decimals, and this type does not
    /// check that they agree with one another.
    /// </summary>
    [JsonPropertyAttribute("amount")]              [System.Text.Json.Serialization.JsonPropertyName("amount")]              public decimal   Amount             { get; set; }
    [JsonPropertyAttribute("amount_invoice")]      [System.Text.Json.Serialization.JsonPropertyName("amount_invoice")]      public decimal   AmountInvoice      { get; set; }
    [JsonPropertyAttribute("amount_credit")]       [System.Text.Json.Serialization.JsonPropertyName("amount_credit")]       public decimal   AmountCredit       { get; set; }
    [JsonPropertyAttribute("amount_bank")]         [System.Text.Json.Serialization.JsonPropertyName("amount_bank")]         public decimal   AmountBank         { get; set; }
    [JsonPropertyAttribute("amount_journal")]      [System.Text.Json.Serialization.JsonPropertyName("amount_journal")]      public decimal   AmountJournal      { get; set; }
    /// <summary>
    /// VatBox and VatTran are numeric codes; VatBoxName and VatTranName below hold the matching
    /// joined text.
    /// </summary>
    [JsonPropertyAttribute("vat_box")]             [System.Text.Json.Serialization.JsonPropertyName("vat_box")]             public int       VatBox             { get; set; }
    [JsonPropertyAttribute("vat_tran")]            [System.Text.Json.Serialization.JsonPropertyName("vat_tran")]            public int       VatTran            { get; set; }
    /// <summary>
    /// A plain bool, so a row that omits it reads as false.
    /// </summary>
    [JsonPropertyAttribute("vat_include")]         [System.Text.Json.Serialization.JsonPropertyName("vat_include")]         public bool      VatInclude         { get; set; }
    /// <summary>
    /// Numeric, kept apart from the text VatFlag further down.
    /// </summary>
    [JsonPropertyAttribute("vat_flag_code")]       [System.Text.Json.Serialization.JsonPropertyName("vat_flag_code")]       public int       VatFlagCode        { get; set; }
    /// <summary>
    /// Nullable; stays null when the row has no reconciled date.
    /// </summary>
    [JsonPropertyAttribute("vat_reconciled_date")] [System.Text.Json.Serialization.JsonPropertyName("vat_reconciled_date")] public DateTime? VatReconciledDate { get; set; }
    /// <summary>
    /// Not nullable, so a row without this id reads as zero rather than null.
    /// </summary>
    [JsonPropertyAttribute("vat_ledger_return_id")][System.Text.Json.Serialization.JsonPropertyName("vat_ledger_return_id")]public int       VatLedgerReturnId  { get; set; }
    /// <summary>
    /// DeletedFlag with DeletedDate, and RecordDeleted below, are two separate deletion markers;
    /// nothing here combines them, so each has to be read on its own.
    /// </summary>
    [JsonPropertyAttribute("deleted_flag")]        [System.Text.Json.Serialization.JsonPropertyName("deleted_flag")]        public bool      DeletedFlag        { get; set; }
    [JsonPropertyAttribute("deleted_date")]        [System.Text.Json.Serialization.JsonPropertyName("deleted_date")]        public DateTime? DeletedDate        { get; set; }
    [JsonPropertyAttribute("record_deleted")]      [System.Text.Json.Serialization.JsonPropertyName("record_deleted")]      public bool      RecordDeleted      { get; set; }
    /// <summary>
    /// Numeric, kept apart from the text OssCountryOfVat further down.
    /// </summary>
    [JsonPropertyAttribute("oss_reporting_type")]  [System.Text.Json.Serialization.JsonPropertyName("oss_reporting_type")]  public int       OssReportingType   { get; set; }
    /// <summary>
    /// Nullable like the other timestamps, so an absent value stays null.
    /// </summary>
    [JsonPropertyAttribute("sage_modified_at")]    [System.Text.Json.Serialization.JsonPropertyName("sage_modified_at")]    public DateTime? SageModifiedAt     { get; set; }

    // ── joined from ent_v_nl_details_trans ────────────────────────────────────
    [JsonPropertyAttribute("transaction_type")][System.Text.Json.Serialization.JsonPropertyName("transaction_type")] public string TransactionType { get; set; } = "";
    /// <summary>
    /// Every joined text field defaults to an empty string, so a row whose JSON omits one reads as
    /// "" rather than null.
    /// </summary>
    [JsonPropertyAttribute("account_ref")]     [System.Text.Json.Serialization.JsonPropertyName("account_ref")]     public string AccountRef     { get; set; } = "";
    [JsonPropertyAttribute("nominal_code")]    [System.Text.Json.Serialization.JsonPropertyName("nominal_code")]    public string NominalCode    { get; set; } = "";
    [JsonPropertyAttribute("bank_code")]       [System.Text.Json.Serialization.JsonPropertyName("bank_code")]       public string BankCode       { get; set; } = "";
    /// <summary>
    /// InvRef and ExtraRef are two separate reference fields, both kept as plain text.
    /// </summary>
    [JsonPropertyAttribute("inv_ref")]         [System.Text.Json.Serialization.JsonPropertyName("inv_ref")]         public string InvRef         { get; set; } = "";
    [JsonPropertyAttribute("extra_ref")]       [System.Text.Json.Serialization.JsonPropertyName("extra_ref")]       public string ExtraRef       { get; set; } = "";
    [JsonPropertyAttribute("details")]         [System.Text.Json.Serialization.JsonPropertyName("details")]         public string Details        { get; set; } = "";
    [JsonPropertyAttribute("user_name")]       [System.Text.Json.Serialization.JsonPropertyName("user_name")]       public string UserName       { get; set; } = "";
    /// <summary>
    /// Text paired with the numeric DeptNumber above.
    /// </summary>
    [JsonPropertyAttribute("dept_name")]       [System.Text.Json.Serialization.JsonPropertyName("dept_name")]       public string DeptName       { get; set; } = "";

    // ── joined from vat_box / vat_tran / vat_ledger_return ───────────────────
    [JsonPropertyAttribute("tax_code")]         [System.Text.Json.Serialization.JsonPropertyName("tax_code")]         public string TaxCode        { get; set; } = "";
    /// <summary>
    /// Text for the numeric VatBox code above.
    /// </summary>
    [JsonPropertyAttribute("vat_box_name")]     [System.Text.Json.Serialization.JsonPropertyName("vat_box_name")]     public string VatBoxName     { get; set; } = "";
    /// <summary>
    /// Text for the numeric VatTran code above.
    /// </summary>
    [JsonPropertyAttribute("vat_tran_name")]    [System.Text.Json.Serialization.JsonPropertyName("vat_tran_name")]    public string VatTranName    { get; set; } = "";
    /// <summary>
    /// Text, separate from the numeric VatFlagCode above; nothing here checks that the two match.
    /// </summary>
    [JsonPropertyAttribute("vat_flag")]         [System.Text.Json.Serialization.JsonPropertyName("vat_flag")]         public string VatFlag        { get; set; } = "";
    [JsonPropertyAttribute("rtd_flag")]         [System.Text.Json.Serialization.JsonPropertyName("rtd_flag")]         public string RtdFlag        { get; set; } = "";
    /// <summary>
    /// Text, unlike the numeric OssReportingType above.
    /// </summary>
    [JsonPropertyAttribute("oss_country_of_vat")][System.Text.Json.Serialization.JsonPropertyName("oss_country_of_vat")]public string OssCountryOfVat{ get; set; } = "";

    // ── extracted from raw_data JSON blob ────────────────────────────────────
    [JsonPropertyAttribute("uuid")][System.Text.Json.Serialization.JsonPropertyName("uuid")] public string Uuid { get; set; } = "";
}
