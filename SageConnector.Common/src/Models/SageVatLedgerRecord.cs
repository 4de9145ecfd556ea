using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

// DTO for both input (push) and output (GET) on the vat/ledger endpoint.
// Field names use Newtonsoft.Json [JsonPropertyAttribute] (sent as the wire format).
// System.Text.Json.Serialization [JsonPropertyName] attributes are also present on every
// property so that anything serializing with System.Text.Json produces the same snake_case names.

public class SageVatLedgerRecord
{
    /// <summary>
    /// The same shape is read and written, so renaming a field changes both push bodies and GET
    /// results.
    /// </summary>
    [JsonPropertyAttribute("sage_unique_id")] [System.Text.Json.Serialization.JsonPropertyName("sage_unique_id")] public int      SageUniqueId  { get; set; }
    [JsonPropertyAttribute("amount")]         [System.Text.Json.Serialization.JsonPropertyName("amount")]         public decimal  Amount        { get; set; }
    /// <summary>
    /// Period bounds are nullable, so a record can carry neither.
    /// </summary>
    [JsonPropertyAttribute("period_start")]   [System.Text.Json.Serialization.JsonPropertyName("period_start")]   public DateTime? PeriodStart  { get; set; }
    [JsonPropertyAttribute("period_end")]     [System.Text.Json.Serialization.JsonPropertyName("period_end")]     public DateTime? PeriodEnd    { get; set; }
    /// <summary>
    /// Free text here; no values are checked.
    /// </summary>
    [JsonPropertyAttribute("return_type")]    [System.Text.Json.Serialization.JsonPropertyName("return_type")]    public string   ReturnType    { get; set; } = "";
    [JsonPropertyAttribute("status")]         [System.Text.Json.Serialization.JsonPropertyName("status")]         public string   Status        { get; set; } = "";
    [JsonPropertyAttribute("sage_created_at")][System.Text.Json.Serialization.JsonPropertyName("sage_created_at")]public DateTime? SageCreatedAt { get; set; }
    [JsonPropertyAttribute("sage_modified_at")][System.Text.Json.Serialization.JsonPropertyName("sage_modified_at")]public DateTime?SageModifiedAt { get; set; }
    /// <summary>
    /// A missing record_deleted reads as false.
    /// </summary>
    [JsonPropertyAttribute("record_deleted")] [System.Text.Json.Serialization.JsonPropertyName("record_deleted")] public bool     RecordDeleted { get; set; }
}
