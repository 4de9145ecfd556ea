using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A printer found on the network for documents, listed in printer_list as one of
    /// networkDevices.
    /// </summary>
    public class NetworkPrintDevice
    {
        [JsonProperty("ipAddress")]
        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = "";

        [JsonProperty("port")]
        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
