using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A label printer that answered on the network. Sent as is in discovery_result, so its keys
    /// are camel-case like the rest of that payload.
    /// </summary>
    public class DiscoveredPrinter
    {
        [JsonProperty("ipAddress")]
        [JsonPropertyName("ipAddress")]
        public string IpAddress { get; set; } = "";

        /// <summary>
        /// The port it answered on; 9100 unless discovery found it elsewhere.
        /// </summary>
        [JsonProperty("port")]
        [JsonPropertyName("port")]
        public int Port { get; set; } = 9100;

        /// <summary>
        /// Null until it is resolved. A printer is known again by its MAC when its address
        /// changes.
        /// </summary>
        [JsonProperty("macAddress")]
        [JsonPropertyName("macAddress")]
        public string? MacAddress { get; set; }

        [JsonProperty("modelName")]
        [JsonPropertyName("modelName")]
        public string? ModelName { get; set; }

        [JsonProperty("firmware")]
        [JsonPropertyName("firmware")]
        public string? Firmware { get; set; }

        /// <summary>
        /// Printhead resolution in dots per inch. 0 until the printer's details are read.
        /// </summary>
        [JsonProperty("dpi")]
        [JsonPropertyName("dpi")]
        public int Dpi { get; set; }
    }
}
