using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The writes of orders and invoices: sales and purchase orders, invoices and credit notes,
// despatch and delivery, and the discount queue items. A document with lines goes in through the
// engine's posting objects (SopPost, PopPost, InvoicePost: header and lines in one transaction,
// the number given by the engine); header edits and deletes go through the record objects
// (SopData/SopItem, PopData/PopItem, InvoiceData/InvoiceItem).
public partial class SageSdoService
{
    /// <summary>The scope open on this service, whose writes report their line-discount mismatches.</summary>
    private LineDiscountScope? _discountScope;

    public string CreateSalesOrder(SageSalesOrder order)
    {
        LastError = "";
        if (order == null) { LastError = "Order data is required"; return null!; }
        var lines = order.Items ?? new List<SageInvoiceItem>();
        NoteDiscountMismatches(lines);

        string? number = null;
        var refusal = SdoWrite(ws =>
        {
            var missing = MissingAccount(ws, "SalesRecord", order.SageAccountRef, "Customer");
            if (missing != null) return missing;
            dynamic post = ws.CreateObject("SopPost");
            dynamic header = post.Header.Fields;
            header.Item("ACCOUNT_REF").Value = order.SageAccountRef;
            header.Item("CUST_ORDER_NUMBER").Value = order.OrderNumber ?? "";
            header.Item("ORDER_DATE").Value = order.OrderDate == default ? DateTime.Today : order.OrderDate.Date;
            if (order.DespatchDate.HasValue) header.Item("DESPATCH_DATE").Value = order.DespatchDate.Value.Date;
            var (net, tax, gross) = Totals(lines, order.NetAmount, order.TaxAmount, order.GrossAmount);
            header.Item("NET_AMOUNT").Value = net;
            header.Item("TAX_AMOUNT").Value = tax;
            header.Item("GROSS_AMOUNT").Value = gross;
            AddLines(post, lines);
            if (!(bool)post.Update()) return "Sage did not post the sales order";
            number = Convert.ToString(post.Header.Fields.Item("ORDER_NUMBER").Value, CultureInfo.InvariantCulture);
            return null;
        }, "create sales order");

        if (refusal != null)
        {
            LastError = $"Sales order for {order.SageAccountRef} not created: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return null!;
        }
        _logger?.LogInformation("Created sales order {OrderNumber} for {Account} with {Lines} lines",
            number, order.SageAccountRef, lines.Count);
        return number!;
    }

    public bool UpdateSalesOrderFull(SageSalesOrder order)
    {
        LastError = "";
        if (order == null || !int.TryParse(order.SageOrderNumber, out var orderNumber))
        {
            LastError = $"Sales order number '{order?.SageOrderNumber}' is not a number";
            return false;
        }
        var lines = order.Items ?? new List<SageInvoiceItem>();
        NoteDiscountMismatches(lines);
        // The lines are replaced only when the order comes with lines; an order sent without
        // them changes its header alone.
        var oldLines = lines.Count > 0 ? LineIds("SOP_ITEM", "ORDER_NUMBER", orderNumber) : new List<int>();

        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject("SopData");
            rec.Fields.Item("ORDER_NUMBER").Value = orderNumber;
            if (!(bool)rec.Find(false)) return $"Sales order {orderNumber} not found";
            if (!string.IsNullOrWhiteSpace(order.SageAccountRef))
            {
                var missing = MissingAccount(ws, "SalesRecord", order.SageAccountRef, "Customer");
                if (missing != null) return missing;
            }
            rec.Edit();
            if (!string.IsNullOrWhiteSpace(order.SageAccountRef)) rec.Fields.Item("ACCOUNT_REF").Value = order.SageAccountRef;
            if (!string.IsNullOrEmpty(order.OrderNumber)) rec.Fields.Item("CUST_ORDER_NUMBER").Value = order.OrderNumber;
            if (order.OrderDate != default) rec.Fields.Item("ORDER_DATE").Value = order.OrderDate.Date;
            rec.Fields.Item("DESPATCH_DATE").Value = order.DespatchDate?.Date;
            if (lines.Count > 0)
            {
                var (net, tax, gross) = Totals(lines, order.NetAmount, order.TaxAmount, order.GrossAmount);
                rec.Fields.Item("NET_AMOUNT").Value = net;
                rec.Fields.Item("TAX_AMOUNT").Value = tax;
                rec.Fields.Item("GROSS_AMOUNT").Value = gross;
            }
            if (!(bool)rec.Update()) return $"Sage did not take the change to sales order {orderNumber}";
            if (lines.Count > 0)
            {
                DeleteRows(ws, "SopItem", "ITEM_ID", oldLines);
                var number = 1;
                foreach (var line in lines)
                {
                    dynamic item = ws.CreateObject("SopItem");
                    item.AddNew();
                    item.Fields.Item("ORDER_NUMBER").Value = orderNumber;
                    WriteLine(item.Fields, line, number++);
                    item.Update();
                }
            }
            return null;
        }, "update sales order");

        if (refusal != null)
        {
            LastError = $"Sales order {orderNumber} not updated: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        _logger?.LogInformation("Updated sales order {OrderNumber}", orderNumber);
        return true;
    }

    public bool DeleteSalesOrder(string orderNumber)
        => DeleteDocument("sales order", "SopData", "SopItem", "SOP_ITEM", "ORDER_NUMBER", orderNumber);

    public string CreatePurchaseOrder(SagePurchaseOrder order)
    {
        LastError = "";
        if (order == null) { LastError = "Order data is required"; return null!; }
        var lines = order.Items ?? new List<SageInvoiceItem>();

        string? number = null;
        var refusal = SdoWrite(ws =>
        {
            var missing = MissingAccount(ws, "PurchaseRecord", order.SageAccountRef, "Supplier");
            if (missing != null) return missing;
            dynamic post = ws.CreateObject("PopPost");
            dynamic header = post.Header.Fields;
            header.Item("ACCOUNT_REF").Value = order.SageAccountRef;
            header.Item("ORDER_DATE").Value = order.OrderDate == default ? DateTime.Today : order.OrderDate.Date;
            var (net, tax, gross) = Totals(lines, order.NetAmount, order.TaxAmount, order.GrossAmount);
            header.Item("NET_AMOUNT").Value = net;
            header.Item("TAX_AMOUNT").Value = tax;
            header.Item("GROSS_AMOUNT").Value = gross;
            AddLines(post, lines);
            if (!(bool)post.Update()) return "Sage did not post the purchase order";
            number = Convert.ToString(post.Header.Fields.Item("ORDER_NUMBER").Value, CultureInfo.InvariantCulture);
            return null;
        }, "create purchase order");

        if (refusal != null)
        {
            LastError = $"Purchase order for {order.SageAccountRef} not created: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return null!;
        }
        _logger?.LogInformation("Created purchase order {OrderNumber} for {Account} with {Lines} lines",
            number, order.SageAccountRef, lines.Count);
        return number!;
    }

    public string CreateInvoice(SageInvoice invoice)
        => CreateInvoiceWithSerials(invoice, new Dictionary<string, string>())!;

    public bool ReadNextInvoiceNumber(out NextInvoiceNumberOutcome outcome, out string error)
    {
        outcome = null!;
        try
        {
            // Invoices and credit notes share one number sequence.
            var last = Read("SELECT MAX(INVOICE_NUMBER) FROM INVOICE",
                r => r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)).FirstOrDefault();
            outcome = new NextInvoiceNumberOutcome { LastInvoiceNumber = last, NextInvoiceNumber = last + 1 };
            error = null!;
            return true;
        }
        catch (Exception ex)
        {
            error = $"Reading the last invoice number failed: {ex.Message}";
            LastError = error;
            _logger?.LogWarning("{Error}", error);
            return false;
        }
    }

    public bool AmendSalesInvoice(InvoiceAmendRequest request, out AmendInvoiceOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public LineDiscountScope BeginLineDiscountScope()
    {
        var scope = new LineDiscountScope(this);
        _discountScope = scope;
        return scope;
    }

    public bool CreateCreditNoteFromRma(SageInvoice invoice, string rmaNumber, out string resultText, out long transNo)
        => throw new NotImplementedException("SageSdoService writes");

    public string? CreateInvoiceWithSerials(SageInvoice invoice, Dictionary<string, string> serialsByStockCode)
    {
        LastError = "";
        if (invoice == null) { LastError = "Invoice data is required"; return null; }
        var lines = invoice.Items ?? new List<SageInvoiceItem>();
        NoteDiscountMismatches(lines);
        var credit = string.Equals(invoice.InvoiceType, "SC", StringComparison.OrdinalIgnoreCase)
            || invoice.InvoiceType.Contains("credit", StringComparison.OrdinalIgnoreCase);

        string? number = null;
        var refusal = SdoWrite(ws =>
        {
            var missing = MissingAccount(ws, "SalesRecord", invoice.SageAccountRef, "Customer");
            if (missing != null) return missing;
            dynamic post = ws.CreateObject("InvoicePost");
            WriteInvoiceHeader(post.Header.Fields, invoice, credit, lines);
            AddLines(post, lines, serialsByStockCode);
            if (!(bool)post.Update()) return "Sage did not post the invoice";
            number = Convert.ToString(post.Header.Fields.Item("INVOICE_NUMBER").Value, CultureInfo.InvariantCulture);
            return null;
        }, "create invoice");

        if (refusal != null)
        {
            LastError = $"{(credit ? "Credit note" : "Invoice")} for {invoice.SageAccountRef} not created: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return null;
        }
        _logger?.LogInformation("Created {Kind} {InvoiceNumber} for {Account} with {Lines} lines",
            credit ? "credit note" : "invoice", number, invoice.SageAccountRef, lines.Count);
        return number;
    }

    public bool DeleteInvoiceByNumber(int invoiceNumber)
        => DeleteDocument("invoice", "InvoiceData", "InvoiceItem", "INVOICE_ITEM", "INVOICE_NUMBER",
            invoiceNumber.ToString(CultureInfo.InvariantCulture));

    public bool DeletePurchaseOrder(string poNumber)
        => DeleteDocument("purchase order", "PopData", "PopItem", "POP_ITEM", "ORDER_NUMBER", poNumber);

    public bool MarkPOItemsDelivered(string poNumber, List<(string stockCode, decimal quantity)> deltas)
        => throw new NotImplementedException("SageSdoService writes");

    public bool MarkSOItemsDispatched(string soNumber, List<(string stockCode, decimal quantity)> deltas, string? refNumber, string? tracking, string? serialsNote, Dictionary<string, string>? serialsByStockCode, DateTime? despatchDate, DateTime? orderDate)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostSalesOrderToLedger(int orderNumber, out string detail, DateTime? invoiceDate = null, LedgerDateCheck? checker = null, string? closedTo = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostStandaloneInvoiceFromData(SageInvoice invoice, string reference, string tracking, Dictionary<string, string>? serialsByLine, bool updateLedgers, out string salesNumber, out long transNo, bool autoCorrectStock, decimal autoCorrectMaxQty, LedgerDateCheck? checker, string? closedTo)
        => throw new NotImplementedException("SageSdoService writes");

    public bool StampSOHeader(string soNumber, string refNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdatePurchaseOrder(string poNumber, Dictionary<string, object> updates)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteDiscountSettingsQueueItem(string operation, JObject payload)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteProductDiscountsQueueItem(string operation, JObject payload, string? entityCode)
        => throw new NotImplementedException("SageSdoService writes");

    // ---- shared by the writes above ----

    /// <summary>
    /// Runs one write on the session. The write returns null when done, else why not; the
    /// engine's own refusal (a locked record, a closed period) comes back the same way, so only a
    /// session that fails or hangs counts against the session's health.
    /// </summary>
    private string? SdoWrite(Func<dynamic, string?> write, string step)
    {
        return Sdo<string?>(ws =>
        {
            try { return write(ws); }
            catch (Exception ex) when (!Reason(ex).Contains("not connected", StringComparison.OrdinalIgnoreCase))
            {
                return Reason(ex);
            }
        }, step);
    }

    /// <summary>Null when the account is on the ledger the object names, else the refusal.</summary>
    private static string? MissingAccount(dynamic ws, string objectName, string? accountRef, string what)
    {
        if (string.IsNullOrWhiteSpace(accountRef)) return $"{what} account is required";
        dynamic rec = ws.CreateObject(objectName);
        rec.Fields.Item("ACCOUNT_REF").Value = accountRef;
        if (!(bool)rec.Find(false)) return $"{what} account {accountRef} not found";
        return Convert.ToInt32(rec.Fields.Item("RECORD_DELETED").Value ?? 0) != 0
            ? $"{what} account {accountRef} is deleted"
            : null;
    }

    /// <summary>
    /// The header's totals: as given when the document carries them, else the sum of its lines.
    /// </summary>
    private static (decimal net, decimal tax, decimal gross) Totals(List<SageInvoiceItem> lines, decimal net, decimal tax, decimal gross)
    {
        if (net == 0m && tax == 0m && gross == 0m && lines.Count > 0)
        {
            net = lines.Sum(l => LineNet(l));
            tax = lines.Sum(l => l.TaxAmount);
            gross = net + tax;
        }
        return (net, tax, gross);
    }

    /// <summary>A line's net as sent, or quantity times price when it was sent as nothing.</summary>
    private static decimal LineNet(SageInvoiceItem line)
        => line.NetAmount != 0m ? line.NetAmount : Math.Round(line.Quantity * line.UnitPrice, 2);

    private static void AddLines(dynamic post, List<SageInvoiceItem> lines, Dictionary<string, string>? serialsByStockCode = null)
    {
        var number = 1;
        foreach (var line in lines)
        {
            dynamic item = post.Items.Add();
            WriteLine(item.Fields, line, number++);
            if (serialsByStockCode != null && !string.IsNullOrEmpty(line.StockCode)
                && serialsByStockCode.TryGetValue(line.StockCode, out var serials) && !string.IsNullOrWhiteSpace(serials))
                item.Fields.Item("COMMENT_1").Value = Cut("SN: " + serials.Trim(), 60);
        }
    }

    /// <summary>One line into an item's fields; the columns are the same on order and invoice lines.</summary>
    private static void WriteLine(dynamic fields, SageInvoiceItem line, int itemNumber)
    {
        fields.Item("ITEM_NUMBER").Value = itemNumber;
        fields.Item("STOCK_CODE").Value = line.StockCode ?? "";
        fields.Item("DESCRIPTION").Value = Cut(line.Description ?? "", 60);
        fields.Item("QUANTITY").Value = line.Quantity;
        fields.Item("UNIT_PRICE").Value = line.UnitPrice;
        fields.Item("NET_AMOUNT").Value = LineNet(line);
        fields.Item("TAX_AMOUNT").Value = line.TaxAmount;
        fields.Item("TAX_CODE").Value = line.TaxCode ?? "";
        fields.Item("NOMINAL_CODE").Value = line.NominalCode ?? "";
        if (line.FullNet.HasValue) fields.Item("FULL_NET").Value = line.FullNet.Value;
        if (line.DiscountAmount.HasValue) fields.Item("DISCOUNT_AMOUNT").Value = line.DiscountAmount.Value;
        if (line.AddDiscRate.HasValue) fields.Item("ADD_DISC_RATE").Value = line.AddDiscRate.Value;
    }

    private static void WriteInvoiceHeader(dynamic h, SageInvoice invoice, bool credit, List<SageInvoiceItem> lines)
    {
        h.Item("INVOICE_TYPE_CODE").Value = credit ? 2 : 1;
        h.Item("ACCOUNT_REF").Value = invoice.SageAccountRef;
        h.Item("INVOICE_DATE").Value = invoice.InvoiceDate == default ? DateTime.Today : invoice.InvoiceDate.Date;
        if (invoice.DueDate.HasValue) h.Item("DUE_DATE").Value = invoice.DueDate.Value.Date;
        var (net, tax, gross) = Totals(lines, invoice.NetAmount, invoice.TaxAmount, invoice.GrossAmount);
        if (invoice.NetAmount == 0m && invoice.GrossAmount == 0m)
        {
            net += invoice.CarriageNet;
            gross += invoice.CarriageNet;
        }
        h.Item("NET_AMOUNT").Value = net;
        h.Item("TAX_AMOUNT").Value = tax;
        h.Item("GROSS_AMOUNT").Value = gross;
        h.Item("OUTSTANDING_AMOUNT").Value = gross;
        h.Item("CARRIAGE_NET").Value = invoice.CarriageNet;
        h.Item("CARRIAGE_NOMINAL_CODE").Value = invoice.CarriageNominalCode ?? "";
        var texts = new (string column, string? value)[]
        {
            ("BILLING_NAME", invoice.BillingName), ("BILLING_ADDRESS_1", invoice.BillingAddress1),
            ("BILLING_ADDRESS_2", invoice.BillingAddress2), ("BILLING_ADDRESS_3", invoice.BillingAddress3),
            ("BILLING_ADDRESS_4", invoice.BillingAddress4), ("BILLING_ADDRESS_5", invoice.BillingAddress5),
            ("DELIVERY_NAME", invoice.DeliveryName), ("DELIVERY_ADDRESS_1", invoice.DeliveryAddress1),
            ("DELIVERY_ADDRESS_2", invoice.DeliveryAddress2), ("DELIVERY_ADDRESS_3", invoice.DeliveryAddress3),
            ("DELIVERY_ADDRESS_4", invoice.DeliveryAddress4), ("DELIVERY_POSTCODE", invoice.DeliveryPostcode),
            ("CUSTOMER_ORDER_NUMBER", invoice.CustomerOrderNumber), ("ORDER_NUMBER", invoice.OrderNumber),
            ("REFERENCE", invoice.Reference), ("NOTES", invoice.Notes), ("EORI_NUMBER", invoice.EoriNumber),
            ("FINANCE_REFERENCE", invoice.FinanceReference),
        };
        foreach (var (column, value) in texts)
            if (!string.IsNullOrEmpty(value)) h.Item(column).Value = value;
    }

    /// <summary>
    /// Deletes a document's lines and then its header through the record objects. A document
    /// that is not there counts as deleted; a posted invoice is refused.
    /// </summary>
    private bool DeleteDocument(string what, string headerObject, string itemObject, string itemTable, string keyColumn, string number)
    {
        LastError = "";
        if (!int.TryParse((number ?? "").Trim(), out var key))
        {
            LastError = $"The {what} number '{number}' is not a number";
            return false;
        }
        var lines = LineIds(itemTable, keyColumn, key);
        var gone = false;
        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject(headerObject);
            rec.Fields.Item(keyColumn).Value = key;
            if (!(bool)rec.Find(false)) { gone = true; return null; }
            if (headerObject == "InvoiceData" && Convert.ToInt32(rec.Fields.Item("POSTED_CODE").Value ?? 0) != 0)
                return $"{char.ToUpperInvariant(what[0])}{what[1..]} {key} is posted to the ledger";
            // The header is held first, so a document another user has open keeps its lines too.
            rec.Edit();
            DeleteRows(ws, itemObject, "ITEM_ID", lines);
            rec.Delete();
            return null;
        }, "delete " + what);

        if (refusal != null)
        {
            LastError = $"{char.ToUpperInvariant(what[0])}{what[1..]} {key} not deleted: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        if (gone)
            _logger?.LogInformation("The {What} {Number} is not in Sage; nothing to delete", what, key);
        else
            _logger?.LogInformation("Deleted {What} {Number} with {Lines} lines", what, key, lines.Count);
        return true;
    }

    /// <summary>The ids of a document's lines, read over ODBC.</summary>
    private List<int> LineIds(string itemTable, string keyColumn, int number)
        => Read($"SELECT ITEM_ID FROM {itemTable} WHERE {keyColumn} = ? ORDER BY ITEM_NUMBER",
            r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), number);

    private static void DeleteRows(dynamic ws, string objectName, string keyColumn, List<int> keys)
    {
        foreach (var id in keys)
        {
            dynamic rec = ws.CreateObject(objectName);
            rec.Fields.Item(keyColumn).Value = id;
            if ((bool)rec.Find(false)) rec.Delete();
        }
    }

    private static string Cut(string text, int length) => text.Length <= length ? text : text.Substring(0, length);

    /// <summary>
    /// With a scope open, notes each line whose expected discount differs from the one the
    /// company's quantity-discount table gives at that quantity.
    /// </summary>
    private void NoteDiscountMismatches(List<SageInvoiceItem> lines)
    {
        var scope = _discountScope;
        if (scope == null || !lines.Any(l => l.DiscountRateExpected.HasValue && !string.IsNullOrEmpty(l.StockCode))) return;
        try
        {
            var tablesOn = Read("SELECT QUANTITY_DISCOUNTS FROM DISCOUNT_SETTINGS",
                r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)).FirstOrDefault() != 0;
            foreach (var line in lines.Where(l => l.DiscountRateExpected.HasValue && !string.IsNullOrEmpty(l.StockCode)))
            {
                var rate = tablesOn
                    ? Read("SELECT DISCOUNT_RATE FROM STOCK_DISCOUNT WHERE STOCK_CODE = ? AND QUANTITY <= ? ORDER BY QUANTITY DESC",
                        r => Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture), line.StockCode, (double)line.Quantity).FirstOrDefault()
                    : 0m;
                if (Math.Abs(rate - line.DiscountRateExpected!.Value) < 0.005m) continue;
                (scope.Mismatches ??= new List<Dictionary<string, object?>>()).Add(new Dictionary<string, object?>
                {
                    ["stock_code"] = line.StockCode,
                    ["quantity"] = line.Quantity,
                    ["discount_rate_expected"] = line.DiscountRateExpected,
                    ["sage_discount_rate"] = rate,
                });
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Line discounts not checked: {Error}", ex.Message);
        }
    }
}
