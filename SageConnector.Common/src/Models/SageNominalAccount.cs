using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One nominal ledger account. The nominal code is the key sent in the full key set.
    /// </summary>
    public class SageNominalAccount
    {
        [JsonProperty("nominal_code")]
        [JsonPropertyName("nominal_code")]
        public string NominalCode { get; set; } = "";

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonProperty("balance")]
        [JsonPropertyName("balance")]
        public decimal Balance { get; set; }
    }
}
