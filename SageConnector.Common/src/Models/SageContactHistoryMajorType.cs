/*
 * Pairs a unique_id with a description, mapped to the same snake_case keys under both
 * Newtonsoft.Json and System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageContactHistoryMajorType
{
    [JsonProperty("unique_id")]
    [JsonPropertyName("unique_id")]
    public int UniqueId { get; set; }

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}
