/*
 * Describes VAT return data as JSON at three levels: a per-box return line with an amount and
 * reconciliation counts, a per-transaction detail line, and a per-box, per-tax-code summary split
 * into amounts by kind of entry. All three carry a vat_box number and the box name, so rows can be
 * matched by box number. Each property is mapped under the same key for Newtonsoft.Json and
 * System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageVatReturn
    {
        [JsonPropertyAttribute("vat_box")]
        [JsonPropertyName("vat_box")]
        public int VatBox { get; set; }

        [JsonPropertyAttribute("vat_box_name")]
        [JsonPropertyName("vat_box_name")]
        public string VatBoxName { get; set; } = "";

        [JsonPropertyAttribute("amount")]
        [JsonPropertyName("amount")]
        public double Amount { get; set; }

        /// <summary>
        /// Four counts taken as sent; nothing here checks that reconciled plus unreconciled equals
        /// the total, and each reads 0 when missing.
        /// </summary>
        [JsonPropertyAttribute("count_all")]
        [JsonPropertyName("count_all")]
        public int CountAll { get; set; }

        [JsonPropertyAttribute("count_earlier")]
        [JsonPropertyName("count_earlier")]
        public int CountEarlier { get; set; }

        [JsonPropertyAttribute("count_recon")]
        [JsonPropertyName("count_recon")]
        public int CountRecon { get; set; }

        [JsonPropertyAttribute("count_unrecon")]
        [JsonPropertyName("count_unrecon")]
        public int CountUnrecon { get; set; }
    }

    public class SageVatDetail
    {
        /// <summary>
        /// One transaction behind a VAT box figure, identified by an int id, with its account,
        /// nominal and tax code as strings.
        /// </summary>
        [JsonPropertyAttribute("transaction_id")]
        [JsonPropertyName("transaction_id")]
        public int TransactionId { get; set; }

        [JsonPropertyAttribute("account")]
        [JsonPropertyName("account")]
        public string Account { get; set; } = "";

        [JsonPropertyAttribute("amount")]
        [JsonPropertyName("amount")]
        public double Amount { get; set; }

        /// <summary>
        /// The only string in this class without an initializer, so it is null rather than empty
        /// when the key is absent; it is not parsed.
        /// </summary>
        [JsonPropertyAttribute("date")]
        [JsonPropertyName("date")]
        public string Date { get; set; }

        [JsonPropertyAttribute("details")]
        [JsonPropertyName("details")]
        public string Details { get; set; } = "";

        [JsonPropertyAttribute("nominal")]
        [JsonPropertyName("nominal")]
        public string Nominal { get; set; } = "";

        [JsonPropertyAttribute("ref")]
        [JsonPropertyName("ref")]
        public string Ref { get; set; } = "";

        [JsonPropertyAttribute("tax_code")]
        [JsonPropertyName("tax_code")]
        public string TaxCode { get; set; } = "";

        [JsonPropertyAttribute("transaction_type")]
        [JsonPropertyName("transaction_type")]
        public string TransactionType { get; set; } = "";

        [JsonPropertyAttribute("vat_box")]
        [JsonPropertyName("vat_box")]
        public int VatBox { get; set; }

        [JsonPropertyAttribute("vat_box_name")]
        [JsonPropertyName("vat_box_name")]
        public string VatBoxName { get; set; } = "";

        /// <summary>
        /// A numeric flag code next to the text in VatTranName; both are taken from the JSON
        /// unchanged.
        /// </summary>
        [JsonPropertyAttribute("vat_flag_code")]
        [JsonPropertyName("vat_flag_code")]
        public int VatFlagCode { get; set; }

        [JsonPropertyAttribute("vat_tran_name")]
        [JsonPropertyName("vat_tran_name")]
        public string VatTranName { get; set; } = "";

    }

    /// <summary>
    /// Totals for one box and tax code, broken out into seven amount fields by kind of entry; no
    /// overall total is stored, so callers add them if needed.
    /// </summary>
    public class SageVatSummary
    {
        [JsonPropertyAttribute("vat_box")]
        [JsonPropertyName("vat_box")]
        public int VatBox { get; set; }

        [JsonPropertyAttribute("amount_bank")]
        [JsonPropertyName("amount_bank")]
        public double AmountBank { get; set; }

        [JsonPropertyAttribute("amount_credit")]
        [JsonPropertyName("amount_credit")]
        public double AmountCredit { get; set; }

        [JsonPropertyAttribute("amount_discount")]
        [JsonPropertyName("amount_discount")]
        public double AmountDiscount { get; set; }

        [JsonPropertyAttribute("amount_invoice")]
        [JsonPropertyName("amount_invoice")]
        public double AmountInvoice { get; set; }

        [JsonPropertyAttribute("amount_journal")]
        [JsonPropertyName("amount_journal")]
        public double AmountJournal { get; set; }

        [JsonPropertyAttribute("amount_refund")]
        [JsonPropertyName("amount_refund")]
        public double AmountRefund { get; set; }

        [JsonPropertyAttribute("amount_revaluation")]
        [JsonPropertyName("amount_revaluation")]
        public double AmountRevaluation { get; set; }

        [JsonPropertyAttribute("tax_code")]
        [JsonPropertyName("tax_code")]
        public string TaxCode { get; set; } = "";

        [JsonPropertyAttribute("vat_box_name")]
        [JsonPropertyName("vat_box_name")]
        public string VatBoxName { get; set; } = "";
    }
}
