/*
 * Describes one bank posting as JSON: a header with its reference, type, bank codes, date, amount
 * and details, plus a list of analysis lines. An outcome object holds the result. Both
 * serializers' attributes give the request and line types the same snake_case keys. The outcome
 * type has no name attributes, so it serializes under its C# property names.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

public class PostBankRequest
{
    [JsonPropertyAttribute("request_id")]         [System.Text.Json.Serialization.JsonPropertyName("request_id")]         public int           RequestId   { get; set; }
    [JsonPropertyAttribute("reference")]          [System.Text.Json.Serialization.JsonPropertyName("reference")]          public string        Reference   { get; set; } = "";
    // PAYMENT / RECEIPT / TRANSFER
    [JsonPropertyAttribute("type")]               [System.Text.Json.Serialization.JsonPropertyName("type")]               public string        Type        { get; set; } = "";
    [JsonPropertyAttribute("bank_code")]          [System.Text.Json.Serialization.JsonPropertyName("bank_code")]          public string        BankCode    { get; set; } = "";
    /// <summary>
    /// Nullable, so a body without original_reference leaves it null, while the other text fields
    /// start as empty strings.
    /// </summary>
    [JsonPropertyAttribute("original_reference")] [System.Text.Json.Serialization.JsonPropertyName("original_reference")] public string?       OriginalReference { get; set; }
    /// <summary>
    /// Defaults to empty, so a PAYMENT or RECEIPT body that omits it still has a non-null value.
    /// </summary>
    [JsonPropertyAttribute("to_bank_code")]       [System.Text.Json.Serialization.JsonPropertyName("to_bank_code")]       public string        ToBankCode  { get; set; } = "";   // TRANSFER only
    // dd-MM-yyyy: how Sage writes and shows the date.
    [JsonPropertyAttribute("date")]               [System.Text.Json.Serialization.JsonPropertyName("date")]               public string        Date        { get; set; } = "";
    // Decimal pounds, as a string.
    [JsonPropertyAttribute("amount")]             [System.Text.Json.Serialization.JsonPropertyName("amount")]             public string        Amount      { get; set; } = "";
    [JsonPropertyAttribute("details")]            [System.Text.Json.Serialization.JsonPropertyName("details")]            public string        Details     { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a body that omits lines still yields a non-null Lines.
    /// </summary>
    [JsonPropertyAttribute("lines")]              [System.Text.Json.Serialization.JsonPropertyName("lines")]              public List<PostBankLine> Lines  { get; set; } = new();
}

// One analysis line of a bank posting: net and VAT amounts as strings, with their tax code.
public class PostBankLine
{
    [JsonPropertyAttribute("nominal_code")] [System.Text.Json.Serialization.JsonPropertyName("nominal_code")] public string NominalCode { get; set; } = "";
    [JsonPropertyAttribute("details")]      [System.Text.Json.Serialization.JsonPropertyName("details")]      public string Details     { get; set; } = "";
    /// <summary>
    /// Net and Vat stay strings; nothing in this type parses or checks them.
    /// </summary>
    [JsonPropertyAttribute("net")]          [System.Text.Json.Serialization.JsonPropertyName("net")]          public string Net         { get; set; } = "";
    [JsonPropertyAttribute("tax_code")]     [System.Text.Json.Serialization.JsonPropertyName("tax_code")]     public string TaxCode     { get; set; } = "";
    [JsonPropertyAttribute("vat")]          [System.Text.Json.Serialization.JsonPropertyName("vat")]          public string Vat         { get; set; } = "";
}

/// <summary>
/// Result of a bank posting. It is a plain holder whose defaults are an empty number list, zeros,
/// false and a null note.
/// </summary>
public class PostBankOutcome
{
    /// <summary>
    /// Starts empty rather than null, so a caller can add to it or enumerate it at once.
    /// </summary>
    public List<long> TranNumbers { get; set; } = new();
    public long FirstTran { get; set; }
    /// <summary>
    /// Kept as a separate value from FirstTran and the TranNumbers list; nothing here keeps the
    /// three in step.
    /// </summary>
    public long HeaderNumber { get; set; }
    /// <summary>True when the posting was found to be in Sage already.</summary>
    public bool AlreadyInSage { get; set; }
    /// <summary>
    /// Optional free text, null unless set.
    /// </summary>
    public string? Note { get; set; }
}
