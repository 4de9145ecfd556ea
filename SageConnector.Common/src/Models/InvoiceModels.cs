/*
 * Plain data shapes for posting, numbering and amending invoices, and for reading invoice rows
 * back. The request types carry both System.Text.Json and Newtonsoft.Json attributes, so either
 * serializer reads and writes the same snake_case names. The outcome types carry no attributes and
 * keep their C# property names when serialized. The two read-back types at the end carry only
 * Newtonsoft.Json attributes, so System.Text.Json would not map their snake_case fields. No class
 * holds logic or validation.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models
{
    public class PostInvoiceRequest
    {
        [JsonPropertyName("request_id")]
        [JsonProperty("request_id")]
        public int RequestId { get; set; }

        /// <summary>
        /// Nullable, so a request can leave the number unset, and null stays distinct from zero.
        /// </summary>
        [JsonPropertyName("invoice_number")]
        [JsonProperty("invoice_number")]
        public int? InvoiceNumber { get; set; }

        [JsonPropertyName("date")]
        [JsonProperty("date")]
        public string Date { get; set; } = "";

        /// <summary>
        /// Defaults to "SI" when the incoming JSON has no type field, because both serializers keep
        /// the initializer value for absent properties.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonProperty("type")]
        public string Type { get; set; } = "SI";

        [JsonPropertyName("account")]
        [JsonProperty("account")]
        public string Account { get; set; } = "";

        [JsonPropertyName("reference")]
        [JsonProperty("reference")]
        public string Reference { get; set; } = "";

        /// <summary>
        /// Unlike the neighbouring strings, this and Notes have no initializer, so they stay null
        /// rather than "" when absent.
        /// </summary>
        [JsonPropertyName("cust_order_number")]
        [JsonProperty("cust_order_number")]
        public string CustOrderNumber { get; set; }

        [JsonPropertyName("notes")]
        [JsonProperty("notes")]
        public string Notes { get; set; }

        [JsonPropertyName("post")]
        [JsonProperty("post")] public bool Post { get; set; }

        /// <summary>
        /// Starts as an empty list, so a request without a lines field has a count of zero rather
        /// than null; an explicit JSON null still replaces it.
        /// </summary>
        [JsonPropertyName("lines")]
        [JsonProperty("lines")] public System.Collections.Generic.List<PostInvoiceLine> Lines { get; set; } = new();
    }

    public class PostInvoiceLine
    {
        /// <summary>
        /// Text has no default and stays null when absent, while every other line field defaults to
        /// "".
        /// </summary>
        [JsonPropertyName("text")]
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonPropertyName("stock_code")]
        [JsonProperty("stock_code")]
        public string StockCode { get; set; } = "";

        [JsonPropertyName("description")]
        [JsonProperty("description")]
        public string Description { get; set; } = "";
        /// <summary>
        /// Quantity and amounts are carried as strings, not numbers, so any parsing, separator
        /// handling or rounding falls to the code that reads them.
        /// </summary>
        [JsonPropertyName("quantity")]
        [JsonProperty("quantity")]
        public string Quantity { get; set; } = "";

        [JsonPropertyName("unit_price")]
        [JsonProperty("unit_price")]
        public string UnitPrice { get; set; } = "";
        [JsonPropertyName("net")]
        [JsonProperty("net")]
        public string Net { get; set; } = "";

        [JsonPropertyName("tax_code")]
        [JsonProperty("tax_code")]
        public string TaxCode { get; set; } = "";
        [JsonPropertyName("vat")]
        [JsonProperty("vat")]
        public string Vat { get; set; } = "";

        [JsonPropertyName("nominal_code")]
        [JsonProperty("nominal_code")]
        public string NominalCode { get; set; } = "";
    }

    public class PostInvoiceOutcome
    {
        public int InvoiceNumber { get; set; }

        /// <summary>
        /// Nullable, so a missing next number reads as null, whereas InvoiceNumber is a plain int
        /// and reads as 0 when never set.
        /// </summary>
        public int? NextInvoiceNumber { get; set; }
        public bool AlreadyInSage { get; set; }
        public bool Posted { get; set; }

        public int TextsWritten { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Gross { get; set; }

        public string Note { get; set; }
    }

    public class NextInvoiceNumberOutcome
    {
        public int NextInvoiceNumber { get; set; }
        public int LastInvoiceNumber { get; set; }
        /// <summary>
        /// Default label for where the number came from; a caller that derives it another way has
        /// to overwrite it.
        /// </summary>
        public string Source { get; set; } = "INVOICE max+1";
    }

    public class AmendInvoiceOutcome
    {
        public int Invoice { get; set; }
        public bool Posted { get; set; }
        public int Changed { get; set; }
        public string Report { get; set; } = "";
        public bool NothingToChange { get; set; }
    }

    public class SageInvoiceLineText
    {
        /// <summary>
        /// Only Newtonsoft.Json names apply to this class and the next one.
        /// </summary>
        [JsonProperty("invoice_number")]
        public int InvoiceNumber { get; set; }

        [JsonProperty("item_number")]
        public int ItemNumber { get; set; }

        /// <summary>
        /// Nullable, so a row without a modify date deserializes as null instead of
        /// DateTime.MinValue.
        /// </summary>
        [JsonProperty("record_modify_date")]
        public System.DateTime? RecordModifyDate { get; set; }

        [JsonProperty("stock_code")]
        public string StockCode { get; set; } = "";

        [JsonProperty("description")]
        public string Description { get; set; } = "";

        [JsonProperty("text")]
        public string Text { get; set; } = "";

        [JsonProperty("comment_1")]
        public string Comment1 { get; set; } = "";

        [JsonProperty("comment_2")]
        public string Comment2 { get; set; } = "";
    }

    public class SageInvoicePosting
    {
        [JsonProperty("invoice_number")]
        public int InvoiceNumber { get; set; }

        [JsonProperty("invoice_type_code")]
        public int InvoiceTypeCode { get; set; }

        [JsonProperty("posted_code")]
        public int PostedCode { get; set; }

        [JsonProperty("invoice_date")]
        public System.DateTime? InvoiceDate { get; set; }

        /// <summary>
        /// decimal keeps the gross free of binary floating-point rounding.
        /// </summary>
        [JsonProperty("invoice_gross")]
        public decimal InvoiceGross { get; set; }

        [JsonProperty("record_modify_date")]
        public System.DateTime? RecordModifyDate { get; set; }

        [JsonProperty("account_ref")]
        public string AccountRef { get; set; } = "";
    }
}
