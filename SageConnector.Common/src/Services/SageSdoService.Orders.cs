/*
 * Each public write follows the same pattern. It first validates its input and reads what it needs
 * over ODBC (line ids, existing documents, ordered and moved quantities, stock levels), then does
 * all its engine work inside one SdoWrite callback. That callback returns null on success or a
 * refusal string, which the method turns into LastError, a warning log and a false or null result.
 * Invoice creation for orders, RMAs and web data runs through PostInvoiceDocument, which looks up
 * an existing document by key first, so repeating a request returns the first document's number.
 * _discountScope is the only state shared across calls: while a scope is open, every write that
 * carries lines adds its discount mismatches to it.
 */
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

    /// <summary>
    /// Returns the order number the engine assigned, or null with LastError set. The customer
    /// account is checked inside the same write, just before posting.
    /// </summary>
    public string CreateSalesOrder(SageSalesOrder order)
    {
        LastError = "";
        if (order == null) { LastError = "Order data is required"; return null!; }
        var lines = order.Items ?? new List<SageInvoiceItem>();
        // Mismatches are noted before the write, so they are recorded even if Sage then refuses
        // the order.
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
            // An order without a date is dated today; times of day are dropped.
            header.Item("ORDER_DATE").Value = order.OrderDate == default ? DateTime.Today : order.OrderDate.Date;
            if (order.DespatchDate.HasValue) header.Item("DESPATCH_DATE").Value = order.DespatchDate.Value.Date;
            var (net, tax, gross) = Totals(lines, order.NetAmount, order.TaxAmount, order.GrossAmount);
            header.Item("NET_AMOUNT").Value = net;
            header.Item("TAX_AMOUNT").Value = tax;
            header.Item("GROSS_AMOUNT").Value = gross;
            // MirrorForeign copies the values already in the fields, so it must run after the base
            // amounts are set.
            MirrorForeign(header, "NET_AMOUNT", "TAX_AMOUNT", "GROSS_AMOUNT");
            AddLines(post, lines);
            // The lines exist in post.Items only after AddLines, and the collection is indexed
            // from 1.
            for (int i = 1; i <= (int)post.Items.Count; i++)
                MirrorForeign(post.Items.Item(i).Fields, "UNIT_PRICE", "NET_AMOUNT", "TAX_AMOUNT");
            if (!(bool)post.Update()) return "Sage did not post the sales order";
            // The number is read back after Update, because the engine assigns it while posting.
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
        // A null order and a non-numeric number both give false. With a null order, the message
        // shows an empty number.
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
            // Only fields the order gives are overwritten. A blank account, an empty customer
            // order number or a default date leaves the stored value in place.
            rec.Edit();
            if (!string.IsNullOrWhiteSpace(order.SageAccountRef)) rec.Fields.Item("ACCOUNT_REF").Value = order.SageAccountRef;
            if (!string.IsNullOrEmpty(order.OrderNumber)) rec.Fields.Item("CUST_ORDER_NUMBER").Value = order.OrderNumber;
            if (order.OrderDate != default) rec.Fields.Item("ORDER_DATE").Value = order.OrderDate.Date;
            if (order.DespatchDate.HasValue) rec.Fields.Item("DESPATCH_DATE").Value = order.DespatchDate.Value.Date;
            // Totals are recomputed only when lines come with the order. A header-only change
            // keeps the stored totals.
            if (lines.Count > 0)
            {
                var (net, tax, gross) = Totals(lines, order.NetAmount, order.TaxAmount, order.GrossAmount);
                rec.Fields.Item("NET_AMOUNT").Value = net;
                rec.Fields.Item("TAX_AMOUNT").Value = tax;
                rec.Fields.Item("GROSS_AMOUNT").Value = gross;
                MirrorForeign(rec.Fields, "NET_AMOUNT", "TAX_AMOUNT", "GROSS_AMOUNT");
            }
            // The header is saved before the lines are touched, so a refused header leaves the old
            // lines in place.
            if (!(bool)rec.Update()) return $"Sage did not take the change to sales order {orderNumber}";
            if (lines.Count > 0)
            {
                // The old lines are deleted by id, and the new ones are numbered from 1 in the
                // order given.
                DeleteRows(ws, "SopItem", "ITEM_ID", oldLines);
                var number = 1;
                foreach (var line in lines)
                {
                    dynamic item = ws.CreateObject("SopItem");
                    item.AddNew();
                    item.Fields.Item("ORDER_NUMBER").Value = orderNumber;
                    WriteLine(item.Fields, line, number++);
                    MirrorForeign(item.Fields, "UNIT_PRICE", "NET_AMOUNT", "TAX_AMOUNT");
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

    /// <summary>
    /// Works like the sales order, but without the discount check, despatch date, customer order
    /// number or foreign-amount mirroring.
    /// </summary>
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

    /// <summary>
    /// An empty INVOICE table gives 0 and therefore a next number of 1. For example, a highest
    /// number of 1042 gives 1043. Nothing is reserved by this read.
    /// </summary>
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

    /// <summary>
    /// Changes the texts of an invoice's lines (description, text, comment_1, comment_2 of the
    /// line with that item_number); the amounts of an invoice stay as posted.
    /// </summary>
    public bool AmendSalesInvoice(InvoiceAmendRequest request, out AmendInvoiceOutcome outcome, out string error)
    {
        // The outcome is assigned first, so a caller sees the invoice number even when the
        // amendment is refused.
        var result = outcome = new AmendInvoiceOutcome { Invoice = request?.Invoice ?? 0 };
        error = null!;
        if (request == null || request.Invoice <= 0) { error = "The amendment names no invoice."; return false; }

        var changes = new List<(int item, string column, string value)>();
        // Each line is a JObject or is parsed from its string form. A line whose string form is
        // null is read as an empty object, which then fails the item_number check.
        foreach (var raw in request.Lines ?? new List<object>())
        {
            var line = raw as JObject ?? JObject.Parse(Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "{}");
            var item = line.Value<int?>("item_number") ?? 0;
            if (item <= 0) { error = "Every amended line needs its item_number."; return false; }
            // Only keys present with a non-null value are changed, each cut to its column width.
            // An 80-character description, for example, is stored as its first 60 characters.
            foreach (var (key, column, width) in new[] { ("description", "DESCRIPTION", 60), ("text", "TEXT", 255), ("comment_1", "COMMENT_1", 60), ("comment_2", "COMMENT_2", 60) })
                if (line[key] is JValue { Type: not JTokenType.Null } value)
                    changes.Add((item, column, Cut(Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? "", width)));
        }
        var lines = Read("SELECT ITEM_ID, ITEM_NUMBER FROM INVOICE_ITEM WHERE INVOICE_NUMBER = ?",
            r => (id: Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), item: Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture)),
            request.Invoice);
        var report = new List<string>();

        var refusal = SdoWrite(ws =>
        {
            dynamic inv = ws.CreateObject("InvoiceData");
            inv.Fields.Item("INVOICE_NUMBER").Value = request.Invoice;
            // A deleted invoice is reported the same way as a missing one.
            if (!(bool)inv.Find(false) || Convert.ToInt32(inv.Fields.Item("RECORD_DELETED").Value ?? 0) != 0)
                return $"Invoice {request.Invoice} not found";
            var account = Convert.ToString(inv.Fields.Item("ACCOUNT_REF").Value) ?? "";
            // The account is compared ignoring case, and only when the request names one.
            if (!string.IsNullOrWhiteSpace(request.Account) && !string.Equals(account, request.Account.Trim(), StringComparison.OrdinalIgnoreCase))
                return $"Invoice {request.Invoice} is on account {account}, not {request.Account}";
            // Posted is reported back, but it does not stop the texts from being changed.
            result.Posted = Convert.ToInt32(inv.Fields.Item("POSTED_CODE").Value ?? 0) != 0;
            // Every line is checked before any is written, so a refused amendment writes nothing.
            var absent = changes.FirstOrDefault(c => lines.All(l => l.item != c.item)).item;
            if (absent != 0) return $"Invoice {request.Invoice} has no line {absent}";
            foreach (var group in changes.GroupBy(c => c.item))
            {
                // If two lines share an item number, the first one read is amended.
                var id = lines.Where(l => l.item == group.Key).Select(l => (int?)l.id).FirstOrDefault();
                if (id == null) return $"Invoice {request.Invoice} has no line {group.Key}";
                dynamic rec = ws.CreateObject("InvoiceItem");
                rec.Fields.Item("ITEM_ID").Value = id.Value;
                if (!(bool)rec.Find(false)) return $"Invoice {request.Invoice} has no line {group.Key}";
                // Only columns whose stored text differs, compared ordinally, are written. A line
                // with nothing new is not opened for editing at all.
                var changed = group.Where(c => !string.Equals(Convert.ToString(rec.Fields.Item(c.column).Value) ?? "", c.value, StringComparison.Ordinal)).ToList();
                if (changed.Count == 0) continue;
                rec.Edit();
                foreach (var c in changed)
                {
                    rec.Fields.Item(c.column).Value = c.value;
                    report.Add($"line {c.item} {c.column.ToLowerInvariant()} = '{c.value}'");
                }
                rec.Update();
                result.Changed += changed.Count;
            }
            return null;
        }, "amend invoice");

        if (refusal != null)
        {
            error = refusal;
            LastError = $"Invoice {request.Invoice} not amended: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        // When nothing differed, the call still succeeds and reports "Nothing to change.".
        result.NothingToChange = result.Changed == 0;
        result.Report = result.NothingToChange ? "Nothing to change." : string.Join("; ", report);
        _logger?.LogInformation("Amended invoice {Invoice}: {Report}", request.Invoice, result.Report);
        return true;
    }

    /// <summary>
    /// The new scope replaces any scope already open, so mismatches from later writes go to the
    /// newest one.
    /// </summary>
    public LineDiscountScope BeginLineDiscountScope()
    {
        var scope = new LineDiscountScope(this);
        _discountScope = scope;
        return scope;
    }

    /// <summary>
    /// Makes and posts the credit note for an RMA, once: the RMA number is its reference, and a
    /// credit note already made for it is answered as done. resultText is the credit note's
    /// number, or why not.
    /// </summary>
    public bool CreateCreditNoteFromRma(SageInvoice invoice, string rmaNumber, out string resultText, out long transNo)
    {
        // The caller's invoice is changed here: it becomes a credit note keyed by REFERENCE. It is
        // posted to the ledger with no date check and no stock movement.
        invoice.InvoiceType = "SC";
        invoice.Reference = rmaNumber;
        return PostInvoiceDocument(invoice, "REFERENCE", rmaNumber, true, null, null, null, out resultText, out transNo);
    }

    /// <summary>
    /// Unlike PostInvoiceDocument, there is no lookup for an existing document here, and a type
    /// containing "credit" also counts as a credit note. Serials are matched to lines by stock
    /// code.
    /// </summary>
    public string? CreateInvoiceWithSerials(SageInvoice invoice, Dictionary<string, string> serialsByStockCode)
    {
        LastError = "";
        if (invoice == null) { LastError = "Invoice data is required"; return null; }
        var lines = invoice.Items ?? new List<SageInvoiceItem>();
        NoteDiscountMismatches(lines);
        var credit = string.Equals(invoice.InvoiceType, "SC", StringComparison.OrdinalIgnoreCase)
            || (invoice.InvoiceType ?? "").Contains("credit", StringComparison.OrdinalIgnoreCase);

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

    /// <summary>The console's delete: an invoice it names that is not there is refused, not counted as deleted.</summary>
    public bool DeleteInvoiceByNumber(int invoiceNumber)
        => Read("SELECT INVOICE_NUMBER FROM INVOICE WHERE INVOICE_NUMBER = ?", r => r.GetValue(0), invoiceNumber).Count == 0
            ? Refuse($"Invoice {invoiceNumber} not found")
            : DeleteDocument("invoice", "InvoiceData", "InvoiceItem", "INVOICE_ITEM", "INVOICE_NUMBER",
                invoiceNumber.ToString(CultureInfo.InvariantCulture));

    public bool DeletePurchaseOrder(string poNumber)
        => DeleteDocument("purchase order", "PopData", "PopItem", "POP_ITEM", "ORDER_NUMBER", poNumber);

    /// <summary>
    /// Books goods in against a purchase order: one GI movement per line under one GRN number,
    /// the stock raised, and no line delivered beyond what was ordered.
    /// </summary>
    public bool MarkPOItemsDelivered(string poNumber, List<(string stockCode, decimal quantity)> deltas)
        => MoveOrderStock("purchase order", "POP_ITEM", poNumber, deltas, "GI", null, null, null, null);

    /// <summary>
    /// Books goods out against a sales order: one GO movement per line under one GDN number
    /// (its details carry the tracking number and serials), the stock lowered, no line despatched
    /// beyond what was ordered, and the order's despatch date set.
    /// </summary>
    public bool MarkSOItemsDispatched(string soNumber, List<(string stockCode, decimal quantity)> deltas, string? refNumber, string? tracking, string? serialsNote, Dictionary<string, string>? serialsByStockCode, DateTime? despatchDate, DateTime? orderDate)
    {
        // Blank parts are skipped and the rest joined with a space. For example, tracking " TR1 "
        // and no serials note give "TR1".
        var details = string.Join(" ", new[] { tracking, serialsNote }.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));
        return MoveOrderStock("sales order", "SOP_ITEM", soNumber, deltas, "GO", details, serialsByStockCode, despatchDate, refNumber);
    }

    /// <summary>
    /// Invoices a sales order and posts the invoice to the ledger, once: an invoice already made
    /// from the order is answered as done. detail is the invoice number, or why not.
    /// </summary>
    public bool PostSalesOrderToLedger(int orderNumber, out string detail, DateTime? invoiceDate = null, LedgerDateCheck? checker = null, string? closedTo = null)
    {
        LastError = "";
        // Deleted orders are excluded, and null columns read as empty strings.
        var order = Read("SELECT ACCOUNT_REF, CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = ? AND RECORD_DELETED = 0",
            r => (account: r.IsDBNull(0) ? "" : r.GetString(0), customerOrder: r.IsDBNull(1) ? "" : r.GetString(1)), orderNumber).FirstOrDefault();
        // account is null only when no row came back, since a found row always gives a string.
        if (order.account == null)
        {
            detail = LastError = $"Sales order {orderNumber} not found";
            return false;
        }
        // The invoice copies the order's lines in ITEM_NUMBER order and is dated today unless a
        // date is given.
        var invoice = new SageInvoice
        {
            SageAccountRef = order.account,
            InvoiceType = "SI",
            InvoiceDate = (invoiceDate ?? DateTime.Today).Date,
            OrderNumber = orderNumber.ToString(CultureInfo.InvariantCulture),
            CustomerOrderNumber = order.customerOrder,
            Notes = $"Sales order {orderNumber}",
            Items = Read("SELECT STOCK_CODE, DESCRIPTION, QUANTITY, UNIT_PRICE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE, NOMINAL_CODE FROM SOP_ITEM WHERE ORDER_NUMBER = ? ORDER BY ITEM_NUMBER",
                r => new SageInvoiceItem
                {
                    StockCode = r.IsDBNull(0) ? "" : r.GetString(0),
                    Description = r.IsDBNull(1) ? "" : r.GetString(1),
                    Quantity = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2), CultureInfo.InvariantCulture),
                    UnitPrice = r.IsDBNull(3) ? 0m : Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture),
                    NetAmount = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture),
                    TaxAmount = r.IsDBNull(5) ? 0m : Convert.ToDecimal(r.GetValue(5), CultureInfo.InvariantCulture),
                    TaxCode = r.IsDBNull(6) ? "" : r.GetString(6),
                    NominalCode = r.IsDBNull(7) ? "" : r.GetString(7),
                }, orderNumber),
        };
        if (invoice.Items.Count == 0)
        {
            detail = LastError = $"Sales order {orderNumber} has no lines to invoice";
            return false;
        }
        // The key is ORDER_NUMBER, so posting the same order twice returns the first invoice's
        // number.
        return PostInvoiceDocument(invoice, "ORDER_NUMBER", invoice.OrderNumber, true, checker, closedTo, null, out detail, out _);
    }

    /// <summary>
    /// Makes an invoice from the web's data, once per reference (its ORDER_NUMBER), and posts it
    /// to the ledger when updateLedgers. salesNumber is the invoice number, or why not.
    /// </summary>
    public bool PostStandaloneInvoiceFromData(SageInvoice invoice, string reference, string tracking, Dictionary<string, string>? serialsByLine, bool updateLedgers, out string salesNumber, out long transNo, bool autoCorrectStock, decimal autoCorrectMaxQty, LedgerDateCheck? checker, string? closedTo)
    {
        // The caller's invoice is changed: the reference becomes its ORDER_NUMBER, the key used to
        // spot repeats.
        invoice.OrderNumber = reference;
        if (!string.IsNullOrWhiteSpace(tracking))
            invoice.Notes = Cut($"{invoice.Notes} Tracking {tracking.Trim()}".Trim(), 255);
        // Updating the ledgers books the goods out; a shortfall is first counted in up to the
        // auto-correction's cap per line when that is on, else the invoice is refused.
        return PostInvoiceDocument(invoice, "ORDER_NUMBER", reference, updateLedgers, checker, closedTo, serialsByLine, out salesNumber, out transNo,
            updateLedgers ? (autoCorrectStock ? autoCorrectMaxQty : 0m) : null);
    }

    /// <summary>Writes the web's reference onto a sales order as its customer order number.</summary>
    public bool StampSOHeader(string soNumber, string refNumber)
    {
        LastError = "";
        if (!int.TryParse((soNumber ?? "").Trim(), out var orderNumber))
        {
            LastError = $"Sales order number '{soNumber}' is not a number";
            return false;
        }
        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject("SopData");
            rec.Fields.Item("ORDER_NUMBER").Value = orderNumber;
            if (!(bool)rec.Find(false)) return $"Sales order {orderNumber} not found";
            rec.Edit();
            // The reference is trimmed and cut to 30 characters before it is stored.
            rec.Fields.Item("CUST_ORDER_NUMBER").Value = Cut(refNumber.Trim(), 30);
            return (bool)rec.Update() ? null : "Sage did not take the change";
        }, "stamp sales order");
        if (refusal == null) return true;
        LastError = $"Sales order {orderNumber} not stamped: {refusal}";
        _logger?.LogWarning("{Error}", LastError);
        return false;
    }

    /// <summary>
    /// Changes a purchase order's header from the keys given (order_date, sage_account_ref,
    /// net_amount, tax_amount, gross_amount), and replaces its lines when items are given. Other
    /// keys, the order's own number among them, are not written.
    /// </summary>
    public bool UpdatePurchaseOrder(string poNumber, Dictionary<string, object> updates)
    {
        LastError = "";
        if (!int.TryParse((poNumber ?? "").Trim(), out var orderNumber))
        {
            LastError = $"Purchase order number '{poNumber}' is not a number";
            return false;
        }
        // The updates are read as JSON, so keys absent from the dictionary are simply not written.
        var given = JObject.FromObject(updates ?? new Dictionary<string, object>());
        var lines = given["items"] is JArray items ? items.ToObject<List<SageInvoiceItem>>() ?? new() : new List<SageInvoiceItem>();
        // Old line ids are read only when replacement lines are given.
        var oldLines = lines.Count > 0 ? LineIds("POP_ITEM", "ORDER_NUMBER", orderNumber) : new List<int>();
        var account = given.Value<string>("sage_account_ref");

        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject("PopData");
            rec.Fields.Item("ORDER_NUMBER").Value = orderNumber;
            if (!(bool)rec.Find(false)) return $"Purchase order {orderNumber} not found";
            if (!string.IsNullOrWhiteSpace(account))
            {
                var missing = MissingAccount(ws, "PurchaseRecord", account, "Supplier");
                if (missing != null) return missing;
            }
            rec.Edit();
            if (!string.IsNullOrWhiteSpace(account)) rec.Fields.Item("ACCOUNT_REF").Value = account;
            // order_date is written only when the key is present with a value.
            if (given["order_date"] is JValue { Type: not JTokenType.Null } date)
                rec.Fields.Item("ORDER_DATE").Value = date.ToObject<DateTime>().Date;
            foreach (var (key, column) in new[] { ("net_amount", "NET_AMOUNT"), ("tax_amount", "TAX_AMOUNT"), ("gross_amount", "GROSS_AMOUNT") })
                if (given[key] is JValue { Type: not JTokenType.Null } amount)
                    rec.Fields.Item(column).Value = amount.ToObject<decimal>();
            // Without a net_amount key, the header totals are summed from the new lines. Totals
            // does this because it is passed zeros.
            if (lines.Count > 0 && given["net_amount"] == null)
            {
                var (net, tax, gross) = Totals(lines, 0m, 0m, 0m);
                rec.Fields.Item("NET_AMOUNT").Value = net;
                rec.Fields.Item("TAX_AMOUNT").Value = tax;
                rec.Fields.Item("GROSS_AMOUNT").Value = gross;
            }
            if (!(bool)rec.Update()) return "Sage did not take the change";
            // As with sales orders, the lines are replaced only after the header is saved.
            if (lines.Count > 0)
            {
                DeleteRows(ws, "PopItem", "ITEM_ID", oldLines);
                var number = 1;
                foreach (var line in lines)
                {
                    dynamic item = ws.CreateObject("PopItem");
                    item.AddNew();
                    item.Fields.Item("ORDER_NUMBER").Value = orderNumber;
                    WriteLine(item.Fields, line, number++);
                    item.Update();
                }
            }
            return null;
        }, "update purchase order");

        if (refusal != null)
        {
            LastError = $"Purchase order {orderNumber} not updated: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        _logger?.LogInformation("Updated purchase order {OrderNumber}", orderNumber);
        return true;
    }

    /// <summary>The company's discount settings (one row) from a discount_settings queue item.</summary>
    public (bool, string?, string?) ExecuteDiscountSettingsQueueItem(string operation, JObject payload)
    {
        // Only update and upsert are accepted; any other operation is refused before Sage is
        // touched.
        if (operation != "update" && operation != "upsert")
            return (false, $"Unsupported discount_settings operation: {operation}", null);
        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject("DiscountSettings");
            // The first row is edited, or, when there is none, a row with SETTINGS_ID 1 is
            // created. Either way the company keeps a single settings row.
            if ((bool)rec.MoveFirst()) rec.Edit();
            else { rec.AddNew(); rec.Fields.Item("SETTINGS_ID").Value = 1; }
            foreach (var (key, column) in new[] { ("quantity_discounts", "QUANTITY_DISCOUNTS"), ("invoice_discounts", "INVOICE_DISCOUNTS") })
                if (payload[key] is JValue { Type: not JTokenType.Null } flag)
                    rec.Fields.Item(column).Value = flag.ToObject<bool>() ? 1 : 0;
            if (payload["discount_decimals"] is JValue { Type: not JTokenType.Null } places)
            {
                var decimals = places.ToObject<int>();
                // An out-of-range value returns the refusal before Update is called.
                if (decimals < 0 || decimals > 4) return $"discount_decimals must be 0 to 4 (got {decimals})";
                rec.Fields.Item("DISCOUNT_DECIMALS").Value = decimals;
            }
            return (bool)rec.Update() ? null : "Sage did not take the settings";
        }, "discount settings");
        if (refusal != null) LastError = $"Discount settings not written: {refusal}";
        // The first element is success, the second the error, and the third is always null here.
        return (refusal == null, refusal == null ? null : LastError, null);
    }

    /// <summary>
    /// One product's quantity-discount table from a product_discounts queue item: upsert/update
    /// replaces its levels with the payload's, delete removes them.
    /// </summary>
    public (bool, string?, string?) ExecuteProductDiscountsQueueItem(string operation, JObject payload, string? entityCode)
    {
        var table = payload.ToObject<SageProductDiscounts>() ?? new SageProductDiscounts();
        // The payload's stock_code wins, with the queue item's entity code as the fallback.
        var stockCode = string.IsNullOrWhiteSpace(table.StockCode) ? entityCode ?? "" : table.StockCode;
        if (string.IsNullOrWhiteSpace(stockCode))
            return (false, "stock_code required for product_discounts", null);
        if (operation != "delete" && operation != "update" && operation != "upsert" && operation != "insert")
            return (false, $"Unsupported product_discounts operation: {operation}", null);
        // A delete writes no levels, so the old rows are removed and nothing replaces them.
        var levels = operation == "delete" ? new List<SageDiscountLevel>() : table.Levels ?? new List<SageDiscountLevel>();
        // Every level is checked before any write: quantities must not be negative and rates must
        // be from 0 to 100.
        var bad = levels.FirstOrDefault(l => l.Quantity < 0m || l.DiscountRate < 0m || l.DiscountRate > 100m);
        if (bad != null)
            return (false, $"product_discounts {stockCode}: level {bad.Level} has quantity {bad.Quantity} and rate {bad.DiscountRate}", null);
        // The old rows' ids are read before the write, so they can be deleted inside it.
        var oldRows = Read("SELECT DISCOUNT_ID FROM STOCK_DISCOUNT WHERE STOCK_CODE = ?",
            r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), stockCode);

        var refusal = SdoWrite(ws =>
        {
            dynamic product = ws.CreateObject("StockRecord");
            product.Fields.Item("STOCK_CODE").Value = stockCode;
            // An unknown product refuses the write before any old level is deleted.
            if (!(bool)product.Find(false)) return $"Product {stockCode} not found";
            DeleteRows(ws, "StockDiscount", "DISCOUNT_ID", oldRows);
            var level = 1;
            // Levels are renumbered from 1 by ascending quantity, ignoring the payload's own
            // numbers. For example, quantities 50 and 10 become level 1 at 10 and level 2 at 50.
            foreach (var l in levels.OrderBy(l => l.Quantity))
            {
                dynamic rec = ws.CreateObject("StockDiscount");
                rec.AddNew();
                rec.Fields.Item("STOCK_CODE").Value = stockCode;
                rec.Fields.Item("LEVEL").Value = level++;
                rec.Fields.Item("QUANTITY").Value = l.Quantity;
                rec.Fields.Item("DISCOUNT_RATE").Value = l.DiscountRate;
                rec.Update();
            }
            return null;
        }, "product discounts");
        if (refusal != null) LastError = $"Discounts of {stockCode} not written: {refusal}";
        else _logger?.LogInformation("Wrote {Levels} discount levels for {StockCode}", levels.Count, stockCode);
        // On success the third element carries the stock code.
        return (refusal == null, refusal == null ? null : LastError, refusal == null ? stockCode : null);
    }

    // ---- shared by the writes above ----

    /// <summary>
    /// Runs one write on the session. The write returns null when done, else why not; the
    /// engine's own refusal (a locked record, a closed period) comes back the same way, so only a
    /// session that fails or hangs counts against the session's health.
    /// </summary>
    private string? SdoWrite(Func<dynamic, string?> write, string step)
    {
        // Exceptions whose reason mentions "not connected" are not caught here and leave through
        // Sdo. Every other exception from the write becomes its refusal text, exactly like a
        // returned refusal.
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
        // A blank, missing or deleted account each give their own refusal; only an account that is
        // present and live gives null.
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
        // Totals are summed only when all three given totals are zero. For example, lines at net
        // 10 and 20 with tax 2 and 4 give 30, 6 and 36. Any non-zero total means the given three
        // are kept as they are.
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
        // Lines are numbered from 1 in list order, the same numbering WriteLine uses on
        // record-object lines.
        var number = 1;
        foreach (var line in lines)
        {
            dynamic item = post.Items.Add();
            WriteLine(item.Fields, line, number++);
            // A matching serial list goes into COMMENT_1 as "SN: ...", cut to 60 characters. Lines
            // without a stock code get none.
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
        // The net goes through LineNet, which rounds to the even cent. For example, 3 × 1.335 =
        // 4.005 is stored as 4.00.
        fields.Item("NET_AMOUNT").Value = LineNet(line);
        fields.Item("TAX_AMOUNT").Value = line.TaxAmount;
        fields.Item("TAX_CODE").Value = line.TaxCode ?? "";
        fields.Item("NOMINAL_CODE").Value = line.NominalCode ?? "";
        // The discount columns are written only when the line carries them, leaving the engine's
        // values otherwise.
        if (line.FullNet.HasValue) fields.Item("FULL_NET").Value = line.FullNet.Value;
        if (line.DiscountAmount.HasValue) fields.Item("DISCOUNT_AMOUNT").Value = line.DiscountAmount.Value;
        if (line.AddDiscRate.HasValue) fields.Item("ADD_DISC_RATE").Value = line.AddDiscRate.Value;
    }

    /// <summary>
    /// Sets each FOREIGN_ amount of a sales order's header or line to its base amount: the orders
    /// written here are in the company's base currency.
    /// </summary>
    private static void MirrorForeign(dynamic fields, params string[] columns)
    {
        // Each FOREIGN_ column receives the base column's current value, so the base values must
        // be set first.
        foreach (var column in columns)
            fields.Item("FOREIGN_" + column).Value = fields.Item(column).Value;
    }

    private static void WriteInvoiceHeader(dynamic h, SageInvoice invoice, bool credit, List<SageInvoiceItem> lines)
    {
        // Code 2 marks a credit note and 1 an invoice, the same codes PostInvoiceDocument uses to
        // find an existing document.
        h.Item("INVOICE_TYPE_CODE").Value = credit ? 2 : 1;
        h.Item("ACCOUNT_REF").Value = invoice.SageAccountRef;
        h.Item("INVOICE_DATE").Value = invoice.InvoiceDate == default ? DateTime.Today : invoice.InvoiceDate.Date;
        if (invoice.DueDate.HasValue) h.Item("DUE_DATE").Value = invoice.DueDate.Value.Date;
        var (net, tax, gross) = Totals(lines, invoice.NetAmount, invoice.TaxAmount, invoice.GrossAmount);
        // Carriage is added only when the invoice gives neither net nor gross. It adds to net and
        // gross but not to tax. For example, lines at net 100 and tax 20 plus carriage 10 give
        // 110, 20 and 130.
        if (invoice.NetAmount == 0m && invoice.GrossAmount == 0m)
        {
            net += invoice.CarriageNet;
            gross += invoice.CarriageNet;
        }
        h.Item("NET_AMOUNT").Value = net;
        h.Item("TAX_AMOUNT").Value = tax;
        h.Item("GROSS_AMOUNT").Value = gross;
        // The document starts with its whole gross outstanding.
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
        // Empty texts are skipped, so those columns keep whatever the engine fills in.
        foreach (var (column, value) in texts)
            if (!string.IsNullOrEmpty(value)) h.Item(column).Value = value;
    }

    /// <summary>
    /// Makes an invoice or credit note through InvoicePost, unless one of its kind already holds
    /// <paramref name="key"/> in <paramref name="keyColumn"/> (that one is the answer), and posts
    /// it to the ledger when <paramref name="post"/>. result is the document's number, or why not.
    /// </summary>
    private bool PostInvoiceDocument(SageInvoice invoice, string keyColumn, string key, bool post, LedgerDateCheck? checker,
        string? closedTo, Dictionary<string, string>? serials, out string result, out long transNo, decimal? stockCap = null)
    {
        LastError = "";
        transNo = 0;
        // Here only "SC" makes a credit note, and the same flag picks type code 2 for the lookup
        // below.
        var credit = string.Equals(invoice.InvoiceType, "SC", StringComparison.OrdinalIgnoreCase);
        var what = credit ? "Credit note" : "Invoice";
        var date = invoice.InvoiceDate == default ? DateTime.Today : invoice.InvoiceDate.Date;
        // The resolved date is written back, so the header, the ledger posting and the stock
        // movements all share it.
        invoice.InvoiceDate = date;

        // A live document of the same kind already holding the key is the answer. This is what
        // lets a repeated request return the first document instead of making a second one.
        var existing = Read($"SELECT INVOICE_NUMBER FROM INVOICE WHERE {keyColumn} = ? AND INVOICE_TYPE_CODE = ? AND RECORD_DELETED = 0",
            r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), key, credit ? 2 : 1).FirstOrDefault();
        if (existing > 0)
        {
            result = existing.ToString(CultureInfo.InvariantCulture);
            // The transaction number is looked up by invoice number and type; 0 when there is
            // none.
            transNo = Read("SELECT HEADER_NUMBER FROM AUDIT_SPLIT WHERE INV_REF = ? AND TYPE = ?",
                r => Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), result, credit ? "SC" : "SI").FirstOrDefault();
            _logger?.LogInformation("{What} {Number} already holds {Key}; nothing new written", what, existing, key);
            return true;
        }
        // The date is checked after the lookup, so an existing document is still returned even if
        // its period has since closed.
        var denial = checker?.Check(date, closedTo);
        if (denial != null)
        {
            result = LastError = denial;
            return false;
        }

        var lines = invoice.Items ?? new List<SageInvoiceItem>();
        // With stockCap, the stock lines' goods go out (GO) and a shortfall up to the cap is
        // counted in (AI) first; a larger one refuses the invoice before anything is written.
        var outgoing = new List<(string code, decimal qty, decimal shortBy)>();
        if (stockCap.HasValue)
        {
            // Lines with the same stock code are summed, and lines without a code or with quantity
            // 0 or less move no stock.
            foreach (var group in lines.Where(l => !string.IsNullOrEmpty(l.StockCode) && l.Quantity > 0m).GroupBy(l => l.StockCode))
            {
                var held = Read("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = ? AND RECORD_DELETED = 0",
                    r => r.IsDBNull(0) ? 0m : Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture), group.Key);
                if (held.Count == 0) continue; // not a stock item
                var qty = group.Sum(l => l.Quantity);
                // For example, 3 held and 5 invoiced gives a shortfall of 2. A cap of 2 lets it
                // through, while a cap of 1 or 0 refuses the invoice.
                var shortBy = Math.Max(0m, qty - held[0]);
                if (shortBy > stockCap.Value)
                {
                    result = LastError = $"Not enough {group.Key} in stock: {held[0]:0.##} held, {qty:0.##} invoiced" +
                        (stockCap.Value > 0m ? $", more than the {stockCap.Value:0.##} the auto-correction may add" : "");
                    _logger?.LogWarning("{Error}", LastError);
                    return false;
                }
                outgoing.Add((group.Key, qty, shortBy));
            }
        }
        // Discounts are checked only after the stock check, so an invoice refused for stock notes
        // no mismatches.
        NoteDiscountMismatches(lines);
        string? number = null;
        long tran = 0;
        var refusal = SdoWrite(ws =>
        {
            var missing = MissingAccount(ws, "SalesRecord", invoice.SageAccountRef, "Customer");
            if (missing != null) return missing;
            dynamic doc = ws.CreateObject("InvoicePost");
            WriteInvoiceHeader(doc.Header.Fields, invoice, credit, lines);
            AddLines(doc, lines, serials);
            if (!(bool)doc.Update()) return $"Sage did not take the {what.ToLowerInvariant()}";
            number = Convert.ToString(doc.Header.Fields.Item("INVOICE_NUMBER").Value, CultureInfo.InvariantCulture);
            // The ledger is posted inside the same write, once the engine has given the number.
            if (post) tran = PostInvoiceToLedger(ws, doc.Header.Fields, invoice, number!, credit, lines);
            foreach (var (code, qty, shortBy) in outgoing)
            {
                // The adjustment in comes before the goods out, so with 3 held the stock goes 3 to
                // 5 to 0 and never below zero.
                if (shortBy > 0m) BookStock(ws, code, "AI", shortBy, date, "Auto-correct", $"Stock for invoice {number}");
                BookStock(ws, code, "GO", qty, date, number!, $"Invoice {number}");
            }
            return null;
        }, credit ? "credit note" : "invoice");

        if (refusal != null)
        {
            result = LastError = $"{what} for {invoice.SageAccountRef} not made: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        result = number!;
        transNo = tran;
        _logger?.LogInformation("Made {What} {Number} for {Account} ({Key}), ledger transaction {Tran}",
            what, number, invoice.SageAccountRef, key, tran);
        return true;
    }

    /// <summary>One stock movement in STOCK_TRAN and the product's stock moved by it.</summary>
    private static void BookStock(dynamic ws, string stockCode, string type, decimal quantity, DateTime date, string reference, string details)
    {
        // Types ending in "O" move stock out and are stored negative; all others, such as AI, move
        // it in.
        var signed = type.EndsWith("O", StringComparison.Ordinal) ? -quantity : quantity;
        dynamic stock = ws.CreateObject("StockRecord");
        stock.Fields.Item("STOCK_CODE").Value = stockCode;
        // An unknown product is skipped quietly, with neither the stock changed nor a movement
        // written.
        if (!(bool)stock.Find(false)) return;
        stock.Edit();
        stock.Fields.Item("QTY_IN_STOCK").Value = Convert.ToDecimal(stock.Fields.Item("QTY_IN_STOCK").Value ?? 0m, CultureInfo.InvariantCulture) + signed;
        stock.Update();
        dynamic tran = ws.CreateObject("StockTranRecord");
        tran.AddNew();
        tran.Fields.Item("STOCK_CODE").Value = stockCode;
        tran.Fields.Item("TYPE").Value = type;
        tran.Fields.Item("DATE").Value = date;
        tran.Fields.Item("REFERENCE").Value = Cut(reference, 30);
        tran.Fields.Item("DETAILS").Value = Cut(details, 60);
        tran.Fields.Item("QUANTITY").Value = signed;
        // QTY_USED records the quantity for outgoing movements and 0 for incoming ones.
        tran.Fields.Item("QTY_USED").Value = signed < 0m ? quantity : 0m;
        tran.Fields.Item("COST_PRICE").Value = stock.Fields.Item("COST_PRICE").Value ?? 0m;
        tran.Fields.Item("SALES_PRICE").Value = stock.Fields.Item("SALES_PRICE").Value ?? 0m;
        tran.Update();
    }

    /// <summary>
    /// Posts an invoice or credit note just made to the ledger: one SI or SC transaction with a
    /// split per line (and one for carriage), which moves the customer's balance by its gross, and
    /// the document marked posted. Gives the transaction number.
    /// </summary>
    private static long PostInvoiceToLedger(dynamic ws, dynamic header, SageInvoice invoice, string number, bool credit, List<SageInvoiceItem> lines)
    {
        var type = credit ? "SC" : "SI";
        // The gross is taken from the header as it was written, carriage included.
        var gross = Convert.ToDecimal(header.Item("GROSS_AMOUNT").Value ?? 0m, CultureInfo.InvariantCulture);
        dynamic tran = ws.CreateObject("TransactionPost");
        dynamic h = tran.Header.Fields;
        h.Item("TYPE").Value = type;
        h.Item("ACCOUNT_REF").Value = invoice.SageAccountRef;
        h.Item("DATE").Value = invoice.InvoiceDate;
        h.Item("DETAILS").Value = Cut(string.IsNullOrWhiteSpace(invoice.Notes) ? $"{type} {number}" : invoice.Notes, 60);
        h.Item("NET_AMOUNT").Value = header.Item("NET_AMOUNT").Value;
        h.Item("TAX_AMOUNT").Value = header.Item("TAX_AMOUNT").Value;
        h.Item("GROSS_AMOUNT").Value = gross;
        // Each line becomes one split carrying its own net and tax, and a blank nominal code falls
        // back to 4000.
        var splits = lines.Select(l => (nominal: string.IsNullOrWhiteSpace(l.NominalCode) ? "4000" : l.NominalCode, details: l.Description ?? "",
            tax: l.TaxCode ?? "", net: LineNet(l), vat: l.TaxAmount)).ToList();
        // Carriage gets a split of its own with no tax code and no tax, and a blank carriage code
        // falls back to 4905.
        if (invoice.CarriageNet != 0m)
            splits.Add((string.IsNullOrWhiteSpace(invoice.CarriageNominalCode) ? "4905" : invoice.CarriageNominalCode, "Carriage", "", invoice.CarriageNet, 0m));
        foreach (var split in splits)
        {
            dynamic item = tran.Items.Add();
            item.Fields.Item("TYPE").Value = type;
            item.Fields.Item("ACCOUNT_REF").Value = invoice.SageAccountRef;
            item.Fields.Item("NOMINAL_CODE").Value = split.nominal;
            item.Fields.Item("DATE").Value = invoice.InvoiceDate;
            item.Fields.Item("DETAILS").Value = Cut(split.details, 60);
            item.Fields.Item("INV_REF").Value = number;
            item.Fields.Item("TAX_CODE").Value = split.tax;
            item.Fields.Item("NET_AMOUNT").Value = split.net;
            item.Fields.Item("TAX_AMOUNT").Value = split.vat;
        }
        tran.Update();
        // The transaction number exists only after Update.
        var tranNo = Convert.ToInt64(tran.Header.Fields.Item("TRAN_NUMBER").Value, CultureInfo.InvariantCulture);

        dynamic doc = ws.CreateObject("InvoiceData");
        doc.Fields.Item("INVOICE_NUMBER").Value = Convert.ToInt32(number, CultureInfo.InvariantCulture);
        // The document is marked as posted only if it can be found again; the transaction number
        // is returned either way.
        if ((bool)doc.Find(false))
        {
            doc.Edit();
            doc.Fields.Item("POSTED_CODE").Value = 1;
            doc.Update();
        }
        return tranNo;
    }

    /// <summary>
    /// The goods movements of a despatch (GO) or a delivery (GI) against an order. The order's
    /// reference on each movement (SO n, PO n) is what later despatches and deliveries count.
    /// </summary>
    private bool MoveOrderStock(string what, string itemTable, string number, List<(string stockCode, decimal quantity)> deltas,
        string type, string? details, Dictionary<string, string>? serials, DateTime? date, string? refNumber)
    {
        LastError = "";
        if (!int.TryParse((number ?? "").Trim(), out var orderNumber))
        {
            LastError = $"The {what} number '{number}' is not a number";
            return false;
        }
        var goodsIn = type == "GI";
        // The reference, for example "SO 123" or "PO 45", is what the "moved" query below matches
        // on.
        var reference = (goodsIn ? "PO " : "SO ") + orderNumber.ToString(CultureInfo.InvariantCulture);
        // Quantities ordered are summed per stock code across all of the order's lines, with codes
        // matched ignoring case.
        var ordered = Read($"SELECT STOCK_CODE, SUM(QUANTITY) FROM {itemTable} WHERE ORDER_NUMBER = ? GROUP BY STOCK_CODE",
            r => (code: r.IsDBNull(0) ? "" : r.GetString(0), qty: Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture)), orderNumber)
            .ToDictionary(r => r.code, r => r.qty, StringComparer.OrdinalIgnoreCase);
        // Outgoing movements are stored negative, so the absolute value gives the quantity already
        // moved.
        var moved = Read("SELECT STOCK_CODE, SUM(QUANTITY) FROM STOCK_TRAN WHERE TYPE = ? AND REFERENCE = ? AND RECORD_DELETED = 0 GROUP BY STOCK_CODE",
            r => (code: r.GetString(0), qty: Math.Abs(Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture))), type, reference)
            .ToDictionary(r => r.code, r => r.qty, StringComparer.OrdinalIgnoreCase);
        string? problem = ordered.Count == 0 ? $"{char.ToUpperInvariant(what[0])}{what[1..]} {orderNumber} not found or has no lines" : null;
        // The first problem stops the checks. For example, 10 ordered and 6 already moved leave 4,
        // so a delta of 5 is refused.
        foreach (var group in deltas.GroupBy(d => d.stockCode, StringComparer.OrdinalIgnoreCase))
        {
            if (problem != null) break;
            var qty = group.Sum(d => d.quantity);
            if (!ordered.TryGetValue(group.Key, out var onOrder))
                problem = $"{group.Key} is not on {what} {orderNumber}";
            else if (group.Any(d => d.quantity <= 0m))
                problem = $"{group.Key}: a quantity must be above 0";
            else if (qty > onOrder - moved.GetValueOrDefault(group.Key))
                problem = $"{group.Key}: {qty} is more than the {onOrder - moved.GetValueOrDefault(group.Key)} left on {what} {orderNumber}";
        }
        if (problem != null)
        {
            LastError = problem;
            _logger?.LogWarning("Stock not moved for {What} {Number}: {Error}", what, orderNumber, problem);
            return false;
        }
        var noteColumn = goodsIn ? "GRN_NUMBER" : "GDN_NUMBER";
        // The note number is one above the highest in STOCK_TRAN. It is read once before the write
        // and shared by every movement of this call.
        var note = Read($"SELECT COALESCE(MAX({noteColumn}), 0) + 1 FROM STOCK_TRAN",
            r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)).First();
        var day = (date ?? DateTime.Today).Date;

        var refusal = SdoWrite(ws =>
        {
            // The deltas are applied as given, ungrouped, so a code listed twice gets two
            // movements.
            foreach (var (stockCode, quantity) in deltas)
            {
                dynamic stock = ws.CreateObject("StockRecord");
                stock.Fields.Item("STOCK_CODE").Value = stockCode;
                if (!(bool)stock.Find(false)) return $"Product {stockCode} not found";
                stock.Edit();
                var level = Convert.ToDecimal(stock.Fields.Item("QTY_IN_STOCK").Value ?? 0m, CultureInfo.InvariantCulture);
                stock.Fields.Item("QTY_IN_STOCK").Value = level + (goodsIn ? quantity : -quantity);
                stock.Update();

                // A matching serial list is appended to the details as "SN: ...".
                var text = serials != null && serials.TryGetValue(stockCode, out var sn) && !string.IsNullOrWhiteSpace(sn)
                    ? $"{details} SN: {sn.Trim()}".Trim() : details;
                dynamic tran = ws.CreateObject("StockTranRecord");
                tran.AddNew();
                tran.Fields.Item("STOCK_CODE").Value = stockCode;
                tran.Fields.Item("TYPE").Value = type;
                tran.Fields.Item("DATE").Value = day;
                tran.Fields.Item("REFERENCE").Value = reference;
                tran.Fields.Item("REFERENCE_NUMERIC").Value = orderNumber;
                // With no details, the movement describes itself by its note, for example "GDN
                // 57", cut to 60 characters.
                tran.Fields.Item("DETAILS").Value = Cut(string.IsNullOrEmpty(text) ? $"{(goodsIn ? "GRN" : "GDN")} {note}" : text, 60);
                tran.Fields.Item("QUANTITY").Value = goodsIn ? quantity : -quantity;
                tran.Fields.Item("QTY_USED").Value = goodsIn ? 0m : quantity;
                tran.Fields.Item("COST_PRICE").Value = stock.Fields.Item("COST_PRICE").Value ?? 0m;
                tran.Fields.Item("SALES_PRICE").Value = stock.Fields.Item("SALES_PRICE").Value ?? 0m;
                tran.Fields.Item(noteColumn).Value = note;
                tran.Update();
            }
            // A despatch also dates the sales order, and it stamps the web reference only when the
            // customer order number is still blank.
            if (!goodsIn)
            {
                dynamic order = ws.CreateObject("SopData");
                order.Fields.Item("ORDER_NUMBER").Value = orderNumber;
                if ((bool)order.Find(false))
                {
                    order.Edit();
                    order.Fields.Item("DESPATCH_DATE").Value = day;
                    if (!string.IsNullOrWhiteSpace(refNumber) && string.IsNullOrWhiteSpace(Convert.ToString(order.Fields.Item("CUST_ORDER_NUMBER").Value)))
                        order.Fields.Item("CUST_ORDER_NUMBER").Value = Cut(refNumber!.Trim(), 30);
                    order.Update();
                }
            }
            return null;
        }, goodsIn ? "purchase order delivery" : "sales order despatch");

        if (refusal != null)
        {
            LastError = $"Stock not moved for {what} {orderNumber}: {refusal}";
            _logger?.LogWarning("{Error}", LastError);
            return false;
        }
        _logger?.LogInformation("Booked {Kind} {Note} for {What} {Number}: {Lines} lines",
            goodsIn ? "GRN" : "GDN", note, what, orderNumber, deltas.Count);
        return true;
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
        // Line ids are read before the write, so the lines can be deleted inside it.
        var lines = LineIds(itemTable, keyColumn, key);
        var gone = false;
        var refusal = SdoWrite(ws =>
        {
            dynamic rec = ws.CreateObject(headerObject);
            rec.Fields.Item(keyColumn).Value = key;
            // A document that is not there is reported as success, and the log says nothing was
            // deleted.
            if (!(bool)rec.Find(false)) { gone = true; return null; }
            // Only invoices are checked for posting; orders are deleted whatever their state.
            if (headerObject == "InvoiceData" && Convert.ToInt32(rec.Fields.Item("POSTED_CODE").Value ?? 0) != 0)
                return $"{char.ToUpperInvariant(what[0])}{what[1..]} {key} is posted to the ledger";
            // The header is held first, so a document another user has open keeps its lines too.
            rec.Edit();
            DeleteRows(ws, itemObject, "ITEM_ID", lines);
            // The header is deleted only after all its lines.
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
            // Ids that no longer resolve are skipped, so deleting is unaffected by lines already
            // gone.
            if ((bool)rec.Find(false)) rec.Delete();
        }
    }

    /// <summary>
    /// Text longer than the limit is cut to its first length characters.
    /// </summary>
    private static string Cut(string text, int length) => text.Length <= length ? text : text.Substring(0, length);

    /// <summary>
    /// With a scope open, notes each line whose expected discount differs from the one the
    /// company's quantity-discount table gives at that quantity.
    /// </summary>
    private void NoteDiscountMismatches(List<SageInvoiceItem> lines)
    {
        var scope = _discountScope;
        // Nothing is read unless a scope is open and some line with a stock code states an
        // expected rate.
        if (scope == null || !lines.Any(l => l.DiscountRateExpected.HasValue && !string.IsNullOrEmpty(l.StockCode))) return;
        try
        {
            // When quantity discounts are off, every expected rate is compared against 0.
            var tablesOn = Read("SELECT QUANTITY_DISCOUNTS FROM DISCOUNT_SETTINGS",
                r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)).FirstOrDefault() != 0;
            foreach (var line in lines.Where(l => l.DiscountRateExpected.HasValue && !string.IsNullOrEmpty(l.StockCode)))
            {
                // The rate is that of the highest quantity break at or below the line's quantity,
                // or 0 when there is none. For example, breaks at 10 for 5% and 50 for 10% give 5%
                // at quantity 30.
                var rate = tablesOn
                    ? Read("SELECT DISCOUNT_RATE FROM STOCK_DISCOUNT WHERE STOCK_CODE = ? AND QUANTITY <= ? ORDER BY QUANTITY DESC",
                        r => Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture), line.StockCode, (double)line.Quantity).FirstOrDefault()
                    : 0m;
                // Differences under 0.005 are ignored. An expected 5.004 against 5 is not noted.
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
            // A failed check is only logged and never stops the write that called it.
            _logger?.LogWarning("Line discounts not checked: {Error}", ex.Message);
        }
    }
}
