using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// The printer a request names: its host, port and how it is reached. Label printers take
    /// only mode "tcp", and a missing mode counts as tcp; documents also take mode "windows".
    /// </summary>
    public class PrintTarget
    {
        [JsonProperty("host")]
        [JsonPropertyName("host")]
        public string Host { get; set; } = "";

        /// <summary>
        /// Null when the request gives none; the handler then uses 9100.
        /// </summary>
        [JsonProperty("port")]
        [JsonPropertyName("port")]
        public int? Port { get; set; }

        [JsonProperty("mode")]
        [JsonPropertyName("mode")]
        public string? Mode { get; set; }

        /// <summary>
        /// The Windows print queue a document goes to in mode "windows"; Host stands in for it
        /// when it is not given.
        /// </summary>
        [JsonProperty("queue")]
        [JsonPropertyName("queue")]
        public string? Queue { get; set; }
    }
}
