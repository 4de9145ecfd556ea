using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// The dashboard asking which printers this connector can reach (list_printers). The request
    /// id comes back unchanged in printer_list; it is null when the payload could not be read.
    /// </summary>
    public class ListPrintersRequest
    {
        [JsonProperty("requestId")]
        [JsonPropertyName("requestId")]
        public string? RequestId { get; set; }
    }
}
