using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A document to print (print_document), such as a delivery note. Keys are camel-case like
    /// the print_document_result that answers it.
    /// </summary>
    public class PrintDocumentRequest
    {
        [JsonProperty("printRef")]
        [JsonPropertyName("printRef")]
        public string? PrintRef { get; set; }

        [JsonProperty("jobId")]
        [JsonPropertyName("jobId")]
        public string? JobId { get; set; }

        [JsonProperty("deliveryNumber")]
        [JsonPropertyName("deliveryNumber")]
        public string? DeliveryNumber { get; set; }

        [JsonProperty("paperworkType")]
        [JsonPropertyName("paperworkType")]
        public string? PaperworkType { get; set; }

        [JsonProperty("target")]
        [JsonPropertyName("target")]
        public PrintTarget? Target { get; set; }

        /// <summary>
        /// The document's parts, each kept as the JSON it came in. Null when the document comes
        /// in one piece; the log then counts it as one part.
        /// </summary>
        [JsonProperty("parts")]
        [JsonPropertyName("parts")]
        public List<object>? Parts { get; set; }

        [JsonProperty("sizeBytes")]
        [JsonPropertyName("sizeBytes")]
        public long SizeBytes { get; set; }

        /// <summary>
        /// One copy when the request does not say.
        /// </summary>
        [JsonProperty("copies")]
        [JsonPropertyName("copies")]
        public int Copies { get; set; } = 1;
    }
}
