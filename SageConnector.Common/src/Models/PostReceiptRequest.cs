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

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("bank_code")]
        [JsonPropertyName("bank_code")]
        public string BankCode { get; set; } = "";

        /// <summary>
        /// dd-MM-yyyy, as in PostBankRequest.
        /// </summary>
        [JsonProperty("date")]
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";

        /// <summary>
        /// Decimal pounds as a string, not parsed here.
        /// </summary>
        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public string Amount { get; set; } = "";

        [JsonProperty("details")]
        [JsonPropertyName("details")]
        public string Details { get; set; } = "";

        /// <summary>
        /// The invoices to put the receipt against. Starts empty, never null unless the JSON sends
        /// null.
        /// </summary>
        [JsonProperty("allocations")]
        [JsonPropertyName("allocations")]
        public List<ReceiptAllocation> Allocations { get; set; } = new();
    }

    /// <summary>
    /// One invoice a receipt is to be put against, and how much of it.
    /// </summary>
    public class ReceiptAllocation
    {
        [JsonProperty("invoice_number")]
        [JsonPropertyName("invoice_number")]
        public string InvoiceNumber { get; set; } = "";

        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public string Amount { get; set; } = "";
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
