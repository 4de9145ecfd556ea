/*
 * Holds a unique_id and a description under the same snake_case keys for both Newtonsoft.Json and
 * System.Text.Json.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageContactHistoryType
{
    [JsonProperty("unique_id")]
    [JsonPropertyName("unique_id")]
    public int UniqueId { get; set; }

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}
