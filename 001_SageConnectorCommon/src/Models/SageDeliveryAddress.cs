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
        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("address_ref")]
        [JsonPropertyName("address_ref")]
        public string AddressRef { get; set; } = "";
    }
}
