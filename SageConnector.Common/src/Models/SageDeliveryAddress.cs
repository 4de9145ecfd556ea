/*
 * Plain data model for one delivery address, with every field sent and read under the same
 * snake_case name by both Newtonsoft.Json and System.Text.Json. Each property carries one
 * attribute per serialiser, so whichever library handles the payload produces the same keys. The
 * text fields start as empty strings, so a freshly built address never holds null text.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A customer's or supplier's delivery address. One model serves both ledgers; the key is
    /// AccountRef and AddressRef together, sent as "AccountRef:AddressRef".
    /// </summary>
    public class SageDeliveryAddress
    {
        /// <summary>
        /// A new property needs both attributes with the same name. Otherwise the two serialisers
        /// would disagree on its key.
        /// </summary>
        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("address_ref")]
        [JsonPropertyName("address_ref")]
        public string AddressRef { get; set; } = "";

        [JsonProperty("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonProperty("address_1")]
        [JsonPropertyName("address_1")]
        public string Address1 { get; set; } = "";

        [JsonProperty("address_2")]
        [JsonPropertyName("address_2")]
        public string Address2 { get; set; } = "";

        [JsonProperty("address_3")]
        [JsonPropertyName("address_3")]
        public string Address3 { get; set; } = "";

        [JsonProperty("address_4")]
        [JsonPropertyName("address_4")]
        public string Address4 { get; set; } = "";

        [JsonProperty("address_5")]
        [JsonPropertyName("address_5")]
        public string Address5 { get; set; } = "";

        [JsonProperty("contact_name")]
        [JsonPropertyName("contact_name")]
        public string ContactName { get; set; } = "";

        [JsonProperty("telephone")]
        [JsonPropertyName("telephone")]
        public string Telephone { get; set; } = "";

        [JsonProperty("email")]
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        /// <summary>
        /// When the payload omits it, IsDefault stays false, so an address counts as the default
        /// only when it says so.
        /// </summary>
        [JsonProperty("is_default")]
        [JsonPropertyName("is_default")]
        public bool IsDefault { get; set; }
    }
}
