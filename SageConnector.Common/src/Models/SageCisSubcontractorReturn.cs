/*
 * Describes one subcontractor entry of a CIS return under return_id, holding identity fields, tax
 * references and money totals, with matching snake_case keys for Newtonsoft.Json and
 * System.Text.Json. Every text field starts as an empty string, so an absent key yields "" rather
 * than null. An explicit JSON null still sets null.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageCisSubcontractorReturn
{
    [JsonProperty("return_id")]
    [JsonPropertyName("return_id")]
    public int ReturnId { get; set; }

    [JsonProperty("supplier_refn")]
    [JsonPropertyName("supplier_refn")]
    public string SupplierRefn { get; set; } = "";

    [JsonProperty("trading_name")]
    [JsonPropertyName("trading_name")]
    public string TradingName { get; set; } = "";

    [JsonProperty("first_name")]
    [JsonPropertyName("first_name")]
    public string FirstName { get; set; } = "";

    [JsonProperty("last_name")]
    [JsonPropertyName("last_name")]
    public string LastName { get; set; } = "";

    [JsonProperty("middle_name")]
    [JsonPropertyName("middle_name")]
    public string MiddleName { get; set; } = "";

    [JsonProperty("unique_tax_reference")]
    [JsonPropertyName("unique_tax_reference")]
    public string UniqueTaxReference { get; set; } = "";

    [JsonProperty("national_insurance_number")]
    [JsonPropertyName("national_insurance_number")]
    public string NationalInsuranceNumber { get; set; } = "";

    [JsonProperty("company_registration_number")]
    [JsonPropertyName("company_registration_number")]
    public string CompanyRegistrationNumber { get; set; } = "";

    [JsonProperty("verification_reference_number")]
    [JsonPropertyName("verification_reference_number")]
    public string VerificationReferenceNumber { get; set; } = "";

    /// <summary>
    /// The three money figures are independent doubles. No relation between payments, materials and
    /// the deducted amount is computed or checked in this class.
    /// </summary>
    [JsonProperty("total_payments_made")]
    [JsonPropertyName("total_payments_made")]
    public double TotalPaymentsMade { get; set; }

    [JsonProperty("cost_of_materials")]
    [JsonPropertyName("cost_of_materials")]
    public double CostOfMaterials { get; set; }

    [JsonProperty("amount_deducted")]
    [JsonPropertyName("amount_deducted")]
    public double AmountDeducted { get; set; }

    /// <summary>
    /// A bool with default false, so a missing unmatched_rate key reads the same as an explicit
    /// false.
    /// </summary>
    [JsonProperty("unmatched_rate")]
    [JsonPropertyName("unmatched_rate")]
    public bool UnmatchedRate { get; set; }
}
