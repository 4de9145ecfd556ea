using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A print queue installed on this machine, listed in printer_list as one of windowsQueues.
    /// </summary>
    public class WindowsPrintQueue
    {
        [JsonProperty("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
