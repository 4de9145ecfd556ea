/*
 * Describes one invoice, with its header fields and a list of SageInvoiceItem lines, exchanged as
 * JSON through either Newtonsoft.Json or System.Text.Json using matching snake_case keys on every
 * property. Most strings default to empty and amounts to 0. The line list starts empty, so a
 * payload without "items" still gives a usable list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models
{
    public class SageInvoice
    {
        [JsonProperty("sage_invoice_number")]
        [JsonPropertyName("sage_invoice_number")]
        public string SageInvoiceNumber { get; set; } = "";

        [JsonProperty("sage_account_ref")]
        [JsonPropertyName("sage_account_ref")]
        public string SageAccountRef { get; set; } = "";

        [JsonProperty("invoice_type")]
        [JsonPropertyName("invoice_type")]
        public string InvoiceType { get; set; } = "";

        /// <summary>
        /// InvoiceDate is a non-nullable DateTime, so a payload without "invoice_date" leaves
        /// DateTime.MinValue rather than null. Only DueDate can express a missing date.
        /// </summary>
        [JsonProperty("invoice_date")]
        [JsonPropertyName("invoice_date")]
        public DateTime InvoiceDate { get; set; }

        [JsonProperty("due_date")]
        [JsonPropertyName("due_date")]
        public DateTime? DueDate { get; set; }

        /// <summary>
        /// NetAmount, TaxAmount and GrossAmount are stored as given. Nothing here enforces that net
        /// 100 plus tax 20 equals gross 120, nor that they match the sum of Items.
        /// </summary>
        [JsonProperty("net_amount")]
        [JsonPropertyName("net_amount")]
        public decimal NetAmount { get; set; }

        [JsonProperty("tax_amount")]
        [JsonPropertyName("tax_amount")]
        public decimal TaxAmount { get; set; }

        [JsonProperty("gross_amount")]
        [JsonPropertyName("gross_amount")]
        public decimal GrossAmount { get; set; }

        [JsonProperty("carriage_net")]
        [JsonPropertyName("carriage_net")]
        public decimal CarriageNet { get; set; }

        [JsonProperty("carriage_nominal_code")]
        [JsonPropertyName("carriage_nominal_code")]
        public string CarriageNominalCode { get; set; } = "";

        /// <summary>
        /// PaidAmount and OutstandingAmount are also independent values. Outstanding is not
        /// computed as gross minus paid in this class.
        /// </summary>
        [JsonProperty("paid_amount")]
        [JsonPropertyName("paid_amount")]
        public decimal PaidAmount { get; set; }

        [JsonProperty("outstanding_amount")]
        [JsonPropertyName("outstanding_amount")]
        public decimal OutstandingAmount { get; set; }

        [JsonProperty("billing_name")]
        [JsonPropertyName("billing_name")]
        public string BillingName { get; set; } = "";

        [JsonProperty("billing_address_1")]
        [JsonPropertyName("billing_address_1")]
        public string BillingAddress1 { get; set; } = "";

        [JsonProperty("billing_address_2")]
        [JsonPropertyName("billing_address_2")]
        public string BillingAddress2 { get; set; } = "";

        [JsonProperty("billing_address_3")]
        [JsonPropertyName("billing_address_3")]
        public string BillingAddress3 { get; set; } = "";

        [JsonProperty("billing_address_4")]
        [JsonPropertyName("billing_address_4")]
        public string BillingAddress4 { get; set; } = "";

        [JsonProperty("billing_address_5")]
        [JsonPropertyName("billing_address_5")]
        public string BillingAddress5 { get; set; } = "";

        [JsonProperty("delivery_name")]
        [JsonPropertyName("delivery_name")]
        public string DeliveryName { get; set; } = "";

        [JsonProperty("delivery_address_1")]
        [JsonPropertyName("delivery_address_1")]
        public string DeliveryAddress1 { get; set; } = "";

        [JsonProperty("delivery_address_2")]
        [JsonPropertyName("delivery_address_2")]
        public string DeliveryAddress2 { get; set; } = "";

        [JsonProperty("delivery_address_3")]
        [JsonPropertyName("delivery_address_3")]
        public string DeliveryAddress3 { get; set; } = "";

        [JsonProperty("delivery_address_4")]
        [JsonPropertyName("delivery_address_4")]
        public string DeliveryAddress4 { get; set; } = "";

        [JsonProperty("delivery_postcode")]
        [JsonPropertyName("delivery_postcode")]
        public string DeliveryPostcode { get; set; } = "";

        [JsonProperty("customer_order_number")]
        [JsonPropertyName("customer_order_number")]
        public string CustomerOrderNumber { get; set; } = "";

        [JsonProperty("order_number")]
        [JsonPropertyName("order_number")]
        public string OrderNumber { get; set; } = "";

        [JsonProperty("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonProperty("notes")]
        [JsonPropertyName("notes")]
        public string Notes { get; set; } = "";

        [JsonProperty("eori_number")]
        [JsonPropertyName("eori_number")]
        public string EoriNumber { get; set; } = "";

        [JsonProperty("sage_deleted")]
        [JsonPropertyName("sage_deleted")]
        public bool SageDeleted { get; set; }

        /// <summary>
        /// Items is initialized to an empty list, so an absent "items" key yields zero lines. An
        /// explicit JSON null can still set it to null, so callers should not assume it is never
        /// null.
        /// </summary>
        [JsonProperty("items")]
        [JsonPropertyName("items")]
        public List<SageInvoiceItem> Items { get; set; } = new List<SageInvoiceItem>();

        /// <summary>
        /// FinanceReference has no initializer, unlike the other strings here, so it is null
        /// whenever the key is absent.
        /// </summary>
        [JsonProperty("finance_reference")]
        [JsonPropertyName("finance_reference")]
        public string FinanceReference { get; set; }
    }
}
