using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A fund, keyed by its number as SageDepartment is (funds).
    /// </summary>
    public class SageFund
    {
        [JsonProperty("number")]
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
