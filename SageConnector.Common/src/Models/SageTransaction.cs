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

        /// <summary>
        /// SI/SC/SR, PI/PC/PP, JD/JC, BP/BR and the like, as the audit trail holds it.
        /// </summary>
        [JsonProperty("type")]
        [JsonPropertyName("type")]
        public string Type { get; set; } = "";

        [JsonProperty("account_ref")]
        [JsonPropertyName("account_ref")]
        public string AccountRef { get; set; } = "";

        [JsonProperty("bank_code")]
        [JsonPropertyName("bank_code")]
        public string BankCode { get; set; } = "";

        [JsonProperty("date")]
        [JsonPropertyName("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("details")]
        [JsonPropertyName("details")]
        public string Details { get; set; } = "";

        [JsonProperty("net_amount")]
        [JsonPropertyName("net_amount")]
        public decimal NetAmount { get; set; }

        [JsonProperty("tax_amount")]
        [JsonPropertyName("tax_amount")]
        public decimal TaxAmount { get; set; }

        [JsonProperty("gross_amount")]
        [JsonPropertyName("gross_amount")]
        public decimal GrossAmount { get; set; }

        /// <summary>
        /// 1 for a transaction deleted from the audit trail, which keeps it; 0 otherwise.
        /// </summary>
        [JsonProperty("deleted_flag")]
        [JsonPropertyName("deleted_flag")]
        public int DeletedFlag { get; set; }
    }
}
