using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A bank account, keyed by its nominal account reference (sage_banks).
    /// </summary>
    public class SageBank
    {
        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
