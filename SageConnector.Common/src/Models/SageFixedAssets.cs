/*
 * Describes fixed assets and their categories as JSON, mapped under identical snake_case keys for
 * both Newtonsoft.Json and System.Text.Json. An asset carries cost and depreciation figures,
 * purchase and posting details, free-text detail lines and two nominal codes. Category, department
 * and depreciation method appear on an asset only as plain int numbers, some beside a name or
 * method string; nothing in these classes keeps a number and its text in step. Date fields are
 * strings with no initializer, so unlike the other strings they are null when the key is missing.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;


namespace SageConnector.Common.Models
{
    public class SageFixedAsset
    {
        [JsonPropertyAttribute("asset_ref")]
        [JsonPropertyName("asset_ref")]
        public string AssetRef { get; set; } = "";

        /// <summary>
        /// A category number held as a plain int; no SageFixedAssetCat object is kept, and a
        /// missing key reads as 0.
        /// </summary>
        [JsonPropertyAttribute("asset_cat")]
        [JsonPropertyName("asset_cat")]
        public int AssetCat { get; set; }

        [JsonPropertyAttribute("cost_price")]
        [JsonPropertyName("cost_price")]
        public double CostPrice { get; set; }

        [JsonPropertyAttribute("net_book")]
        [JsonPropertyName("net_book")]
        public double NetBook { get; set; }

        [JsonPropertyAttribute("dep_rate")]
        [JsonPropertyName("dep_rate")]
        public double DepRate { get; set; }

        /// <summary>
        /// Carried alongside DepMethod; both come straight from the JSON and neither is derived
        /// from the other.
        /// </summary>
        [JsonPropertyAttribute("dep_method_code")]
        [JsonPropertyName("dep_method_code")]
        public int DepMethodCode { get; set; }

        [JsonPropertyAttribute("dep_method")]
        [JsonPropertyName("dep_method")]
        public string DepMethod { get; set; } = "";

        [JsonPropertyAttribute("dep_to_date")]
        [JsonPropertyName("dep_to_date")]
        public double DepToDate { get; set; }

        /// <summary>
        /// Left as a string with no parsing, as are the other dates below, so its format is
        /// whatever the source sends and it is null when absent.
        /// </summary>
        [JsonPropertyAttribute("dep_last")]
        [JsonPropertyName("dep_last")]
        public string DepLast { get; set; }

        [JsonPropertyAttribute("dep_next")]
        [JsonPropertyName("dep_next")]
        public string DepNext { get; set; }

        [JsonPropertyAttribute("purchase_date")]
        [JsonPropertyName("purchase_date")]
        public string PurchaseDate { get; set; }

        [JsonPropertyAttribute("purchase_ref")]
        [JsonPropertyName("purchase_ref")]
        public string PurchaseRef { get; set; } = "";

        /// <summary>
        /// Paired with DeptName the same way DepMethodCode is paired with DepMethod, with no check
        /// that they match.
        /// </summary>
        [JsonPropertyAttribute("dept_number")]
        [JsonPropertyName("dept_number")]
        public int DeptNumber { get; set; }

        [JsonPropertyAttribute("post_date")]
        [JsonPropertyName("post_date")]
        public string PostDate { get; set; }

        [JsonPropertyAttribute("serial_number")]
        [JsonPropertyName("serial_number")]
        public string SerialNumber { get; set; } = "";

        [JsonPropertyAttribute("details_1")]
        [JsonPropertyName("details_1")]
        public string Details1 { get; set; } = "";

        [JsonPropertyAttribute("details_2")]
        [JsonPropertyName("details_2")]
        public string Details2 { get; set; } = "";

        [JsonPropertyAttribute("details_3")]
        [JsonPropertyName("details_3")]
        public string Details3 { get; set; } = "";

        [JsonPropertyAttribute("dept_name")]
        [JsonPropertyName("dept_name")]
        public string DeptName { get; set; } = "";

        [JsonPropertyAttribute("employee")]
        [JsonPropertyName("employee")]
        public string Employee { get; set; } = "";

        [JsonPropertyAttribute("bal_sheet_nom_code")]
        [JsonPropertyName("bal_sheet_nom_code")]
        public string BalSheetNomCode { get; set; } = "";

        [JsonPropertyAttribute("profit_loss_nom_code")]
        [JsonPropertyName("profit_loss_nom_code")]
        public string ProfitLossNomCode { get; set; } = "";
    }

    /// <summary>
    /// A category lookup entry: a number and its name.
    /// </summary>
    public class SageFixedAssetCat
    {
        [JsonPropertyAttribute("number")]
        [JsonPropertyName("number")]
        public int Number { get; set; }

        [JsonPropertyAttribute("name")]
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
    }
}
