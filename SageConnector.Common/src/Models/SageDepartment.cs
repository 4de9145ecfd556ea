/*
 * Holds one department as JSON, a number with a name and reference, mapped under the same keys for
 * both Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageDepartment
    {
        [JsonPropertyAttribute("number")]
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyAttribute("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";
    }
}
