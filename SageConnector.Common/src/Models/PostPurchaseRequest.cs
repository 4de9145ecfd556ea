using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A supplier invoice or credit note, with or without a payment (post_purchase). Strings
    /// default to empty; the optional ones stay null when absent.
    /// </summary>
    public class PostPurchaseRequest
    {
        [JsonProperty("request_id")]
        [JsonPropertyName("request_id")]
        public int RequestId { get; set; }

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        /// <summary>
        /// Which document this is: an invoice or a credit note.
        /// </summary>
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonProperty("invoice_ref")]
        [JsonPropertyName("invoice_ref")]
        public string? InvoiceRef { get; set; }

        [JsonProperty("supplier_ref")]
        [JsonPropertyName("supplier_ref")]
        public string SupplierRef { get; set; } = "";

        /// <summary>
        /// The document's date, dd-MM-yyyy, as in PostBankRequest.
        /// </summary>
        [JsonProperty("date")]
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";

        [JsonProperty("details")]
        [JsonPropertyName("details")]
        public string Details { get; set; } = "";

        /// <summary>
        /// The document's lines, each kept as the JSON it came in. Starts empty, never null unless
        /// the JSON sends null.
        /// </summary>
        [JsonProperty("lines")]
        [JsonPropertyName("lines")]
        public List<object> Lines { get; set; } = new();

        /// <summary>
        /// Null when no payment comes with the document.
        /// </summary>
        [JsonProperty("payment")]
        [JsonPropertyName("payment")]
        public PurchasePayment? Payment { get; set; }

        [JsonProperty("allocate_to")]
        [JsonPropertyName("allocate_to")]
        public string? AllocateTo { get; set; }
    }

    /// <summary>
    /// The payment that comes with a purchase.
    /// </summary>
    public class PurchasePayment
    {
        [JsonProperty("bank_code")]
        [JsonPropertyName("bank_code")]
        public string BankCode { get; set; } = "";

        /// <summary>
        /// Decimal pounds as a string; empty pays the whole document.
        /// </summary>
        [JsonProperty("amount")]
        [JsonPropertyName("amount")]
        public string Amount { get; set; } = "";

        /// <summary>
        /// dd-MM-yyyy; empty takes the document's date.
        /// </summary>
        [JsonProperty("date")]
        [JsonPropertyName("date")]
        public string Date { get; set; } = "";
    }

    /// <summary>
    /// No JSON attributes: SendPurchasePostResultAsync writes each field under its own key.
    /// Transaction numbers of 0 or less go out as null.
    /// </summary>
    public class PostPurchaseOutcome
    {
        /// <summary>True when the supplier was new and made for this purchase.</summary>
        public bool SupplierCreated { get; set; }

        public long DocumentTran { get; set; }
        public List<long> DocumentTranNumbers { get; set; } = new();
        public bool DocumentAlreadyInSage { get; set; }

        public long PaymentTran { get; set; }
        public List<long> PaymentTranNumbers { get; set; } = new();
        public string? PaymentType { get; set; }
        public bool PaymentAlreadyInSage { get; set; }

        /// <summary>
        /// Sent as strings with two decimals in the invariant culture.
        /// </summary>
        public decimal Allocated { get; set; }
        public decimal Outstanding { get; set; }

        public string? Note { get; set; }
    }
}
