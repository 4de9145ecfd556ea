using Newtonsoft.Json;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>
/// Base for cloud→Sage write commands. Every write carries a
/// request_id — the Sage side dedupes on it so a cloud re-send (network blip,
/// reconciliation) is safe: same request_id → cached response, Sage not
/// touched. Property names are snake_case on the wire; "connector_id" is
/// ignored on receipt (the Sage side stamps its own ConnectorId).
/// </summary>
public abstract class WriteRequest
{
    [JsonProperty("connector_id")]
    public string? ConnectorId { get; set; }

    [JsonProperty("request_id")]
    public string RequestId { get; set; } = "";
}

/// <summary>
/// Report open-purchase / open-sales period closure status. Read-only
/// against Sage — uses the TimePeriod business entity with the same
/// AddQueryFilter pattern Sage's own period-validation spec uses, so it
/// inherits Sage's open-period semantics without guessing raw-field meaning.
/// A CheckPeriodClosed failure means the check itself failed; the caller
/// (cloud) degrades to a Warn, never a hard block.
/// </summary>
public class LedgerStateRequest : WriteRequest { }

// ---- Write commands ---------------------------------------------------------
// ClosedTo is "YYYY-MM" (last open period) or null. orderType / invoice
// direction ride on GenerateReferences/Invoice server-side context.

public class CreateSalesOrderRequest : WriteRequest
{
    /// <summary>
    /// No initializer: if the payload lacks "order", this stays null despite the non-nullable type.
    /// </summary>
    [JsonProperty("order")]
    public SageSalesOrder Order { get; set; }

    [JsonProperty("closed_to")]
    public string? ClosedTo { get; set; }
}

public class CreatePurchaseOrderRequest : WriteRequest
{
    [JsonProperty("order")]
    public SagePurchaseOrder Order { get; set; }

    [JsonProperty("closed_to")]
    public string? ClosedTo { get; set; }
}

public class CreateInvoiceRequest : WriteRequest
{
    [JsonProperty("invoice")]
    public SageInvoice Invoice { get; set; }

    [JsonProperty("closed_to")]
    public string? ClosedTo { get; set; }
}

/// <summary>
/// Not a WriteRequest, so it carries no connector_id and uses camel-case "requestId" rather than
/// "request_id".
/// </summary>
public class StockCodeCheckRequest
{
    [JsonProperty("requestId")]
    [System.Text.Json.Serialization.JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    /// <summary>
    /// Null when the sender omits "userId".
    /// </summary>
    [JsonProperty("userId")]
    [System.Text.Json.Serialization.JsonPropertyName("userId")]
    public int? UserId { get; set; }

    [JsonProperty("code")]
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public string Code { get; set; } = "";
}

// ---- Inventory maintenance --------------------------------------------------
// Card fields only (name / barcode / default UoM / buy & pack ratios) — opt-in
// via WriteBackActions inventory.update / inventory.create (default off).
// Quantities & on-hand stock are owned by Sage's transaction lines and must
// never be set here; closed_to is intentionally omitted (stock isn't a
// period-gated document for this limited field set).
public class UpdateProductRequest : WriteRequest
{
    /// <summary>
    /// Update and create carry the same SageProduct payload, so only the request type tells them
    /// apart.
    /// </summary>
    [JsonProperty("product")]
    public SageProduct Product { get; set; }
}

public class CreateProductRequest : WriteRequest
{
    [JsonProperty("product")]
    public SageProduct Product { get; set; }
}

/// <summary>
/// Unlike the product requests, this one carries closed_to, so stock adjustments are period-gated.
/// </summary>
public class AdjustStockRequest : WriteRequest
{
    [JsonProperty("stock_code")]
    public string StockCode { get; set; } = "";

    /// <summary>
    /// Signed quantity change, EXPRESSED IN THE STOCK ITEM'S BASE UNIT OF
    /// MEASURE (scope: base-UoM-only stock). Keeping quantities base-only
    /// makes direct MBS_BalanceLocation/MBS_BalanceLocationUom writes safe:
    /// the UoM factor is always 1, so the invariants Balance ==
    /// Σ location balances and globalBalance == Σ UoM on-hand balances hold
    /// trivially, and the inverse transaction CreateOutputs from sold lines
    /// (quantity × conversion factor 1) reconciles exactly — no drift.
    /// Alternate-UoM adjustments are rejected server-side before export.
    /// </summary>
    [JsonProperty("quantity_change")]
    public decimal QuantityChange { get; set; }

    /// <summary>
    /// Optional; null when the sender gives no reason.
    /// </summary>
    [JsonProperty("reason")]
    public string? Reason { get; set; }

    [JsonProperty("closed_to")]
    public string? ClosedTo { get; set; }
}
