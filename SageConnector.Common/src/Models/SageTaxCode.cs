/*
 * Holds one tax code as JSON, with its id, code text, description, rate and four boolean flags,
 * mapped under the same keys for Newtonsoft.Json and System.Text.Json.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageTaxCode
    {
        [JsonPropertyAttribute("tax_code_id")]
        [JsonPropertyName("tax_code_id")]
        public int TaxCodeId { get; set; }

        [JsonPropertyAttribute("tax_code")]
        [JsonPropertyName("tax_code")]
        public string TaxCode { get; set; } = "";

        [JsonPropertyAttribute("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        /// <summary>
        /// A double read as sent; nothing here says whether it is a percentage or a fraction, so
        /// check the source before computing with it.
        /// </summary>
        [JsonPropertyAttribute("tax_rate")]
        [JsonPropertyName("tax_rate")]
        public double TaxRate { get; set; }

        /// <summary>
        /// This and the three flags below default to false when their keys are missing.
        /// </summary>
        [JsonPropertyAttribute("vat_include")]
        [JsonPropertyName("vat_include")]
        public bool VatInclude { get; set; }

        [JsonPropertyAttribute("euro_sales")]
        [JsonPropertyName("euro_sales")]
        public bool EuroSales { get; set; }

        [JsonPropertyAttribute("euro_purchase")]
        [JsonPropertyName("euro_purchase")]
        public bool EuroPurchase { get; set; }

        [JsonPropertyAttribute("is_reverse_charge")]
        [JsonPropertyName("is_reverse_charge")]
        public bool IsReverseCharge { get; set; }

    }
}
