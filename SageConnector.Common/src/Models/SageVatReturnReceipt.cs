/*
 * Holds one receipt record with an id, an amount, an hmrc_reference, period details and payment
 * details. These are mapped to snake_case keys honoured by both Newtonsoft.Json and
 * System.Text.Json. All date-like values stay as strings, so no format is checked while reading.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageVatReturnReceipt
{
    [JsonProperty("sage_unique_id")]
    [JsonPropertyName("sage_unique_id")]
    public int SageUniqueId { get; set; }

    [JsonProperty("receipt_type")]
    [JsonPropertyName("receipt_type")]
    public string ReceiptType { get; set; } = "";

    [JsonProperty("currency_symbol")]
    [JsonPropertyName("currency_symbol")]
    public string CurrencySymbol { get; set; } = "";

    [JsonProperty("vat_amount")]
    [JsonPropertyName("vat_amount")]
    public double VatAmount { get; set; }

    [JsonProperty("hmrc_reference")]
    [JsonPropertyName("hmrc_reference")]
    public string HmrcReference { get; set; } = "";

    /// <summary>
    /// ReceiptTimestamp defaults to an empty string. The period, due-date, payment-date and sage
    /// timestamp fields below have no initializer, so they remain null when their keys are absent.
    /// </summary>
    [JsonProperty("receipt_timestamp")]
    [JsonPropertyName("receipt_timestamp")]
    public string ReceiptTimestamp { get; set; } = "";

    [JsonProperty("period_start")]
    [JsonPropertyName("period_start")]
    public string PeriodStart { get; set; }

    [JsonProperty("period_end")]
    [JsonPropertyName("period_end")]
    public string PeriodEnd { get; set; }

    [JsonProperty("due_date")]
    [JsonPropertyName("due_date")]
    public string DueDate { get; set; }

    [JsonProperty("directdebit_status")]
    [JsonPropertyName("directdebit_status")]
    public string DirectdebitStatus { get; set; } = "";

    [JsonProperty("payment_date")]
    [JsonPropertyName("payment_date")]
    public string PaymentDate { get; set; }

    [JsonProperty("narrative")]
    [JsonPropertyName("narrative")]
    public string Narrative { get; set; } = "";

    [JsonProperty("extra_info")]
    [JsonPropertyName("extra_info")]
    public string ExtraInfo { get; set; } = "";

    [JsonProperty("sage_created_at")]
    [JsonPropertyName("sage_created_at")]
    public string SageCreatedAt { get; set; }

    [JsonProperty("sage_modified_at")]
    [JsonPropertyName("sage_modified_at")]
    public string SageModifiedAt { get; set; }

    /// <summary>
    /// RecordDeleted is a plain flag read as given. A record marked deleted is still deserialized,
    /// and a missing key leaves the flag false.
    /// </summary>
    [JsonProperty("record_deleted")]
    [JsonPropertyName("record_deleted")]
    public bool RecordDeleted { get; set; }
}
