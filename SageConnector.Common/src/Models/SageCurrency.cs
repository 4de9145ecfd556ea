/*
 * Holds one currency entry as JSON: number, code, symbol, name, exchange rate and two flags, each
 * mapped to the same key for Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageCurrency
    {
        [JsonPropertyAttribute("number")]
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyAttribute("code")]
        [JsonPropertyName("code")]
        public string  Code { get; set; } = "";

        [JsonPropertyAttribute("symbol")]
        [JsonPropertyName("symbol")]
        public string Symbol { get; set; } = "";

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// Defaults to 1 rather than 0 when the JSON has no rate key, so a currency read without a
        /// rate still holds a non-zero rate.
        /// </summary>
        [JsonPropertyAttribute("rate")]
        [JsonPropertyName("rate")]
        public double Rate { get; set; } = 1;

        [JsonPropertyAttribute("base_currency")]
        [JsonPropertyName("base_currency")]
        public bool BaseCurrency { get; set; }

        [JsonPropertyAttribute("emu_member")]
        [JsonPropertyName("emu_member")]
        public bool EmuMember { get; set; }
    }
}
