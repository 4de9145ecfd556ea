using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A sales receipt (post_receipt). The outcome goes back as receipt_post_result under the
    /// same request_id.
    /// </summary>
    public class PostReceiptRequest
    {
        [JsonProperty("request_id")]
        [JsonPropertyName("request_id")]
        public int RequestId { get; set; }
    }

    /// <summary>
    /// No JSON attributes: SendReceiptPostResultAsync writes each field under its own key.
    /// </summary>
    public class PostReceiptOutcome
    {
        /// <summary>
        /// The receipt's transaction number; 0 or less goes out as null.
        /// </summary>
        public long TranNumber { get; set; }

        /// <summary>True when the receipt was found to be in Sage already.</summary>
        public bool AlreadyInSage { get; set; }

        /// <summary>
        /// One line per invoice the receipt was put against. Starts empty, never null.
        /// </summary>
        public List<ReceiptAllocationLine> Allocations { get; set; } = new();

        public string? Note { get; set; }
    }

    /// <summary>
    /// The part of a receipt put against one invoice, and whether that worked.
    /// </summary>
    public class ReceiptAllocationLine
    {
        public string InvoiceNumber { get; set; } = "";

        /// <summary>
        /// The invoice's transaction number; 0 or less goes out as null.
        /// </summary>
        public long InvoiceTranNumber { get; set; }

        public decimal Amount { get; set; }
        public bool Ok { get; set; }
        public string? Error { get; set; }
    }
}
