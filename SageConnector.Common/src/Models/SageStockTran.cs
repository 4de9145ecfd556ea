/*
 * Records one stock movement for a stock_code, numbered by tran_number. It carries quantity, cost
 * and sales prices and a used quantity, under snake_case keys read and written alike by
 * Newtonsoft.Json and System.Text.Json. Date and SageModifiedAt are unparsed strings that stay
 * null when absent.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageStockTran
{
    [JsonProperty("tran_number")]
    [JsonPropertyName("tran_number")]
    public int TranNumber { get; set; }

    [JsonProperty("stock_code")]
    [JsonPropertyName("stock_code")]
    public string StockCode { get; set; } = "";

    [JsonProperty("type")]
    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string Date { get; set; }

    [JsonProperty("reference")]
    [JsonPropertyName("reference")]
    public string Reference { get; set; } = "";

    /// <summary>
    /// Reference and ReferenceNumeric are set independently; nothing here parses one from the
    /// other.
    /// </summary>
    [JsonProperty("reference_numeric")]
    [JsonPropertyName("reference_numeric")]
    public int ReferenceNumeric { get; set; }

    [JsonProperty("details")]
    [JsonPropertyName("details")]
    public string Details { get; set; } = "";

    /// <summary>
    /// Quantity and QtyUsed are doubles set straight from the JSON. No remaining amount is worked
    /// out here.
    /// </summary>
    [JsonProperty("quantity")]
    [JsonPropertyName("quantity")]
    public double Quantity { get; set; }

    [JsonProperty("cost_price")]
    [JsonPropertyName("cost_price")]
    public double CostPrice { get; set; }

    [JsonProperty("sales_price")]
    [JsonPropertyName("sales_price")]
    public double SalesPrice { get; set; }

    [JsonProperty("qty_used")]
    [JsonPropertyName("qty_used")]
    public double QtyUsed { get; set; }

    [JsonProperty("artefact_type")]
    [JsonPropertyName("artefact_type")]
    public int ArtefactType { get; set; }

    /// <summary>
    /// GdnNumber and GrnNumber are plain ints, so a missing key yields 0, which cannot be told
    /// apart from an explicit 0.
    /// </summary>
    [JsonProperty("gdn_number")]
    [JsonPropertyName("gdn_number")]
    public int GdnNumber { get; set; }

    [JsonProperty("grn_number")]
    [JsonPropertyName("grn_number")]
    public int GrnNumber { get; set; }

    [JsonProperty("sage_modified_at")]
    [JsonPropertyName("sage_modified_at")]
    public string SageModifiedAt { get; set; }
}
