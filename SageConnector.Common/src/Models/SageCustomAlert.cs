using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A custom alert. Type says what the alert hangs on: 2 for products and 0 for customers, as
    /// the custom_alerts_* syncs select them.
    /// </summary>
    public class SageCustomAlert
    {
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public int Type { get; set; }

        [JsonProperty("alert_id")]
        [JsonPropertyName("alert_id")]
        public int AlertId { get; set; }

        /// <summary>
        /// The account ref (type 0) or stock code (type 2) the alert hangs on.
        /// </summary>
        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("message")]
        [JsonPropertyName("message")]
        public string Message { get; set; } = "";
    }
}
