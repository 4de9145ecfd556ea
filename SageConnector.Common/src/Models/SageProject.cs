/*
 * Holds one project as JSON: identifiers, customer and contact details, a five-line address,
 * dates, budget and billing totals, analysis fields and a parent project number. Every property is
 * mapped under the same snake_case key for both Newtonsoft.Json and System.Text.Json. The totals
 * are read as sent and no property computes one from another, so figures such as profit, variance
 * and outstanding balance are only as consistent as the source data. Strings default to empty
 * except the four dates, which stay null when the key is missing.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageProject
    {
        [JsonPropertyAttribute("project_id")]
        [JsonPropertyName("project_id")]
        public int ProjectId { get; set; }

        [JsonPropertyAttribute("reference")]
        [JsonPropertyName("reference")]
        public string Reference { get; set; } = "";

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyAttribute("description")]
        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        [JsonPropertyAttribute("customer_ref")]
        [JsonPropertyName("customer_ref")]
        public string CustomerRef { get; set; } = "";

        [JsonPropertyAttribute("order_number")]
        [JsonPropertyName("order_number")]
        public string OrderNumber { get; set; } = "";

        /// <summary>
        /// A numeric status as sent; a missing key reads as 0, indistinguishable from an explicit
        /// status of 0.
        /// </summary>
        [JsonPropertyAttribute("status_id")]
        [JsonPropertyName("status_id")]
        public int StatusId { get; set; }

        [JsonPropertyAttribute("contact_name")]
        [JsonPropertyName("contact_name")]
        public string ContactName { get; set; } = "";

        [JsonPropertyAttribute("telephone")]
        [JsonPropertyName("telephone")]
        public string Telephone { get; set; } = "";

        [JsonPropertyAttribute("email")]
        [JsonPropertyName("email")]
        public string Email { get; set; } = "";

        [JsonPropertyAttribute("fax")]
        [JsonPropertyName("fax")]
        public string Fax { get; set; } = "";

        /// <summary>
        /// Five fixed address lines rather than a collection, each starting empty when its key is
        /// absent.
        /// </summary>
        [JsonPropertyAttribute("address_1")]
        [JsonPropertyName("address_1")]
        public string Address1 { get; set; } = "";

        [JsonPropertyAttribute("address_2")]
        [JsonPropertyName("address_2")]
        public string Address2 { get; set; } = "";

        [JsonPropertyAttribute("address_3")]
        [JsonPropertyName("address_3")]
        public string Address3 { get; set; } = "";

        [JsonPropertyAttribute("address_4")]
        [JsonPropertyName("address_4")]
        public string Address4 { get; set; } = "";

        [JsonPropertyAttribute("address_5")]
        [JsonPropertyName("address_5")]
        public string Address5 { get; set; } = "";

        [JsonPropertyAttribute("country_code")]
        [JsonPropertyName("country_code")]
        public string CountryCode { get; set; } = "";

        /// <summary>
        /// Dates are kept as unparsed strings with no initializer, so callers must handle null as
        /// well as whatever format arrives.
        /// </summary>
        [JsonPropertyAttribute("start_date")]
        [JsonPropertyName("start_date")]
        public string StartDate { get; set; }

        [JsonPropertyAttribute("end_date")]
        [JsonPropertyName("end_date")]
        public string EndDate { get; set; }

        /// <summary>
        /// Money totals are doubles that default to 0, so a missing total and a true zero look the
        /// same.
        /// </summary>
        [JsonPropertyAttribute("total_budget")]
        [JsonPropertyName("total_budget")]
        public double TotalBudget { get; set; }

        [JsonPropertyAttribute("total_cost")]
        [JsonPropertyName("total_cost")]
        public double TotalCost { get; set; }

        [JsonPropertyAttribute("total_billed")]
        [JsonPropertyName("total_billed")]
        public double TotalBilled { get; set; }

        [JsonPropertyAttribute("billed_net")]
        [JsonPropertyName("billed_net")]
        public double BilledNet { get; set; }

        [JsonPropertyAttribute("billed_tax")]
        [JsonPropertyName("billed_tax")]
        public double BilledTax { get; set; }

        [JsonPropertyAttribute("committed_cost")]
        [JsonPropertyName("committed_cost")]
        public double CommittedCost { get; set; }

        [JsonPropertyAttribute("price_quoted")]
        [JsonPropertyName("price_quoted")]
        public double PriceQuoted { get; set; }

        [JsonPropertyAttribute("profit_to_date")]
        [JsonPropertyName("profit_to_date")]
        public double ProfitToDate { get; set; }

        [JsonPropertyAttribute("variance")]
        [JsonPropertyName("variance")]
        public double Variance { get; set; }

        [JsonPropertyAttribute("outstanding_to_bill")]
        [JsonPropertyName("outstanding_to_bill")]
        public double OutstandingToBill { get; set; }

        /// <summary>
        /// Links to another project only by number; the parent object is not held, and 0 is what a
        /// missing key gives.
        /// </summary>
        [JsonPropertyAttribute("parent_project_no")]
        [JsonPropertyName("parent_project_no")]
        public int ParentProjectNo { get; set; }

        /// <summary>
        /// Three free-text analysis slots, each empty unless the JSON supplies it.
        /// </summary>
        [JsonPropertyAttribute("analysis_1")]
        [JsonPropertyName("analysis_1")]
        public string Analysis1 { get; set; } = "";

        [JsonPropertyAttribute("analysis_2")]
        [JsonPropertyName("analysis_2")]
        public string Analysis2 { get; set; } = "";

        [JsonPropertyAttribute("analysis_3")]
        [JsonPropertyName("analysis_3")]
        public string Analysis3 { get; set; } = "";

        /// <summary>
        /// Like the start and end dates, left null when absent.
        /// </summary>
        [JsonPropertyAttribute("last_billed_date")]
        [JsonPropertyName("last_billed_date")]
        public string LastBilledDate { get; set; }

        [JsonPropertyAttribute("last_cost_date")]
        [JsonPropertyName("last_cost_date")]
        public string LastCostDate { get; set; }
    }
}
