/*
 * Models one contact history entry with snake_case keys honoured by both Newtonsoft.Json and
 * System.Text.Json. ContactType, MajorType and Outcome are plain integers. SageContactHistoryType,
 * SageContactHistoryMajorType and SageContactHistoryOutcome are separate classes, and nothing here
 * resolves one into another.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageContactHistory
{
    [JsonProperty("unique_id")]
    [JsonPropertyName("unique_id")]
    public int UniqueId { get; set; }

    [JsonProperty("refn")]
    [JsonPropertyName("refn")]
    public string Refn { get; set; } = "";

    [JsonProperty("contact")]
    [JsonPropertyName("contact")]
    public string Contact { get; set; } = "";

    /// <summary>
    /// ContactDate has no initializer, so it is null when absent. Every other string here defaults
    /// to empty.
    /// </summary>
    [JsonProperty("contact_date")]
    [JsonPropertyName("contact_date")]
    public string ContactDate { get; set; }

    [JsonProperty("contact_type")]
    [JsonPropertyName("contact_type")]
    public int ContactType { get; set; }

    [JsonProperty("major_type")]
    [JsonPropertyName("major_type")]
    public int MajorType { get; set; }

    [JsonProperty("subject")]
    [JsonPropertyName("subject")]
    public string Subject { get; set; } = "";

    [JsonProperty("outcome")]
    [JsonPropertyName("outcome")]
    public int Outcome { get; set; }

    [JsonProperty("notes1")]
    [JsonPropertyName("notes1")]
    public string Notes1 { get; set; } = "";

    [JsonProperty("sal_pur")]
    [JsonPropertyName("sal_pur")]
    public string SalPur { get; set; } = "";

    [JsonProperty("username")]
    [JsonPropertyName("username")]
    public string Username { get; set; } = "";
}
