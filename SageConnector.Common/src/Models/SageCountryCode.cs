/*
 * Holds one country entry as JSON, with its code, name, EU membership flag and two further code
 * strings, mapped under the same keys for both Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageCountryCode
    {
        [JsonPropertyAttribute("code")]
        [JsonPropertyName("code")]
        public string Code { get; set; } = "";

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// When the key is absent this stays false, the same as an explicit non-member.
        /// </summary>
        [JsonPropertyAttribute("eu_member")]
        [JsonPropertyName("eu_member")]
        public bool EuMember { get; set; }

        [JsonPropertyAttribute("code_combined")]
        [JsonPropertyName("code_combined")]
        public string CodeCombined { get; set; } = "";

        [JsonPropertyAttribute("code_converted")]
        [JsonPropertyName("code_converted")]
        public string CodeConverted { get; set; } = "";
    }
}
