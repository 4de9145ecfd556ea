/*
 * Carries one nominal-account write as JSON. Each property has both a Newtonsoft.Json and a
 * System.Text.Json name attribute with the same snake_case key, so either serializer reads and
 * writes the same field names.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

public class NominalWriteRequest
{
    [JsonPropertyAttribute("request_id")] [System.Text.Json.Serialization.JsonPropertyName("request_id")] public int RequestId { get; set; }
    [JsonPropertyAttribute("action")]     [System.Text.Json.Serialization.JsonPropertyName("action")]     public string Action { get; set; } = "";   // set_bank_type
    [JsonPropertyAttribute("reference")]  [System.Text.Json.Serialization.JsonPropertyName("reference")]  public string Reference { get; set; } = "";
    [JsonPropertyAttribute("nominal_code")][System.Text.Json.Serialization.JsonPropertyName("nominal_code")]public string NominalCode { get; set; } = "";
    /// <summary>
    /// Nullable, unlike the other text fields, which default to empty. A body that omits bank_type
    /// leaves this null rather than an empty string.
    /// </summary>
    [JsonPropertyAttribute("bank_type")]  [System.Text.Json.Serialization.JsonPropertyName("bank_type")]  public string? BankType { get; set; }
    // KTNAME: the nominal's name.
    [JsonPropertyAttribute("name")]       [System.Text.Json.Serialization.JsonPropertyName("name")]       public string Name { get; set; } = "";
}
