/*
 * Represents one line of Intrastat data for a stock item and account. It covers commodity,
 * country, transport, delivery-terms and notc codes, plus value, mass and quantity figures. Every
 * property carries a JsonProperty and a JsonPropertyName attribute with the same snake_case key,
 * so Newtonsoft.Json and System.Text.Json use the same JSON names.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SageConnector.Common.Models;

public class SageIntrastat
{
    [JsonProperty("stock_code")]
    [JsonPropertyName("stock_code")]
    public string StockCode { get; set; } = "";

    [JsonProperty("account_ref")]
    [JsonPropertyName("account_ref")]
    public string AccountRef { get; set; } = "";

    [JsonProperty("commodity_code")]
    [JsonPropertyName("commodity_code")]
    public string CommodityCode { get; set; } = "";

    [JsonProperty("country_code")]
    [JsonPropertyName("country_code")]
    public string CountryCode { get; set; } = "";

    [JsonProperty("country_of_origin")]
    [JsonPropertyName("country_of_origin")]
    public string CountryOfOrigin { get; set; } = "";

    [JsonProperty("description")]
    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonProperty("order_number")]
    [JsonPropertyName("order_number")]
    public string OrderNumber { get; set; } = "";

    [JsonProperty("vat_number")]
    [JsonPropertyName("vat_number")]
    public string VatNumber { get; set; } = "";

    [JsonProperty("transport")]
    [JsonPropertyName("transport")]
    public string Transport { get; set; } = "";

    [JsonProperty("unit")]
    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "";

    /// <summary>
    /// Date is kept as text with no default, so absent input leaves it null. The other strings
    /// start empty.
    /// </summary>
    [JsonProperty("date")]
    [JsonPropertyName("date")]
    public string Date { get; set; }

    [JsonProperty("goods_value")]
    [JsonPropertyName("goods_value")]
    public double GoodsValue { get; set; }

    /// <summary>
    /// NetMass and the quantity fields are doubles, so fractional units are allowed. A missing key
    /// leaves them at zero.
    /// </summary>
    [JsonProperty("net_mass")]
    [JsonPropertyName("net_mass")]
    public double NetMass { get; set; }

    [JsonProperty("notc")]
    [JsonPropertyName("notc")]
    public string Notc { get; set; } = "";

    [JsonProperty("quantity")]
    [JsonPropertyName("quantity")]
    public double Quantity { get; set; }

    [JsonProperty("delivery_terms")]
    [JsonPropertyName("delivery_terms")]
    public string DeliveryTerms { get; set; } = "";

    /// <summary>
    /// QtyOrdered, QtyDelivered and QtyToConfirm are stored as received. This class neither derives
    /// QtyToConfirm from the other two nor checks that they agree.
    /// </summary>
    [JsonProperty("qty_ordered")]
    [JsonPropertyName("qty_ordered")]
    public double QtyOrdered { get; set; }

    [JsonProperty("qty_delivered")]
    [JsonPropertyName("qty_delivered")]
    public double QtyDelivered { get; set; }

    [JsonProperty("qty_to_confirm")]
    [JsonPropertyName("qty_to_confirm")]
    public double QtyToConfirm { get; set; }

    [JsonProperty("delivery_status")]
    [JsonPropertyName("delivery_status")]
    public string DeliveryStatus { get; set; } = "";
}
