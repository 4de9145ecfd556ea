/*
 * Holds a unique_id, a description and an integer outcome_type, with identical key names for
 * Newtonsoft.Json and System.Text.Json. The description defaults to an empty string.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageContactHistoryOutcome
{
    [JsonProperty("unique_id")]
    [JsonPropertyName("unique_id")]
    public int UniqueId { get; set; }

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonProperty("outcome_type")]
    [JsonPropertyName("outcome_type")]
    public int OutcomeType { get; set; }
}
