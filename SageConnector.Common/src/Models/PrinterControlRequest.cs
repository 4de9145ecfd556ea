using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A command for one label printer on the network (printer_control): { action, target }.
    /// </summary>
    public class PrinterControlRequest
    {
        /// <summary>
        /// pause, resume or cancel_all. Compared trimmed and in any case.
        /// </summary>
        [JsonProperty("action")]
        [JsonPropertyName("action")]
        public string? Action { get; set; }

        /// <summary>
        /// No initializer: a command without "target" leaves it null, and SocketService drops it.
        /// </summary>
        [JsonProperty("target")]
        [JsonPropertyName("target")]
        public PrintTarget Target { get; set; }
    }
}
