/*
 * Runs the service's command-line probes, write tests and one-shot repairs against the company and
 * returns each as report text. Every mode builds a ProbeReport and runs its work as Steps: a
 * lambda that returns text is logged OK, and one that throws is logged FAILED. Finish then appends
 * the outcome line. Steps pass results on by assigning captured locals, and a step's bool decides
 * whether the steps that depend on it run. Write methods' bool results become exceptions through
 * Checked, which carries LastError. The write tests use the first customer and product the reads
 * return, build TEST-PROBE orders and lines, and mostly delete their test order at the end.
 * Repairs go through RunFix and write only when apply is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The probes and one-shot fixes of the service's command-line modes, and the nested types the
// write side shares.
public partial class SageSdoService
{
    /// <summary>
    /// Backfills with apply fixed to true, so unlike RunFix there is no dry run: every listed
    /// invoice without a name is written at once.
    /// </summary>
    public string BackfillInvoiceNames(List<int> invoiceNumbers)
        => NameBackfillReport("invoice", "INVOICE", "InvoiceData", "INVOICE_NUMBER", invoiceNumbers, true);

    /// <summary>
    /// Same backfill on sales orders, keyed by ORDER_NUMBER through the SopData object, again
    /// always applying.
    /// </summary>
    public string BackfillSalesOrderNames(List<int> orderNumbers)
        => NameBackfillReport("sales order", "SALES_ORDER", "SopData", "ORDER_NUMBER", orderNumbers, true);

    /// <summary>
    /// Runs the nominal and tax repair of one order with apply true; RunFix is the route that
    /// allows a dry run.
    /// </summary>
    public string FixOrderNominalAndTax(int orderNumber) => OrderFixReport(orderNumber, true);

    /// <summary>
    /// Reads, writing nothing, whether a sales order can be closed against an invoice: each stock
    /// code's ordered, despatched (GO movements of "SO n") and invoiced quantity, the invoiced one
    /// from the order's invoices (their ORDER_NUMBER is the order's number, or its customer order
    /// number, on the same account).
    /// </summary>
    public string ProbeCloseSalesOrder(int orderNumber, int invoiceNumber)
    {
        var report = new ProbeReport($"Close probe of sales order {orderNumber} with invoice {invoiceNumber}", CompanyName);
        // order stays null until the step's lambda assigns it, and the early return below ensures
        // it is set for the rest of the method.
        SageSalesOrder? order = null;
        if (!report.Step("order", () => (order = ReadOneSalesOrder(orderNumber)) == null
                ? throw new InvalidOperationException($"Sales order {orderNumber} not found")
                : $"account {order.SageAccountRef}, customer order number '{order.OrderNumber}', {order.Items.Count} line(s)"))
            return report.Finish($"Sales order {orderNumber} cannot be closed: it was not read");
        // fromOrder falls back to the order's own number when the customer order number is empty,
        // so both invoice match tests still have a value. Example: order 42 with customer order
        // number 'PO-7' accepts invoices whose ORDER_NUMBER is '42' or 'PO-7'.
        var number = orderNumber.ToString(CultureInfo.InvariantCulture);
        var fromOrder = order!.OrderNumber.Length > 0 ? order.OrderNumber : number;

        // belongs is false when the invoice is missing, is on another account, or carries neither
        // reference. The quantity step still runs so the per-line picture is reported either way;
        // only the final outcome uses belongs.
        var belongs = report.Step("invoice", () =>
        {
            // Only a non-deleted row with INVOICE_TYPE_CODE 1 counts. POSTED_CODE is read as
            // posted when non-zero, and it is only shown, never required.
            var invoice = Read("SELECT ACCOUNT_REF, ORDER_NUMBER, POSTED_CODE FROM INVOICE WHERE INVOICE_NUMBER = ? AND INVOICE_TYPE_CODE = 1 AND RECORD_DELETED = 0",
                r => (account: r.IsDBNull(0) ? "" : r.GetString(0), order: r.IsDBNull(1) ? "" : r.GetString(1), posted: !r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2), CultureInfo.InvariantCulture) != 0),
                invoiceNumber);
            if (invoice.Count == 0) throw new InvalidOperationException($"Invoice {invoiceNumber} not found");
            var (account, reference, posted) = invoice[0];
            // The account comparison ignores case, but the reference comparison is exact.
            if (!string.Equals(account, order.SageAccountRef, StringComparison.OrdinalIgnoreCase) || (reference != number && reference != fromOrder))
                throw new InvalidOperationException($"Invoice {invoiceNumber} is for '{reference}' on account {account}, not from sales order {orderNumber}");
            return $"from sales order {orderNumber} ('{reference}'), {(posted ? "posted" : "not posted")}";
        });

        // Both lookups start empty, and the per-line loop below only runs when the quantities step
        // passed.
        var despatched = new Dictionary<string, decimal>();
        var invoiced = new Dictionary<string, decimal>();
        var read = report.Step("quantities", () =>
        {
            // Movements are summed per stock code, and the absolute value of each sum is kept, so
            // the sign stored on a GO movement does not matter. The reference matched is 'SO '
            // plus the order number, e.g. 'SO 42'.
            despatched = Read("SELECT STOCK_CODE, SUM(QUANTITY) FROM STOCK_TRAN WHERE TYPE = ? AND REFERENCE = ? AND RECORD_DELETED = 0 GROUP BY STOCK_CODE",
                r => (code: r.GetString(0), qty: Math.Abs(Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture))), "GO", "SO " + number)
                .ToDictionary(r => r.code, r => r.qty, StringComparer.OrdinalIgnoreCase);
            // Invoiced quantities are summed across every non-deleted type-1 invoice of the same
            // account whose ORDER_NUMBER is either form of the order's reference, not only the
            // invoice given. A null stock code is keyed as empty text.
            invoiced = Read("SELECT STOCK_CODE, SUM(QUANTITY) FROM INVOICE_ITEM WHERE INVOICE_NUMBER IN (SELECT INVOICE_NUMBER FROM INVOICE " +
                    "WHERE ACCOUNT_REF = ? AND INVOICE_TYPE_CODE = 1 AND RECORD_DELETED = 0 AND (ORDER_NUMBER = ? OR ORDER_NUMBER = ?)) GROUP BY STOCK_CODE",
                r => (code: r.IsDBNull(0) ? "" : r.GetString(0), qty: Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture)), order.SageAccountRef, number, fromOrder)
                .ToDictionary(r => r.code, r => r.qty, StringComparer.OrdinalIgnoreCase);
            return $"despatched from the GO movements of 'SO {number}', invoiced from the invoices for '{fromOrder}'";
        });
        // open counts stock codes, not order lines: lines sharing a code are grouped
        // case-insensitively, matching the dictionaries' comparer.
        var open = 0;
        if (read)
            foreach (var line in order.Items.GroupBy(l => l.StockCode, StringComparer.OrdinalIgnoreCase))
            {
                var ordered = line.Sum(l => l.Quantity);
                // Over-despatch or over-invoicing is clamped to zero instead of going negative.
                // Example: ordered 5, despatched 3, invoiced 6 gives 2 to despatch and 0 to
                // invoice, so the code still counts as open.
                var toDespatch = Math.Max(0m, ordered - despatched.GetValueOrDefault(line.Key));
                var toInvoice = Math.Max(0m, ordered - invoiced.GetValueOrDefault(line.Key));
                if (toDespatch > 0m || toInvoice > 0m) open++;
                report.Ok(line.Key, $"ordered {ordered:0.##}, despatched {despatched.GetValueOrDefault(line.Key):0.##}, invoiced {invoiced.GetValueOrDefault(line.Key):0.##}; " +
                    $"open: {toDespatch:0.##} to despatch, {toInvoice:0.##} to invoice");
            }

        // A failed invoice or quantity step overrides the count: the order is reported as not
        // closable even when every line looks complete.
        if (!belongs || !read) return report.Finish($"Sales order {orderNumber} cannot be closed against invoice {invoiceNumber}");
        return report.Finish(open == 0
            ? $"Sales order {orderNumber} can be closed: every line is despatched and invoiced"
            : $"Sales order {orderNumber} cannot be closed yet: {open} line(s) still open");
    }

    /// <summary>
    /// Makes, writing nothing, each record and posting object the writes use and counts its
    /// fields; a posting object is never updated, so nothing it holds is posted.
    /// </summary>
    public string ProbeV34WritePaths()
    {
        // _config.SageVersion only labels the report.
        var report = new ProbeReport($"SDO write-path probe (v{_config.SageVersion})", CompanyName);
        // Each object is its own step, so one that cannot be created fails alone and the rest are
        // still tried.
        foreach (var name in WriteObjectNames)
            report.Step(name, () => Sdo(ws =>
            {
                dynamic created = ws.CreateObject(name);
                // Names ending in 'Post' are the posting objects, which expose Header and Items;
                // Items.Add() adds one blank item purely so its Fields can be counted.
                return name.EndsWith("Post", StringComparison.Ordinal)
                    ? $"created, header {(int)created.Header.Fields.Count} fields, item {(int)created.Items.Add().Fields.Count} fields"
                    : $"created, {(int)created.Fields.Count} fields";
            }, "probe " + name));
        return report.Finish();
    }

    /// <summary>
    /// Runs a repair of AvailableFixes on the numbers its usage names (--orders or --invoices).
    /// Without apply it reports what it would change and writes nothing.
    /// </summary>
    public string RunFix(string fixName, Dictionary<string, string> args, bool apply)
    {
        // Fix names match case-insensitively, but the switch below uses fix.Name, so a name typed
        // in any case still reaches its branch.
        var fix = AvailableFixes.FirstOrDefault(f => string.Equals(f.Name, fixName, StringComparison.OrdinalIgnoreCase));
        if (fix == null) return $"Unknown fix '{fixName}'. Run --fix list to see the fixes there are.";
        // Only invoice-names reads --invoices; the other two repairs read --orders, as their Usage
        // texts say.
        var key = fix.Name == "invoice-names" ? "invoices" : "orders";
        // Parsing is lenient: blanks, non-numbers, zero and negatives are dropped. Example: '12,
        // x,0,15' gives [12, 15]; a missing argument gives an empty list and the usage message.
        var numbers = (args.TryGetValue(key, out var given) ? given : "").Split(',')
            .Select(s => int.TryParse(s.Trim(), out var n) ? n : 0).Where(n => n > 0).ToList();
        if (numbers.Count == 0) return $"Fix {fix.Name} needs the numbers to repair: {fix.Usage}. Run --fix list to see the fixes there are.";
        // Any name not matched by the first two branches is order-nominal-tax, run once per order
        // with a blank line between the reports. Repeated numbers are not removed, so a number
        // given twice is repaired twice.
        return fix.Name switch
        {
            "so-names" => NameBackfillReport("sales order", "SALES_ORDER", "SopData", "ORDER_NUMBER", numbers, apply),
            "invoice-names" => NameBackfillReport("invoice", "INVOICE", "InvoiceData", "INVOICE_NUMBER", numbers, apply),
            _ => string.Join(Environment.NewLine + Environment.NewLine, numbers.Select(n => OrderFixReport(n, apply))),
        };
    }

    /// <summary>
    /// On the newest sales order: the customer order number changed through the order update,
    /// read back, then the original put back and read back.
    /// </summary>
    public string TestHeaderEdit()
    {
        // NewestSalesOrderNumber(false) gives 0 when there is no order, which finds nothing and
        // fails this step.
        var report = new ProbeReport("Sales order header edit test", CompanyName);
        SageSalesOrder? order = null;
        if (!report.Step("newest order", () => (order = ReadOneSalesOrder(NewestSalesOrderNumber(false))) == null
                ? throw new InvalidOperationException("There is no sales order")
                : $"order {order.SageOrderNumber}, customer order number '{order.OrderNumber}'"))
            return report.Finish();
        // number is the integer key the read-back checks query by; original holds the customer
        // order number to put back.
        var number = int.Parse(order!.SageOrderNumber, CultureInfo.InvariantCulture);
        var original = order.OrderNumber;
        // Without lines the order update changes the header alone.
        order.Items = new List<SageInvoiceItem>();
        order.OrderNumber = TestReference;
        // Each step runs even when the one before failed, so a failed change is still followed by
        // the read-back and the restore attempt.
        report.Step("change", () => Checked(UpdateSalesOrderFull(order), $"customer order number set to '{TestReference}'"));
        report.Step("read back", () => CustOrderNumberCheck(number, TestReference));
        // The order update leaves an empty number unwritten, so an empty original goes back through the stamp.
        order.OrderNumber = original;
        report.Step("restore", () => Checked(original.Length > 0 ? UpdateSalesOrderFull(order) : StampSOHeader(order.SageOrderNumber, ""),
            $"customer order number set back to '{original}'"));
        report.Step("read back original", () => CustOrderNumberCheck(number, original));
        return report.Finish();
    }

    /// <summary>
    /// The serial stamp of TestSalesOrderSerialComment on an order already posted to the ledger
    /// (an order whose number a posted invoice carries, as PostSalesOrderToLedger makes it).
    /// </summary>
    public string TestPostedOrderCommentEdit()
    {
        var report = new ProbeReport("Posted sales order line comment test", CompanyName);
        // number is set inside the step; 0 means no candidate was found.
        var number = 0;
        if (!report.Step("posted order", () =>
            {
                // Candidates are the ORDER_NUMBER texts of posted, non-deleted type-1 invoices
                // that parse as positive integers, tried from highest down. FirstOrDefault stops
                // at the first whose order reads back with at least one line, so ReadOneSalesOrder
                // runs only as far as needed.
                number = Read("SELECT ORDER_NUMBER FROM INVOICE WHERE POSTED_CODE = 1 AND INVOICE_TYPE_CODE = 1 AND RECORD_DELETED = 0",
                        r => int.TryParse(r.IsDBNull(0) ? "" : r.GetString(0), out var n) ? n : 0)
                    .Where(n => n > 0).OrderByDescending(n => n)
                    .FirstOrDefault(n => ReadOneSalesOrder(n)?.Items.Count > 0);
                // Finding nothing does not fail the step: it reports 'none', and the next line
                // ends the report.
                return number > 0 ? $"order {number}" : "none";
            }))
            return report.Finish();
        if (number == 0) return report.Finish("No sales order with lines is posted to the ledger; nothing edited");
        // StampLineComments returns false when any stamp was refused. A true result with failed
        // read-back or restore steps still adds their count to the outcome.
        return report.Finish(StampLineComments(report, number)
            ? $"The engine allowed the line comment edit on posted sales order {number}" + (report.Failed > 0 ? $"; {report.Failed} step(s) failed" : "")
            : $"The engine refused the line comment edit on posted sales order {number}");
    }

    /// <summary>
    /// Locks the order in this session, shows that a second session (logged in as the fallback
    /// user when the configured one is held here) is refused the edit, then releases the lock and
    /// makes and undoes the same edit from the second session.
    /// </summary>
    public string TestRecordLocking(string orderNumber)
    {
        var report = new ProbeReport($"Record locking test on sales order {orderNumber}", CompanyName);
        // orderNumber may be null; its trimmed text must parse as an integer before anything is
        // read.
        if (!int.TryParse((orderNumber ?? "").Trim(), out var number))
        {
            report.Fail("order", $"Sales order number '{orderNumber}' is not a number");
            return report.Finish();
        }
        string? original = null;
        // original is null only when the order is not found; an order with no customer order
        // number yields empty text and passes.
        if (!report.Step("order", () => (original = ReadOneSalesOrder(number)?.OrderNumber) == null
                ? throw new InvalidOperationException($"Sales order {number} not found")
                : $"customer order number '{original}'"))
            return report.Finish();

        // A second service on the same configuration and logger plays the other user; using
        // disposes it when the method returns, after every step has run.
        using var second = new SageSdoService(_config, _logger);
        if (!report.Step("second workspace", () => second.Checked(second.Connect(), $"logged in as {second.ConnectedAsUser}")))
            return report.Finish();
        // held keeps the record object in its edit state across steps. It stays null when the lock
        // step fails, which skips the locked-edit and release steps.
        dynamic? held = null;
        report.Step("lock", () =>
        {
            // The record is found by ORDER_NUMBER and put into edit; returning it out of Sdo keeps
            // that edit open in the first workspace.
            held = Sdo(ws =>
            {
                dynamic rec = ws.CreateObject("SopData");
                rec.Fields.Item("ORDER_NUMBER").Value = number;
                return (bool)rec.Find(false) && (bool)rec.Edit() ? rec : throw new InvalidOperationException($"Sales order {number} not held");
            }, "lock sales order");
            return $"order {number} held for edit in the first workspace";
        });
        if (held != null)
        {
            // Here success means refusal: the step passes only when the second workspace's stamp
            // returns false, and its LastError is reported as the reason.
            report.Step("edit while locked", () => second.StampSOHeader(orderNumber, TestReference)
                ? throw new InvalidOperationException($"The second workspace changed order {number} while it was locked")
                : $"refused: {second.LastError}");
            // Update with nothing changed ends the edit and frees the record.
            report.Step("release", () => Sdo(_ => (bool)held.Update(), "release sales order") ? "lock released" : throw new InvalidOperationException("The edit did not end"));
        }
        // These steps run whether or not the lock was taken, so the edit and the undo from the
        // second workspace are always tried.
        report.Step("edit after release", () => second.Checked(second.StampSOHeader(orderNumber, TestReference), $"customer order number set to '{TestReference}'"));
        report.Step("read back", () => CustOrderNumberCheck(number, TestReference));
        // The undo goes through the same stamp from the second workspace, writing back the value
        // read at the start.
        report.Step("undo", () => second.Checked(second.StampSOHeader(orderNumber, original!), $"customer order number set back to '{original}'"));
        report.Step("read back original", () => CustOrderNumberCheck(number, original!));
        return report.Finish();
    }

    /// <summary>
    /// On the newest sales order with lines: a serial number stamped into each line's comment as
    /// the despatch write stamps it ("SN: ..."), read back, then each original comment put back.
    /// </summary>
    public string TestSalesOrderSerialComment()
    {
        var report = new ProbeReport("Sales order line comment test", CompanyName);
        var number = 0;
        // NewestSalesOrderNumber(true) gives 0 when no order has lines, and this step turns that
        // into a failure.
        if (!report.Step("newest order with lines", () => (number = NewestSalesOrderNumber(true)) > 0
                ? $"order {number}"
                : throw new InvalidOperationException("No sales order has lines")))
            return report.Finish();
        // The returned flag is not needed here: refused stamps already show as FAILED steps, and
        // the count outcome reflects them.
        StampLineComments(report, number);
        return report.Finish();
    }

    // ---- shared by the probes and repairs above ----

    /// <summary>The record and posting objects the writes create, in the order --probe-sdo makes them.</summary>
    private static readonly string[] WriteObjectNames =
    {
        "SalesRecord", "PurchaseRecord", "StockRecord", "StockTranRecord", "NominalRecord", "BankRecord", "PriceRecord",
        "PriceListRecord", "UsageData", "SopData", "SopItem", "PopData", "PopItem", "InvoiceData", "InvoiceItem",
        "DiscountSettings", "StockDiscount", "SopPost", "PopPost", "InvoicePost", "TransactionPost",
    };

    /// <summary>A sales order that is not deleted, with its lines; null when there is none.</summary>
    private SageSalesOrder? ReadOneSalesOrder(int orderNumber)
    {
        // Columns<SageSalesOrder>(SalesOrderColumns) maps each row. FirstOrDefault gives null for
        // a missing or deleted order, and lines are read only for an order that was found.
        var order = Read("SELECT * FROM SALES_ORDER WHERE ORDER_NUMBER = ? AND RECORD_DELETED = 0",
            Columns<SageSalesOrder>(SalesOrderColumns), orderNumber).FirstOrDefault();
        // ReadLines' result is looked up by the order number; an order with no entry gets an empty
        // list, never null.
        if (order != null)
            order.Items = ReadLines("SELECT * FROM SOP_ITEM WHERE ORDER_NUMBER = ? ORDER BY ITEM_NUMBER", "ORDER_NUMBER", new object?[] { orderNumber })
                .TryGetValue(orderNumber, out var lines) ? lines : new List<SageInvoiceItem>();
        return order;
    }

    /// <summary>The highest sales order number not deleted (with lines when withLines), else 0.</summary>
    private int NewestSalesOrderNumber(bool withLines)
        => Read("SELECT MAX(ORDER_NUMBER) FROM SALES_ORDER WHERE RECORD_DELETED = 0"
                + (withLines ? " AND ORDER_NUMBER IN (SELECT ORDER_NUMBER FROM SOP_ITEM)" : ""),
            r => r.IsDBNull(0) ? 0 : Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture)).FirstOrDefault();

    /// <summary>The order's customer order number read back: the text when it is the one expected, else thrown.</summary>
    private string CustOrderNumberCheck(int orderNumber, string expected)
    {
        // A missing row and a null column both read as empty text, so an expected '' passes for
        // either.
        var now = Read("SELECT CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = ?",
            r => r.IsDBNull(0) ? "" : r.GetString(0), orderNumber).FirstOrDefault() ?? "";
        // A match is returned quoted for the step's OK line; a mismatch throws, so the step is
        // reported FAILED with both values.
        return now == expected ? $"'{now}'" : throw new InvalidOperationException($"read '{now}', not '{expected}'");
    }

    /// <summary>
    /// Stamps "SN: TEST-PROBE-n" into COMMENT_1 of each line of the order, reads each back, then
    /// puts back and checks each original comment. False when the engine refused a stamp.
    /// </summary>
    private bool StampLineComments(ProbeReport report, int orderNumber)
    {
        // ITEM_ID is the key the record object finds each line by, and ITEM_NUMBER only labels the
        // steps. A null comment stays null so it can be written back as null.
        var lines = Read("SELECT ITEM_ID, ITEM_NUMBER, COMMENT_1 FROM SOP_ITEM WHERE ORDER_NUMBER = ? ORDER BY ITEM_NUMBER",
            r => (id: Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture), item: Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture),
                comment: r.IsDBNull(2) ? null : r.GetString(2)), orderNumber);
        // Only lines whose stamp was accepted are remembered, and only those are restored.
        var stamped = new List<(int id, int item, string? comment)>();
        foreach (var line in lines)
        {
            var stamp = Cut($"SN: {TestReference}-{line.item}", 60);
            // A refused stamp skips that line's read-back and restore, and it makes the method
            // return false.
            if (!report.Step($"stamp line {line.item}", () => Checked(WriteSopLineComment(line.id, stamp), $"comment '{stamp}'"))) continue;
            stamped.Add(line);
            report.Step($"read back line {line.item}", () => LineCommentCheck(line.id, stamp));
        }
        // Restoring starts only after every line is stamped, so all stamps are in place together
        // before any is undone.
        foreach (var line in stamped)
        {
            report.Step($"restore line {line.item}", () => Checked(WriteSopLineComment(line.id, line.comment), $"comment '{line.comment}'"));
            // A null original is checked against '' because LineCommentCheck reads null as empty
            // text.
            report.Step($"read back original line {line.item}", () => LineCommentCheck(line.id, line.comment ?? ""));
        }
        // True only when every line was stamped; an order with no lines returns true with nothing
        // done.
        return stamped.Count == lines.Count;
    }

    /// <summary>
    /// Same check as CustOrderNumberCheck, but on one line's COMMENT_1 by ITEM_ID: a missing row or
    /// null reads as '', and a mismatch throws.
    /// </summary>
    private string LineCommentCheck(int itemId, string expected)
    {
        var now = Read("SELECT COMMENT_1 FROM SOP_ITEM WHERE ITEM_ID = ?", r => r.IsDBNull(0) ? "" : r.GetString(0), itemId).FirstOrDefault() ?? "";
        return now == expected ? $"'{now}'" : throw new InvalidOperationException($"read '{now}', not '{expected}'");
    }

    /// <summary>A sales order line's comment (COMMENT_1) written through its record object.</summary>
    private bool WriteSopLineComment(int itemId, string? comment)
        => RecordWrite("sales order line comment", ws =>
        {
            // The lambda answers null when the line was written and refusal text otherwise, which
            // is what RecordWrite is handed.
            dynamic line = ws.CreateObject("SopItem");
            line.Fields.Item("ITEM_ID").Value = itemId;
            // Find(false) locates the line by the ITEM_ID set just before; Edit must then succeed
            // before the comment is set, and Update writes it.
            if (!(bool)line.Find(false)) return $"Sales order line {itemId} not found";
            if (!(bool)line.Edit()) return $"Sales order line {itemId} could not be held for edit";
            line.Fields.Item("COMMENT_1").Value = comment;
            return (bool)line.Update() ? null : $"Sales order line {itemId} was not written";
        });

    /// <summary>
    /// The nominal and tax repair of one order: each line without a nominal or tax code takes the
    /// product's, else the customer's default, and its tax from that code's rate; the order update
    /// then writes the lines and, given no totals, sums the header from them. Writes only when apply.
    /// </summary>
    private string OrderFixReport(int orderNumber, bool apply)
    {
        // The title marks a dry run, so its output cannot be mistaken for an applied repair.
        var report = new ProbeReport($"Nominal and tax fix of sales order {orderNumber}{(apply ? "" : " (dry run)")}", CompanyName);
        SageSalesOrder? order = null;
        (string? nominal, string? tax) defaults = default;
        var rates = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        if (!report.Step("order", () =>
            {
                if ((order = ReadOneSalesOrder(orderNumber)) == null) throw new InvalidOperationException($"Sales order {orderNumber} not found");
                defaults = Read("SELECT DEFAULT_NOMINAL_CODE, DEFAULT_TAX_CODE FROM SALES_LEDGER WHERE ACCOUNT_REF = ?",
                    r => (r.IsDBNull(0) ? null : r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)), order.SageAccountRef).FirstOrDefault();
                // A tax code read twice keeps the last rate.
                foreach (var code in GetTaxCodes()) rates[code.TaxCode] = (decimal)code.TaxRate;
                return $"account {order.SageAccountRef}, {order.Items.Count} line(s)";
            }))
            return report.Finish();

        var changed = 0;
        // Lines are changed in place on order.Items, so the totals and the update below see the
        // new codes and tax.
        for (var i = 0; i < order!.Items.Count; i++)
        {
            var line = order.Items[i];
            // Only lines missing a nominal or a tax code are touched; a line with both keeps
            // everything, its tax amount included.
            if (!string.IsNullOrWhiteSpace(line.NominalCode) && !string.IsNullOrWhiteSpace(line.TaxCode)) continue;
            if (report.Step($"line {i + 1} {line.StockCode}", () =>
                {
                    var product = Read("SELECT NOMINAL_CODE, TAX_CODE FROM STOCK WHERE STOCK_CODE = ?",
                        r => (nominal: r.IsDBNull(0) ? null : r.GetString(0), tax: r.IsDBNull(1) ? null : r.GetString(1)), line.StockCode).FirstOrDefault();
                    // Each code falls back from the line's own value to the product's and then to
                    // the customer default, taking the first that is not blank and trimming it.
                    // Example: a line with tax 'T1' but no nominal keeps T1, takes the product's
                    // nominal, and still has its tax recomputed.
                    var nominal = new[] { line.NominalCode, product.nominal, defaults.nominal }.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim();
                    var tax = new[] { line.TaxCode, product.tax, defaults.tax }.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim();
                    // Missing codes or an unknown tax code throw before anything changes, so a
                    // failed line is left exactly as read and is not counted.
                    if (nominal == null || tax == null)
                        throw new InvalidOperationException($"Neither product {line.StockCode} nor customer {order.SageAccountRef} has a {(nominal == null ? "nominal" : "tax")} code");
                    if (!rates.TryGetValue(tax, out var rate)) throw new InvalidOperationException($"Tax code {tax} is not among the company's tax codes");
                    var was = $"nominal '{line.NominalCode}', tax '{line.TaxCode}' {line.TaxAmount:0.00}";
                    line.NominalCode = nominal;
                    line.TaxCode = tax;
                    // Tax is the line's net from LineNet times the rate over 100, rounded to two
                    // places; e.g. a net of 50.00 at rate 17.5 gives 8.75.
                    line.TaxAmount = Math.Round(LineNet(line) * rate / 100m, 2);
                    return $"{was} -> nominal {nominal}, tax {tax} {line.TaxAmount:0.00}";
                }))
                changed++;
        }
        // With no line changed nothing is written. A clean run says so, while failures fall back
        // to the count outcome.
        if (changed == 0)
            return report.Finish(report.Failed == 0 ? $"Sales order {orderNumber}: nothing needed fixing" : null);

        // These totals are only reported; the update itself is given zero totals below.
        var net = order.Items.Sum(l => LineNet(l));
        var vat = order.Items.Sum(l => l.TaxAmount);
        report.Ok("totals", $"net {net:0.00}, tax {vat:0.00}, gross {net + vat:0.00}");
        if (!apply)
            return report.Finish($"Dry run: {changed} line(s) of sales order {orderNumber} would change; nothing written");
        // Zeroing all three is what makes the update derive the header from the repaired lines
        // instead of writing the old figures.
        order.NetAmount = order.TaxAmount = order.GrossAmount = 0m;
        report.Step("order update", () => Checked(UpdateSalesOrderFull(order), $"{changed} line(s) and the totals written"));
        return report.Finish();
    }

    /// <summary>
    /// Fills the NAME of each document (sales order or invoice) that has none with its customer's
    /// name, through the document's record object. Writes only when apply.
    /// </summary>
    private string NameBackfillReport(string what, string table, string objectName, string keyColumn, List<int> numbers, bool apply)
    {
        // table and keyColumn are placed into the SQL text, so they come only from the fixed pairs
        // the callers pass; the number goes as a parameter.
        var report = new ProbeReport($"Name backfill of {numbers.Count} {what}(s){(apply ? "" : " (dry run)")}", CompanyName);
        // Each number is its own step, so a missing document or a customer without a name fails
        // only that number.
        foreach (var number in numbers)
            report.Step($"{what} {number}", () =>
            {
                // The existing name is trimmed, so a name of only spaces counts as empty and is
                // filled.
                var doc = Read($"SELECT NAME, ACCOUNT_REF FROM {table} WHERE {keyColumn} = ? AND RECORD_DELETED = 0",
                    r => (name: r.IsDBNull(0) ? "" : r.GetString(0).Trim(), account: r.IsDBNull(1) ? "" : r.GetString(1)), number);
                if (doc.Count == 0) throw new InvalidOperationException("not found");
                // A document that already has a name is reported and left alone, so running the
                // repair again changes nothing for it.
                if (doc[0].name.Length > 0) return $"already set: '{doc[0].name}'";
                var name = Read("SELECT NAME FROM SALES_LEDGER WHERE ACCOUNT_REF = ?",
                    r => r.IsDBNull(0) ? "" : r.GetString(0).Trim(), doc[0].account).FirstOrDefault() ?? "";
                // The customer name must be non-empty after trimming; a missing SALES_LEDGER row
                // reads as '' and fails the same way.
                if (name.Length == 0) throw new InvalidOperationException($"customer {doc[0].account} has no name");
                if (!apply) return $"would be filled with '{name}' from {doc[0].account}";
                // Checked turns a false from RecordWrite into a FAILED step carrying LastError.
                return Checked(RecordWrite($"{what} {number} name", ws =>
                {
                    // The document's record object is found by its key column, put in edit and
                    // given the name passed through Cut with 60, then Update writes it.
                    dynamic rec = ws.CreateObject(objectName);
                    rec.Fields.Item(keyColumn).Value = number;
                    if (!(bool)rec.Find(false)) return "not found";
                    rec.Edit();
                    rec.Fields.Item("NAME").Value = Cut(name, 60);
                    return (bool)rec.Update() ? null : "Sage did not take the name";
                }), $"filled with '{name}' from {doc[0].account}");
            });
        return report.Finish();
    }

    /// <summary>A one-shot repair that --fix can run.</summary>
    public sealed record FixInfo(string Name, string Summary, string Usage);

    /// <summary>
    /// Name is what RunFix matches --fix against, and Usage is the hint RunFix shows when no
    /// numbers are given.
    /// </summary>
    public static IReadOnlyList<FixInfo> AvailableFixes { get; } = new[]
    {
        new FixInfo("order-nominal-tax", "Sales order lines with no nominal or tax code take the product's (else the customer's default) codes and that code's tax; the order's totals follow.",
            "--fix order-nominal-tax --orders n,n [--apply]"),
        new FixInfo("so-names", "Sales orders with no name take their customer's name.", "--fix so-names --orders n,n [--apply]"),
        new FixInfo("invoice-names", "Invoices with no name take their customer's name.", "--fix invoice-names --invoices n,n [--apply]"),
    };

    /// <summary>
    /// Collects the line-discount mismatches that the writes inside it meet, for the reply.
    /// </summary>
    public sealed class LineDiscountScope : IDisposable
    {
        /// <summary>
        /// The service whose _discountScope slot this scope is released from.
        /// </summary>
        private readonly SageSdoService _owner;

        internal LineDiscountScope(SageSdoService owner) => _owner = owner;

        /// <summary>
        /// Left null until the service sets it; callers only read it.
        /// </summary>
        public List<Dictionary<string, object?>>? Mismatches { get; internal set; }

        public void Dispose()
        {
            // The owner's slot is cleared only while it still holds this scope, so disposing a
            // scope that was already replaced leaves the newer one in place.
            if (ReferenceEquals(_owner._discountScope, this))
                _owner._discountScope = null;
        }
    }

    /// <summary>
    /// The text a probe or test mode returns: a first line naming the probe and the company, one
    /// "OK step: ..." or "FAILED step: ..." line a step, and a last line with the outcome.
    /// </summary>
    private sealed class ProbeReport
    {
        /// <summary>
        /// Grows line by line; Finish appends the outcome without a trailing newline.
        /// </summary>
        private readonly StringBuilder _text = new();

        /// <summary>
        /// A null company prints as empty text after 'on'.
        /// </summary>
        public ProbeReport(string probe, string? company) => _text.AppendLine($"{probe} on {company}");

        public int Passed { get; private set; }
        public int Failed { get; private set; }

        /// <summary>Runs one step: what it returns is reported as OK, what it throws as FAILED.</summary>
        public bool Step(string step, Func<string> run)
        {
            // Every exception is caught, including those from Checked and from lookups such as
            // First(), so one failing step never stops the probe. The bool lets callers skip steps
            // that depend on this one.
            try
            {
                Ok(step, run());
                return true;
            }
            catch (Exception ex)
            {
                Fail(step, Reason(ex));
                return false;
            }
        }

        /// <summary>
        /// Ok is also called directly for results that are not lambdas, and those count toward
        /// Passed the same way.
        /// </summary>
        public void Ok(string step, string what)
        {
            Passed++;
            _text.AppendLine($"OK {step}: {what}");
        }

        public void Fail(string step, string reason)
        {
            Failed++;
            _text.AppendLine($"FAILED {step}: {reason}");
        }

        /// <summary>The report with its last line: the outcome given, else the count of steps.</summary>
        public string Finish(string? outcome = null)
        {
            // Example: 4 passes and 1 failure with no outcome gives 'FAILED: 1 of 5 step(s)
            // failed'. An outcome given replaces that line even when steps failed.
            _text.Append(outcome ?? (Failed == 0 ? $"PASSED: {Passed} step(s) OK" : $"FAILED: {Failed} of {Passed + Failed} step(s) failed"));
            return _text.ToString();
        }
    }

    /// <summary>A write's bool result as a probe step: the text given when it worked, else LastError thrown.</summary>
    private string Checked(bool ok, string what) => ok ? what : throw new InvalidOperationException(LastError);

    /// <summary>
    /// Creates a three-line test order at quantity 1, rewrites all lines three times through the
    /// full order update while timing each, checks the result, then deletes the order.
    /// </summary>
    public string BenchLineEditProbe()
    {
        var report = new ProbeReport("bench-line-edit", CompanyName);
        // TestSubjects returns null when the demo records could not be read; the positional
        // pattern fails on null, so the probe ends with just that failed step.
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, Enumerable.Range(1, 3).Select(n => TestLine(product, n, 1m)).ToList());
        if (number == null) return report.Finish();
        // Each edit writes every line at a new quantity: 2, then 3, then 4.
        for (var edit = 1; edit <= 3; edit++)
        {
            // Step runs its lambda at once, so the captured loop variable edit still holds this
            // iteration's value when it is read.
            var lines = Enumerable.Range(1, 3).Select(n => TestLine(product, n, edit + 1)).ToList();
            report.Step($"edit {edit}", () =>
            {
                // Only the order update is timed; the lines are built before the stopwatch starts.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var ok = UpdateSalesOrderFull(TestOrder(customer, lines, number));
                return Checked(ok, $"{lines.Count} line(s) to quantity {edit + 1} in {clock.ElapsedMilliseconds} ms");
            });
        }
        report.Step("read back", () =>
        {
            // The read-back expects exactly three lines, all at 4, the last edit's quantity.
            var quantities = ReadBackOrder(number).Items.Select(i => i.Quantity).ToList();
            return quantities.Count == 3 && quantities.All(q => q == 4m)
                ? $"{quantities.Count} line(s) at quantity 4"
                : throw new InvalidOperationException($"quantities read back: {string.Join(", ", quantities)}");
        });
        // The test order is deleted whatever the edits did.
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    /// <summary>
    /// Posts a new one-line test order to the ledger, then checks that the invoice and its SI
    /// transaction appear in the general reads.
    /// </summary>
    public string ProbeSalesOrderToLedger()
    {
        var report = new ProbeReport("probe-so-ledger", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        string invoice = "";
        long? tran = null;
        // invoice and tran are filled inside the step. tran is looked up only when the post
        // worked, and the read steps run only when this step passed.
        if (report.Step("post to ledger", () =>
            {
                var ok = PostSalesOrderToLedger(int.Parse(number, CultureInfo.InvariantCulture), out invoice);
                tran = ok ? FindDocumentTran("SI", customer.SageAccountRef, invoice)?.Number : null;
                return Checked(ok, $"invoice {invoice}, transaction {tran}");
            }))
        {
            report.Step("read invoice", () =>
            {
                // Both checks go through the general read methods, so a document missing from them
                // fails its step even though the post succeeded.
                var read = GetInvoices().FirstOrDefault(i => i.SageInvoiceNumber == invoice)
                    ?? throw new InvalidOperationException($"Invoice {invoice} is not in the reads");
                return $"invoice {invoice}: {read.InvoiceType} on {read.SageAccountRef} for order {read.OrderNumber}, " +
                    $"gross {read.GrossAmount:0.00}, {read.Items.Count} line(s)";
            });
            report.Step("read transaction", () =>
            {
                var read = GetTransactionsForAccounts(new[] { customer.SageAccountRef }).FirstOrDefault(t => t.TransactionNumber == tran)
                    ?? throw new InvalidOperationException($"Transaction {tran} is not in the reads");
                return $"transaction {tran}: {read.Type} on {read.AccountRef}, gross {read.GrossAmount:0.00}, {read.Details}";
            });
        }
        return report.Finish();
    }

    public string ProbeUpdateLedgers(string? bankId)
    {
        var report = new ProbeReport("probe-ledger", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        string? bank = null;
        // With no bankId the first bank the read returns is used; otherwise the match ignores case
        // and surrounding spaces. A failed lookup leaves bank null, which only skips the receipt.
        report.Step("bank", () =>
        {
            var banks = GetSageBanks();
            var found = string.IsNullOrWhiteSpace(bankId) ? banks.FirstOrDefault()
                : banks.FirstOrDefault(b => string.Equals(b.AccountRef, bankId.Trim(), StringComparison.OrdinalIgnoreCase));
            bank = found?.AccountRef ?? throw new InvalidOperationException(string.IsNullOrWhiteSpace(bankId)
                ? "The company has no bank account; no receipt is posted" : $"Bank account {bankId} does not exist; no receipt is posted");
            return $"{found.AccountRef} {found.Name}";
        });
        // The balance is read before and after, so the report shows the effect of the invoice and
        // the receipt.
        report.Step("balance before", () => CustomerBalance(customer.SageAccountRef));

        // A reference of its own each run: a posting under a reference already used is not made again.
        var reference = $"{TestReference} {DateTime.Now:yyyyMMddHHmmss}";
        var line = TestLine(product, 1, 1m);
        string invoice = "";
        long tran = 0;
        var invoiced = report.Step("post invoice", () =>
        {
            // The invoice carries TestReference as its own reference, while the run's unique
            // reference is passed separately.
            var ok = PostStandaloneInvoiceFromData(new SageInvoice
            {
                SageAccountRef = customer.SageAccountRef, InvoiceType = "SI", InvoiceDate = DateTime.Today, Reference = TestReference,
                Items = new List<SageInvoiceItem> { line },
            }, reference, "", null, true, out invoice, out tran, false, 0m, null, null);
            return Checked(ok, $"invoice {invoice}, transaction {tran}, splits {string.Join(", ", SplitNumbers(tran))}");
        });
        // The receipt needs both a posted invoice to allocate to and a bank to post into.
        if (invoiced && bank != null)
        {
            // receipt is assigned through the out parameter inside the step, and it is read only
            // after the step passed.
            PostReceiptOutcome receipt = null!;
            if (report.Step("post receipt", () =>
                {
                    // The amount is the test line's net plus tax as two-place invariant text, e.g.
                    // 10.00 net and 2.00 tax gives '12.00'; the date is day-month-year.
                    var ok = PostReceipt(new PostReceiptRequest
                    {
                        Reference = reference, AccountRef = customer.SageAccountRef, BankCode = bank, Details = $"{TestReference} receipt",
                        Date = DateTime.Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                        Amount = (line.NetAmount + line.TaxAmount).ToString("0.00", CultureInfo.InvariantCulture),
                        Allocations = { new ReceiptAllocation { InvoiceNumber = invoice } },
                    }, out receipt, out _);
                    return Checked(ok, $"transaction {receipt.TranNumber} into {bank}, splits {string.Join(", ", SplitNumbers(receipt.TranNumber))}");
                }))
            {
                // Only the first allocation is judged. The failure reason falls back from the
                // allocation's error to the receipt's note, then to 'not allocated'.
                var allocation = receipt.Allocations.FirstOrDefault();
                if (allocation?.Ok == true)
                    report.Ok("allocate receipt", $"{allocation.Amount:0.00} against invoice {invoice} (transaction {allocation.InvoiceTranNumber})");
                else
                    report.Fail("allocate receipt", allocation?.Error ?? receipt.Note ?? "not allocated");
            }
        }
        report.Step("balance after", () => CustomerBalance(customer.SageAccountRef));
        return report.Finish();
    }

    public string TestAllV34Writes()
    {
        var report = new ProbeReport("test-all-writes", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        // The product, customer and supplier made here take a key of their own each run: the class
        // deletes no product or customer, so those stay.
        var key = "TP" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        // edited is the value each family's edit writes and its read-back expects.
        var edited = $"{TestReference} edited";

        // WriteFamily runs edit, read back and delete only when create passed; the product and
        // customer families pass no delete.
        WriteFamily(report, "product",
            () => Checked(CreateProduct(new SageProduct { SageStockCode = key, Description = TestReference, SalePrice = 1m }),
                $"product {key} (kept: the class deletes no product)"),
            () => Checked(UpdateProduct(new SageProduct { SageStockCode = key, Description = edited, SalePrice = 2m }), "description and sale price"),
            () => ReadBack(GetProducts().FirstOrDefault(p => p.SageStockCode == key)?.Description, edited),
            null);
        WriteFamily(report, "customer",
            () => Checked(CreateCustomer(new SageCustomer { SageAccountRef = key, Name = TestReference }),
                $"customer {key} (kept: the class deletes no customer)"),
            () => Checked(UpdateCustomer(new SageCustomer { SageAccountRef = key, Name = edited }, new HashSet<string> { "name" }), "name"),
            () => ReadBack(GetCustomers().FirstOrDefault(c => c.SageAccountRef == key)?.Name, edited),
            null);
        // The supplier family ends with its supplier marked deleted.
        WriteFamily(report, "supplier",
            () => Checked(CreateSupplier(new SageSupplier { SageAccountRef = key, Name = TestReference }), $"supplier {key}"),
            () => Checked(UpdateSupplier(new SageSupplier { SageAccountRef = key, Name = edited }, new HashSet<string> { "name" }), "name"),
            () => ReadBack(GetSuppliers().FirstOrDefault(s => s.SageAccountRef == key)?.Name, edited),
            () => Checked(DeleteSupplier(key), $"supplier {key} marked deleted"));

        string? order = null;
        // order is assigned inside the create step and reused by the later steps, which run only
        // when create passed, so it is set by then.
        WriteFamily(report, "sales order",
            () => Checked((order = CreateSalesOrder(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) }))) != null,
                $"sales order {order}"),
            () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 2m) }, order)), "line quantity 2"),
            () => ReadBack(ReadBackOrder(order!).Items.FirstOrDefault()?.Quantity, 2m),
            () => Checked(DeleteSalesOrder(order!), $"sales order {order} deleted"));

        string? purchase = null;
        WriteFamily(report, "purchase order",
            () =>
            {
                // The purchase order goes to the first supplier the read returns. Its update takes
                // a dictionary of changes, here only the items, with quantity 2.
                var supplier = GetSuppliers().First().SageAccountRef;
                purchase = CreatePurchaseOrder(new SagePurchaseOrder
                {
                    SageAccountRef = supplier, OrderDate = DateTime.Today, Items = new List<SageInvoiceItem> { TestLine(product, 1, 1m) },
                });
                return Checked(purchase != null, $"purchase order {purchase} on {supplier}");
            },
            () => Checked(UpdatePurchaseOrder(purchase!, new Dictionary<string, object> { ["items"] = new List<SageInvoiceItem> { TestLine(product, 1, 2m) } }),
                "line quantity 2"),
            () => ReadBack(GetPurchaseOrders().FirstOrDefault(o => o.SageOrderNumber == purchase)?.Items.FirstOrDefault()?.Quantity, 2m),
            () => Checked(DeletePurchaseOrder(purchase!), $"purchase order {purchase} deleted"));

        var invoice = 0;
        WriteFamily(report, "invoice",
            () =>
            {
                var made = CreateInvoice(new SageInvoice
                {
                    SageAccountRef = customer.SageAccountRef, InvoiceType = "SI", InvoiceDate = DateTime.Today, Reference = TestReference,
                    Items = new List<SageInvoiceItem> { TestLine(product, 1, 1m) },
                });
                invoice = made == null ? 0 : int.Parse(made, CultureInfo.InvariantCulture);
                return Checked(made != null, $"invoice {made}");
            },
            () => Checked(AmendSalesInvoice(new InvoiceAmendRequest
            {
                Invoice = invoice, Lines = { new JObject { ["item_number"] = 1, ["comment_1"] = edited } },
            }, out _, out _), "line 1 comment"),
            () => ReadBack(GetInvoiceLineTexts().FirstOrDefault(t => t.InvoiceNumber == invoice && t.ItemNumber == 1)?.Comment1, edited),
            () => Checked(DeleteInvoiceByNumber(invoice), $"invoice {invoice} deleted"));

        // The second upsert sends only the reference and a new stored price. ReadBack's Equals on
        // boxed values is false across numeric types (a boxed 2m never equals a boxed 2d), so its
        // expected 2d must be of StoredPrice's type.
        WriteFamily(report, "price record",
            () => Checked(UpsertPriceRecord(new SagePriceWrite
            {
                Reference = key, Type = "S", PricingRef = customer.SageAccountRef, StockCode = product.SageStockCode, CalcMethod = 0, StoredPrice = 1m,
            }), $"price {key}: {product.SageStockCode} for {customer.SageAccountRef}"),
            () => Checked(UpsertPriceRecord(new SagePriceWrite { Reference = key, StoredPrice = 2m }), "stored price"),
            () => ReadBack(GetSagePrices().FirstOrDefault(p => p.PriceId == key)?.StoredPrice, 2d),
            () => Checked(DeletePriceRecord(key), $"price {key} deleted"));
        return report.Finish();
    }

    public string TestSalesOrderLineAppend()
    {
        var report = new ProbeReport("test-so-append", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var first = TestLine(product, 1, 1m);
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { first });
        if (number == null) return report.Finish();
        // The update is given the whole intended line list, the unchanged first line plus a new
        // second one, so the append goes through the full order update.
        report.Step("append line", () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { first, TestLine(product, 2, 2m) }, number)),
            "line 2 added through the order update"));
        report.Step("read back", () =>
        {
            var lines = ReadBackOrder(number).Items.Select(i => i.Description).ToList();
            return lines.SequenceEqual(new[] { $"{TestReference} line 1", $"{TestReference} line 2" })
                ? $"{lines.Count} lines in order: {string.Join(", ", lines)}"
                : throw new InvalidOperationException($"lines read back: {string.Join(", ", lines)}");
        });
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    public string TestV34WritePaths()
    {
        var report = new ProbeReport("test-write", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        // One unit of the product is marked despatched on the test order, dated today with
        // TestReference, before the order is posted.
        report.Step("despatch", () => Checked(MarkSOItemsDispatched(number, new List<(string, decimal)> { (product.SageStockCode, 1m) },
            TestReference, null, null, null, DateTime.Today, null), $"1 x {product.SageStockCode} on sales order {number}"));
        report.Step("post to ledger", () =>
        {
            // Nothing is deleted afterwards, as the step's text states.
            var ok = PostSalesOrderToLedger(int.Parse(number, CultureInfo.InvariantCulture), out var invoice);
            return Checked(ok, $"invoice {invoice}, transaction {(ok ? FindDocumentTran("SI", customer.SageAccountRef, invoice)?.Number : null)}; " +
                $"sales order {number} and invoice {invoice} are left in place");
        });
        return report.Finish();
    }

    public string VerifyForeignOnCreate()
    {
        var report = new ProbeReport("verify-foreign", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        // Two lines at different quantities give the check more than one line's amounts to
        // compare.
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m), TestLine(product, 2, 3m) });
        if (number == null) return report.Finish();
        CheckForeign(report, number);
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    public string VerifyForeignOnUpdate()
    {
        var report = new ProbeReport("verify-foreign-update", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        // The new price is one above the sale price, so both the quantity and the price differ
        // from the line as created.
        var price = product.SalePrice + 1m;
        report.Step("amend order", () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 3m, price) }, number)),
            $"line 1 quantity 1 to 3, price {product.SalePrice:0.00} to {price:0.00}"));
        CheckForeign(report, number);
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    // ---- shared by the write tests above ----

    /// <summary>What the test records carry to say that they are test data.</summary>
    private const string TestReference = "TEST-PROBE";

    /// <summary>The first step of a write test: the demo customer and product the reads return first.</summary>
    private (SageCustomer, SageProduct)? TestSubjects(ProbeReport report)
    {
        (SageCustomer, SageProduct)? found = null;
        // First() throws on an empty list, which fails this step and leaves found null, so callers
        // stop.
        report.Step("demo records", () =>
        {
            var (customer, product) = (GetCustomers().First(), GetProducts().First());
            found = (customer, product);
            return $"customer {customer.SageAccountRef}, product {product.SageStockCode}";
        });
        return found;
    }

    /// <summary>A test line of the product: at its sale price unless another is given, taxed T1 at 20%.</summary>
    private static SageInvoiceItem TestLine(SageProduct product, int number, decimal quantity, decimal? price = null)
    {
        // Example: quantity 3 at a price of 9.99 gives net 29.97 and tax 5.99 (5.994 rounded to
        // two places by Math.Round).
        var unit = price ?? product.SalePrice;
        var net = Math.Round(quantity * unit, 2);
        return new SageInvoiceItem
        {
            StockCode = product.SageStockCode, Description = $"{TestReference} line {number}", Quantity = quantity, UnitPrice = unit,
            NetAmount = net, TaxAmount = Math.Round(net * 0.2m, 2), TaxCode = "T1", NominalCode = "4000",
        };
    }

    /// <summary>A test sales order of these lines; with a number, the order update's form of it.</summary>
    private static SageSalesOrder TestOrder(SageCustomer customer, List<SageInvoiceItem> lines, string? number = null) => new()
    {
        SageOrderNumber = number ?? "", SageAccountRef = customer.SageAccountRef, OrderNumber = TestReference,
        OrderDate = DateTime.Today, Items = lines,
    };

    /// <summary>Creates a test sales order as a step; its number, or null when it was not made.</summary>
    private string? CreateTestOrder(ProbeReport report, SageCustomer customer, List<SageInvoiceItem> lines)
    {
        string? number = null;
        // number is set by the assignment inside Checked's argument, so the step text shows it
        // when the create worked.
        report.Step("create test order", () => Checked((number = CreateSalesOrder(TestOrder(customer, lines))) != null,
            $"sales order {number} on {customer.SageAccountRef} with {lines.Count} line(s)"));
        return number;
    }

    /// <summary>
    /// A failed delete is only reported; callers have nothing after it to skip.
    /// </summary>
    private void DeleteTestOrder(ProbeReport report, string number)
        => report.Step("delete test order", () => Checked(DeleteSalesOrder(number), $"sales order {number} deleted"));

    /// <summary>The sales order as the reads give it back.</summary>
    private SageSalesOrder ReadBackOrder(string number)
        => GetSalesOrders().FirstOrDefault(o => o.SageOrderNumber == number)
            ?? throw new InvalidOperationException($"Sales order {number} is not in the reads");

    /// <summary>A value read back: as a step's text when it is the one written, else thrown.</summary>
    private static string ReadBack(object? read, object written)
        => Equals(read, written) ? $"read back {read}" : throw new InvalidOperationException($"read back {read ?? "nothing"}, not {written}");

    /// <summary>
    /// Shows the balance with two decimals after the account; a customer missing from the reads
    /// throws and fails the step.
    /// </summary>
    private string CustomerBalance(string account)
        => $"{account} {(GetCustomers().FirstOrDefault(c => c.SageAccountRef == account)?.Balance ?? throw new InvalidOperationException($"Customer {account} is not in the reads")):0.00}";

    /// <summary>
    /// One family of test-all-writes: create, then (when it was made) edit, read back and, where the
    /// class can, delete; one step each.
    /// </summary>
    private static void WriteFamily(ProbeReport report, string family, Func<string> create, Func<string> edit, Func<string> readBack, Func<string>? delete)
    {
        // A failed create ends the family; after it, edit, read back and delete each run even when
        // the step before failed.
        if (!report.Step(family + " create", create)) return;
        report.Step(family + " edit", edit);
        report.Step(family + " read back", readBack);
        if (delete != null) report.Step(family + " delete", delete);
    }

    /// <summary>
    /// Reports each FOREIGN_ amount of the order's header and lines, as the engine holds them, beside
    /// its base amount: the order is in the company's base currency, so the two must be equal.
    /// </summary>
    private void CheckForeign(ProbeReport report, string number)
    {
        // pairs is filled inside the engine session and compared after it ends.
        var pairs = new List<(string Where, string Column, decimal Foreign, decimal Base)>();
        var read = report.Step("read foreign amounts", () =>
        {
            var order = int.Parse(number, CultureInfo.InvariantCulture);
            // LineIds gives the order's SOP_ITEM ids before the session opens; each is then found
            // as its own SopItem.
            var lines = LineIds("SOP_ITEM", "ORDER_NUMBER", order);
            // The lambda only finds and reads records, answering null when the amounts were read
            // and refusal text otherwise.
            var refusal = SdoWrite(ws =>
            {
                dynamic header = ws.CreateObject("SopData");
                header.Fields.Item("ORDER_NUMBER").Value = order;
                if (!(bool)header.Find(false)) return $"Sales order {number} not found";
                ForeignPairs(pairs, "header", header.Fields);
                for (var i = 0; i < lines.Count; i++)
                {
                    dynamic item = ws.CreateObject("SopItem");
                    item.Fields.Item("ITEM_ID").Value = lines[i];
                    // A line id whose record is not found is passed over without a step.
                    if ((bool)item.Find(false)) ForeignPairs(pairs, $"line {i + 1}", item.Fields);
                }
                // No FOREIGN_ field at all fails the step, since there would be nothing to
                // compare.
                return pairs.Count > 0 ? null : $"Sales order {number} has no FOREIGN_ amounts";
            }, "read foreign amounts");
            return refusal == null ? $"{pairs.Count} FOREIGN_ amount(s) on sales order {number}" : throw new InvalidOperationException(refusal);
        });
        if (!read) return;
        foreach (var (where, column, foreign, amount) in pairs)
        {
            var text = $"{foreign:0.00}, {column} {amount:0.00}";
            // Equality is exact on decimals: a foreign 12.00 beside a base 12.00 passes, while
            // 12.00 beside 10.00 fails.
            if (foreign == amount) report.Ok($"{where} FOREIGN_{column}", text);
            else report.Fail($"{where} FOREIGN_{column}", text + ": not the base amount");
        }
    }

    private static void ForeignPairs(List<(string Where, string Column, decimal Foreign, decimal Base)> pairs, string where, dynamic fields)
    {
        // Fields are indexed from 1 up to Count.
        for (int i = 1; i <= (int)fields.Count; i++)
        {
            var name = (string)fields.Item(i).Name;
            if (!name.StartsWith("FOREIGN_", StringComparison.OrdinalIgnoreCase)) continue;
            // Each FOREIGN_ field is paired with the field of the same name without that prefix on
            // the same record, and both values go through Number.
            var column = name.Substring("FOREIGN_".Length);
            pairs.Add((where, column, Number(fields.Item(i).Value), Number(fields.Item(column).Value)));
        }
    }
}
