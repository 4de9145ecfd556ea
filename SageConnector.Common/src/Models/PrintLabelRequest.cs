using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// One label to print (print_label). Its keys are camel-case, the same keys print_result
    /// sends back for the job.
    /// </summary>
    public class PrintLabelRequest
    {
        [JsonProperty("stockItemId")]
        [JsonPropertyName("stockItemId")]
        public int StockItemId { get; set; }

        [JsonProperty("zpl")]
        [JsonPropertyName("zpl")]
        public string Zpl { get; set; } = "";

        [JsonProperty("epc")]
        [JsonPropertyName("epc")]
        public string? Epc { get; set; }

        [JsonProperty("stockCode")]
        [JsonPropertyName("stockCode")]
        public string? StockCode { get; set; }

        [JsonProperty("labelType")]
        [JsonPropertyName("labelType")]
        public string? LabelType { get; set; }

        /// <summary>
        /// Taken as sent, a name or a user number, and passed on as its text. Defaults to "" so a
        /// request without it still has something to show.
        /// </summary>
        [JsonProperty("requestedBy")]
        [JsonPropertyName("requestedBy")]
        public object RequestedBy { get; set; } = "";

        [JsonProperty("jobId")]
        [JsonPropertyName("jobId")]
        public string? JobId { get; set; }

        [JsonProperty("logId")]
        [JsonPropertyName("logId")]
        public int? LogId { get; set; }

        [JsonProperty("subIndex")]
        [JsonPropertyName("subIndex")]
        public int? SubIndex { get; set; }

        [JsonProperty("subCount")]
        [JsonPropertyName("subCount")]
        public int? SubCount { get; set; }

        /// <summary>
        /// Null sends the label to the configured printer.
        /// </summary>
        [JsonProperty("target")]
        [JsonPropertyName("target")]
        public PrintTarget? Target { get; set; }
    }
}
