/*
 * Describes one delivery address as a flat JSON record: five free-text address lines, contact and
 * phone details, tax and VAT fields, a default marker and a string uuid. Each property carries
 * matching Newtonsoft.Json and System.Text.Json key attributes, so both serializers produce the
 * same snake_case JSON. All text fields start as empty strings, so a missing key never leaves one
 * of them null.
 */
using System.Text.Json.Serialization;

using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageCompanyDelAddr {
    /// <summary>
    /// Defaults to false when the key is absent, so a missing flag reads the same as an explicit
    /// false.
    /// </summary>
    [JsonProperty("is_default")]
    [JsonPropertyName("is_default")]
    public bool IsDefault { get; set; }

    /// <summary>
    /// The address lines are five separate properties rather than a collection, so adding a sixth
    /// line means adding a new property with both attributes.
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

    [JsonProperty("address_ref")]
    [JsonPropertyName("address_ref")]
    public string AddressRef { get; set; } = "";

    [JsonProperty("address_type_name")]
    [JsonPropertyName("address_type_name")]
    public string AddressTypeName { get; set; } = "";

    [JsonProperty("contact_name")]
    [JsonPropertyName("contact_name")]
    public string ContactName { get; set; } = "";

    [JsonProperty("contact_role")]
    [JsonPropertyName("contact_role")]
    public string ContactRole { get; set; } = "";

    [JsonProperty("country_code")]
    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = "";

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonProperty("email")]
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonProperty("fax")]
    [JsonPropertyName("fax")]
    public string Fax { get; set; } = "";

    [JsonProperty("name")]
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonProperty("notes")]
    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonProperty("reference")]
    [JsonPropertyName("reference")]
    public string Reference { get; set; } = "";

    [JsonProperty("tax_code")]
    [JsonPropertyName("tax_code")]
    public string TaxCode { get; set; } = "";

    [JsonProperty("telephone")]
    [JsonPropertyName("telephone")]
    public string Telephone { get; set; } = "";

    [JsonProperty("telephone_2")]
    [JsonPropertyName("telephone_2")]
    public string Telephone2 { get; set; } = "";

    [JsonProperty("vat_reg_number")]
    [JsonPropertyName("vat_reg_number")]
    public string VatRegNumber { get; set; } = "";

    /// <summary>
    /// Held as a plain string rather than a Guid, so any text is accepted and an absent key yields
    /// an empty string rather than a generated value.
    /// </summary>
    [JsonProperty("uuid")]
    [JsonPropertyName("uuid")]
    public string Uuid { get; set; } = "";
}
