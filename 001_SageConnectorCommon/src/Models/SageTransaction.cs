using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One audit trail transaction, keyed by its transaction number. The highest number read is
    /// the incremental cursor for the next transactions pass.
    /// </summary>
    public class SageTransaction
    {
        [JsonProperty("tran_number")]
        [JsonPropertyName("tran_number")]
        public long TransactionNumber { get; set; }
    }
}
