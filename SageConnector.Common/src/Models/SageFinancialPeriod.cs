using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models;

// One Sage close-down period, as returned by GET /v1/periods.
// Field names use Newtonsoft.Json [JsonPropertyAttribute] (sent as the wire format).
// System.Text.Json.Serialization [JsonPropertyName] attributes are also present on every
// property so that anything serializing with System.Text.Json produces the same snake_case names.

public class SageFinancialPeriod
{
    /// <summary>
    /// 0 when the field is absent.
    /// </summary>
    [JsonPropertyAttribute("period")]     [System.Text.Json.Serialization.JsonPropertyName("period")]     public int    Period      { get; set; }
    /// <summary>
    /// "" rather than null, unless the JSON sends null.
    /// </summary>
    [JsonPropertyAttribute("description")][System.Text.Json.Serialization.JsonPropertyName("description")]public string Description { get; set; } = "";
}
