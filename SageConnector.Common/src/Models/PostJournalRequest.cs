/*
 * Defines the journal push body, its lines and the per-push result, each property named for both
 * JSON serializers with the same snake_case key. Lines keep their amounts as strings. SignedAmount
 * on each line turns debit and credit into one signed decimal.
 */
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

// The body POST /v1/journals accepts.

public class PostJournalRequest
{
    [JsonPropertyAttribute("push_id")]      [System.Text.Json.Serialization.JsonPropertyName("push_id")]      public int              PushId      { get; set; }
    [JsonPropertyAttribute("reference")]    [System.Text.Json.Serialization.JsonPropertyName("reference")]    public string           Reference   { get; set; } = "";
    /// <summary>
    /// Note the order differs from the bank posting's dd-MM-yyyy date.
    /// </summary>
    [JsonPropertyAttribute("journal_date")] [System.Text.Json.Serialization.JsonPropertyName("journal_date")] public string           JournalDate { get; set; } = "";   // yyyy-MM-dd
    [JsonPropertyAttribute("narrative")]    [System.Text.Json.Serialization.JsonPropertyName("narrative")]    public string           Narrative   { get; set; } = "";
    [JsonPropertyAttribute("reason")]       [System.Text.Json.Serialization.JsonPropertyName("reason")]       public string           Reason      { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a body without lines gives zero lines, not null.
    /// </summary>
    [JsonPropertyAttribute("lines")]        [System.Text.Json.Serialization.JsonPropertyName("lines")]        public List<PostJournalLine> Lines  { get; set; } = new();
}

// One journal line. Debit and credit arrive as strings; SignedAmount nets them,
// debit positive and credit negative.
public class PostJournalLine
{
    [JsonPropertyAttribute("nominal_code")] [System.Text.Json.Serialization.JsonPropertyName("nominal_code")] public string NominalCode { get; set; } = "";
    /// <summary>
    /// Defaults to "0", so a line that carries only a credit has a debit that parses to zero, and
    /// the reverse for Credit.
    /// </summary>
    [JsonPropertyAttribute("debit")]        [System.Text.Json.Serialization.JsonPropertyName("debit")]        public string Debit       { get; set; } = "0";
    [JsonPropertyAttribute("credit")]       [System.Text.Json.Serialization.JsonPropertyName("credit")]       public string Credit      { get; set; } = "0";
    [JsonPropertyAttribute("details")]      [System.Text.Json.Serialization.JsonPropertyName("details")]      public string Details     { get; set; } = "";

    // Parsed with InvariantCulture, so the amounts read the same whatever the
    // machine's region settings. An unparsable amount counts as zero.
    public decimal SignedAmount
    {
        get
        {
            // NumberStyles.Any accepts a sign, thousands separators, a currency symbol and an
            // exponent; a failed parse leaves d at zero. Example: "1,250.50" reads as 1250.50.
            decimal.TryParse(Debit, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d);
            decimal.TryParse(Credit, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var cr);
            // Examples: debit "100.00" with credit "0" gives 100; debit "0" with credit "40" gives
            // -40; debit "10" with credit "4" gives 6.
            return d - cr;
        }
    }
}

/// <summary>
/// Per-push outcome; Ok says whether it worked, and the other fields carry its transaction number
/// or error text.
/// </summary>
public class PostJournalResult
{
    [JsonPropertyAttribute("push_id")] [System.Text.Json.Serialization.JsonPropertyName("push_id")] public int     PushId    { get; set; }
    [JsonPropertyAttribute("ok")]      [System.Text.Json.Serialization.JsonPropertyName("ok")]      public bool    Ok        { get; set; }
    /// <summary>
    /// Nullable, so a failed push can carry an Error with no transaction number.
    /// </summary>
    [JsonPropertyAttribute("tran_number")] [System.Text.Json.Serialization.JsonPropertyName("tran_number")]public long?  TranNumber { get; set; }
    /// <summary>
    /// Nullable; stays null when the push has no error text.
    /// </summary>
    [JsonPropertyAttribute("error")]   [System.Text.Json.Serialization.JsonPropertyName("error")]   public string? Error     { get; set; }
}
