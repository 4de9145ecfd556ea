/*
 * Holds one company record as JSON: decimal-place settings, a name with three parallel five-line
 * address blocks, contact details, registration numbers and sales defaults. Every property is
 * tagged for both Newtonsoft.Json and System.Text.Json with the same key, so the JSON has the same
 * shape whichever library is used. The class has no logic; the two ints default to zero and every
 * text field defaults to an empty string.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageCompanyRow {
    /// <summary>
    /// Plain int counts with no range check; an absent key gives 0.
    /// </summary>
    [JsonProperty("unit_decimal_place")]
    [JsonPropertyName("unit_decimal_place")]
    public int UnitDecimalPlace { get; set; }

    [JsonProperty("qty_decimal_place")]
    [JsonPropertyName("qty_decimal_place")]
    public int QtyDecimalPlace { get; set; }

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// This is the first of three address blocks that share the 1 to 5 numbering; the other two use
    /// the c_ and l_ key prefixes.
    /// </summary>
    [JsonProperty("address_1")]
    [JsonPropertyName("address_1")]
    public string Address1 { get; set; } = "";

    [JsonProperty("address_2")]
    [JsonPropertyName("address_2")]
    public string Address2 { get; set; } = "";

    [JsonProperty("address_3")]
    [JsonPropertyName("address_3")]
    public string Address3 { get; set; } = "";

    [JsonProperty("address_4")]
    [JsonPropertyName("address_4")]
    public string Address4 { get; set; } = "";

    [JsonProperty("address_5")]
    [JsonPropertyName("address_5")]
    public string Address5 { get; set; } = "";

    /// <summary>
    /// Same five-line shape as the block above, but filled only from keys carrying the c_ prefix.
    /// </summary>
    [JsonProperty("c_address_1")]
    [JsonPropertyName("c_address_1")]
    public string CAddress1 { get; set; } = "";

    [JsonProperty("c_address_2")]
    [JsonPropertyName("c_address_2")]
    public string CAddress2 { get; set; } = "";

    [JsonProperty("c_address_3")]
    [JsonPropertyName("c_address_3")]
    public string CAddress3 { get; set; } = "";

    [JsonProperty("c_address_4")]
    [JsonPropertyName("c_address_4")]
    public string CAddress4 { get; set; } = "";

    [JsonProperty("c_address_5")]
    [JsonPropertyName("c_address_5")]
    public string CAddress5 { get; set; } = "";

    /// <summary>
    /// Third block, the only one with its own name field next to its l_ prefixed address lines.
    /// </summary>
    [JsonProperty("l_name")]
    [JsonPropertyName("l_name")]
    public string LName { get; set; } = "";

    [JsonProperty("l_address_1")]
    [JsonPropertyName("l_address_1")]
    public string LAddress1 { get; set; } = "";

    [JsonProperty("l_address_2")]
    [JsonPropertyName("l_address_2")]
    public string LAddress2 { get; set; } = "";

    [JsonProperty("l_address_3")]
    [JsonPropertyName("l_address_3")]
    public string LAddress3 { get; set; } = "";

    [JsonProperty("l_address_4")]
    [JsonPropertyName("l_address_4")]
    public string LAddress4 { get; set; } = "";

    [JsonProperty("l_address_5")]
    [JsonPropertyName("l_address_5")]
    public string LAddress5 { get; set; } = "";

    [JsonProperty("telephone")]
    [JsonPropertyName("telephone")]
    public string Telephone { get; set; } = "";

    [JsonProperty("fax")]
    [JsonPropertyName("fax")]
    public string Fax { get; set; } = "";

    [JsonProperty("email")]
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonProperty("web_address")]
    [JsonPropertyName("web_address")]
    public string WebAddress { get; set; } = "";

    /// <summary>
    /// Registration numbers are strings, so leading zeros and letters survive a round trip.
    /// </summary>
    [JsonProperty("vat_reg_number")]
    [JsonPropertyName("vat_reg_number")]
    public string VatRegNumber { get; set; } = "";

    [JsonProperty("company_registration_number")]
    [JsonPropertyName("company_registration_number")]
    public string CompanyRegistrationNumber { get; set; } = "";

    [JsonProperty("country_code")]
    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = "";

    /// <summary>
    /// Default codes are kept as free text; nothing here checks their format or that they exist.
    /// </summary>
    [JsonProperty("nom_default_sales")]
    [JsonPropertyName("nom_default_sales")]
    public string NomDefaultSales { get; set; } = "";

    [JsonProperty("sop_carriage_nom_code")]
    [JsonPropertyName("sop_carriage_nom_code")]
    public string SopCarriageNomCode { get; set; } = "";

    [JsonProperty("sales_default_tax_code")]
    [JsonPropertyName("sales_default_tax_code")]
    public string SalesDefaultTaxCode { get; set; } = "";
}
