using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A price record to write, from a price_record queue item. The price list fields are
    /// nullable: the list is upserted first only when both ListCurrencySdo and ExtRef are given.
    /// </summary>
    public class SagePriceWrite
    {
        /// <summary>
        /// "" when absent; the write queue then takes the item's entity_code.
        /// </summary>
        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        /// <summary>
        /// The price list's own reference.
        /// </summary>
        [JsonProperty("ext_ref")]
        [JsonPropertyName("ext_ref")]
        public string? ExtRef { get; set; }

        /// <summary>
        /// The list's currency as the SDO numbers it.
        /// </summary>
        [JsonProperty("list_currency_sdo")]
        [JsonPropertyName("list_currency_sdo")]
        public int? ListCurrencySdo { get; set; }

        /// <summary>
        /// Whether the list holds static prices.
        /// </summary>
        [JsonProperty("list_static")]
        [JsonPropertyName("list_static")]
        public bool? ListStatic { get; set; }
    }
}
