/*
 * Drives order, invoice, stock and discount writes into the running connector in three ways and
 * checks each outcome in the company database through sqlite3. Write sends events answered by
 * write_result, Queue sends admin queue items answered by an ack, and Mode runs command-line modes
 * from a temporary copy of the program against the same company. Tests share the service and
 * database with the other classes in the collection. They therefore create their own orders and
 * invoices, or read current values first, and assert relative to those. Each refusal is checked
 * for its message and, where it matters, for having written nothing.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The order and invoice writes, sent as the backend sends them, read back from the company.</summary>
[Collection("Running service")]
public class OrderWriteTests
{
    /// <summary>
    /// The service shared across the collection; its database keeps every earlier test's writes.
    /// </summary>
    private readonly RunningService _svc;

    public OrderWriteTests(RunningService svc) => _svc = svc;

    /// <summary>
    /// The same sqlite3 query helper as the ledger tests: columns joined by |, one row per line,
    /// trimmed.
    /// </summary>
    private string Sql(string sql) => DemoCompany.Run("sqlite3", _svc.Database, sql).Trim();

    /// <summary>Sends a write event and gives its write_result.</summary>
    private JsonNode Write(string evt, object data)
    {
        // Each call gets a request id made from the event name and eight hex digits of a new GUID,
        // so no other call's answer can match it.
        var id = evt + "-" + Guid.NewGuid().ToString("N")[..8];
        // Round-trips the caller's anonymous object through JSON into a JsonObject so request_id
        // can be added whatever shape was passed.
        var payload = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(data))!.AsObject();
        payload["request_id"] = id;
        _svc.Emit(evt, payload);
        JsonNode? result = null;
        // The answer names the id requestId, not request_id as sent; the wait keeps the first
        // write_result carrying it.
        _svc.Await(() => (result = _svc.Events("write_result").FirstOrDefault(e => (string?)e["requestId"] == id)) != null, evt + " write_result");
        return result!;
    }

    /// <summary>Queues a write item and gives its ack.</summary>
    private JsonNode Queue(string entityType, string operation, string? code, object payload)
    {
        // Posts the item to the admin queue and blocks on .Result for the created item, whose id
        // is the key its ack will carry.
        var item = _svc.Admin.PostAsJsonAsync("admin/queue", new { entity_type = entityType, operation, entity_code = code, payload })
            .Result.Content.ReadFromJsonAsync<JsonNode>().Result!;
        var id = (int)item["id"]!;
        JsonNode? ack = null;
        // Returns the first ack for the item whatever its kind; callers assert complete or failed
        // themselves.
        _svc.Await(() => (ack = _svc.Get("admin/store/acks")!.AsArray().FirstOrDefault(a => (int?)a!["id"] == id)) != null,
            entityType + " ack", 120);
        return ack!;
    }

    /// <summary>
    /// Runs a command-line mode of the service's program, from a single-company copy of it, on the
    /// running service's company, as SYNC.
    /// </summary>
    private string Mode(params string[] args)
    {
        var dir = Path.Combine(Path.GetTempPath(), "sagemode-" + Guid.NewGuid().ToString("N")[..8]);
        var companies = Path.Combine(_svc.ProgramDir, "companies");
        // Copies every program file except those under the companies folder, recreating each
        // subfolder in the temporary directory by swapping the path prefix.
        foreach (var file in Directory.GetFiles(_svc.ProgramDir, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(companies)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(_svc.ProgramDir, dir))!);
            File.Copy(file, file.Replace(_svc.ProgramDir, dir));
        }
        // The copy's config points the program at the running service's company data and ODBC DSN
        // and logs in as SYNC, with the service's connector id.
        File.WriteAllText(Path.Combine(dir, "config.ini"), $"[Connector]\nConnectorId={RunningService.ConnectorId}\n[Sage]\nSageDataPath={Path.Combine(_svc.CompanyDir, "ACCDATA")}\n" +
            $"SageUsername=SYNC\nSagePassword=manager\nSageOdbcDsn={DemoCompany.Dsn}\nSageVersion=34\n");
        try
        {
            // env sets ODBCINI to the company's odbc.ini for this one process, then runs the
            // copied service DLL with dotnet and the mode's arguments, and the printed output is
            // returned.
            return DemoCompany.Run("env", new[] { "ODBCINI=" + Path.Combine(_svc.CompanyDir, "odbc.ini"), "dotnet",
                Path.Combine(dir, "SageConnector.Service.dll") }.Concat(args).ToArray());
        }
        finally
        {
            // The temporary copy is removed whether the run succeeds or throws.
            Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// A line whose net is quantity × price and whose VAT is 20 % of that rounded to two places,
    /// e.g. 60 × 0.50 = 30.00 net and 6.00 VAT. expectedRate, when given, is the discount the
    /// sender expects, for the service to compare with the company's own.
    /// </summary>
    private static object Line(string code, decimal qty, decimal price, decimal? expectedRate = null) => new
    {
        stock_code = code, description = code + " line", quantity = qty, unit_price = price,
        net_amount = qty * price, tax_amount = Math.Round(qty * price * 0.2m, 2), tax_code = "T1", nominal_code = "4000",
        discount_rate_expected = expectedRate,
    };

    [Fact]
    public void ReadNextInvoiceNumber_AnswersTheNumberAfterTheLast()
    {
        // The current highest invoice number is read first because other tests add invoices to the
        // shared company.
        var last = int.Parse(Sql("SELECT MAX(INVOICE_NUMBER) FROM INVOICE;"));
        _svc.Emit("read_next_invoice_number", new { request_id = 7101 });
        JsonNode? result = null;
        _svc.Await(() => (result = _svc.Events("next_invoice_number_result").FirstOrDefault(e => (int?)e["request_id"] == 7101)) != null,
            "next_invoice_number_result");
        Assert.True((bool)result!["ok"]!);
        Assert.Equal(last, (int)result["last_invoice_number"]!);
        Assert.Equal(last + 1, (int)result["next_invoice_number"]!);
    }

    [Fact]
    public void CreateSalesOrder_PostsTheOrderWithItsLines_AndReportsADiscountTheCompanyDoesNotGive()
    {
        // BOLT-M6 takes 10 % off from 50 units in the company's quantity-discount table.
        var result = Write("create_sales_order", new
        {
            order = new
            {
                sage_account_ref = "ABS001", order_number = "WEB-9001", order_date = "2025-06-20",
                items = new[] { Line("BOLT-M6", 60, 0.5m, 5m), Line("LAMP-LED", 2, 12m) },
            },
        });
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        var number = (string)result["result"]!;
        // From Line: BOLT-M6 60 × 0.50 = 30.00 net and 6.00 VAT, LAMP-LED 2 × 12 = 24.00 net and
        // 4.80 VAT, giving 54.0 net and 10.8 VAT for the order.
        Assert.Equal("ABS001|2025-06-20|54.0|10.8", Sql($"SELECT ACCOUNT_REF, ORDER_DATE, NET_AMOUNT, TAX_AMOUNT FROM SALES_ORDER WHERE ORDER_NUMBER = {number} AND CUST_ORDER_NUMBER = 'WEB-9001';"));
        Assert.Equal("1|BOLT-M6|60.0\n2|LAMP-LED|2.0", Sql($"SELECT ITEM_NUMBER, STOCK_CODE, QUANTITY FROM SOP_ITEM WHERE ORDER_NUMBER = {number} ORDER BY ITEM_NUMBER;"));
        // Only BOLT-M6 carried an expected rate, 5 against the table's 10, and exactly one
        // mismatch is reported; LAMP-LED sent none.
        var mismatch = result["discount_mismatches"]!.AsArray().Single()!;
        Assert.Equal("BOLT-M6", (string)mismatch["stock_code"]!);
        Assert.Equal(10m, (decimal)mismatch["sage_discount_rate"]!);
    }

    [Fact]
    public void CreateSalesOrder_RefusesAnUnknownCustomerAndAClosedPeriod_WritingNothing()
    {
        // Counted before both refusals so the final check proves neither wrote an order.
        var before = Sql("SELECT COUNT(*) FROM SALES_ORDER;");
        var unknown = Write("create_sales_order", new { order = new { sage_account_ref = "NOSUCH", order_date = "2025-06-20", items = new[] { Line("BOLT-M6", 1, 1m) } } });
        Assert.False((bool)unknown["success"]!);
        Assert.Contains("Customer account NOSUCH not found", (string)unknown["error"]!);

        // The ledger is closed to 2025-03-31.
        var closed = Write("create_sales_order", new { order = new { sage_account_ref = "ABS001", order_date = "2025-03-15", items = new[] { Line("BOLT-M6", 1, 1m) } } });
        Assert.False((bool)closed["success"]!);
        // The refusal message names the order date that fell in the closed period.
        Assert.Contains("2025-03-15", (string)closed["error"]!);
        Assert.Equal(before, Sql("SELECT COUNT(*) FROM SALES_ORDER;"));
    }

    [Fact]
    public void UpdateSalesOrder_RewritesHeaderAndLines_AndALockedOrderIsRefused()
    {
        var number = (string)Write("create_sales_order", new { order = new { sage_account_ref = "BRI002", order_date = "2025-06-21", items = new[] { Line("BOLT-M6", 4, 1m) } } })["result"]!;

        var updated = Write("update_sales_order", new
        {
            order = new { sage_order_number = number, order_number = "WEB-9002", order_date = "2025-06-21", despatch_date = "2025-06-25", items = new[] { Line("LAMP-LED", 3, 10m) } },
        });
        Assert.True((bool)updated["success"]!, (string?)updated["error"]);
        // The update replaced the header fields sent and swapped the BOLT-M6 line for one LAMP-LED
        // line, 3 × 10 = 30.0 net.
        Assert.Equal("WEB-9002|2025-06-25|30.0", Sql($"SELECT CUST_ORDER_NUMBER, DESPATCH_DATE, NET_AMOUNT FROM SALES_ORDER WHERE ORDER_NUMBER = {number};"));
        Assert.Equal("LAMP-LED|3.0", Sql($"SELECT STOCK_CODE, QUANTITY FROM SOP_ITEM WHERE ORDER_NUMBER = {number};"));
        // A header-only update keeps what it does not send.
        Assert.True((bool)Write("update_sales_order", new { order = new { sage_order_number = number, order_number = "WEB-9012" } })["success"]!);
        // The despatch and order dates from the full update survive the header-only one, which
        // sent just the customer order number.
        Assert.Equal("WEB-9012|2025-06-25|2025-06-21", Sql($"SELECT CUST_ORDER_NUMBER, DESPATCH_DATE, ORDER_DATE FROM SALES_ORDER WHERE ORDER_NUMBER = {number};"));

        // Another user, in a process still running on this machine, has the order open.
        Sql($"INSERT INTO ENGINE_LOCKS (TABLE_NAME, RECORD_KEY, WORKSPACE_ID, PID, HOST, LOCKED_AT) VALUES ('SALES_ORDER', '{number}', 'other', {Environment.ProcessId}, '{Environment.MachineName}', '2025-06-21 10:00:00');");
        // The lock row uses this test process's id and machine name, so it belongs to a process
        // alive on this machine.
        var locked = Write("update_sales_order", new { order = new { sage_order_number = number, order_number = "WEB-LOCKED", order_date = "2025-06-21" } });
        Assert.False((bool)locked["success"]!);
        Assert.Contains("Record is locked by another user", (string)locked["error"]!);
        // The refused update left the customer order number from the last successful update.
        Assert.Equal("WEB-9012", Sql($"SELECT CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = {number};"));
        // The lock row is removed so later tests on the shared database can update the order.
        Sql($"DELETE FROM ENGINE_LOCKS WHERE WORKSPACE_ID = 'other';");
    }

    [Fact]
    public void CreateInvoice_PostsTheInvoice()
    {
        var result = Write("create_invoice", new
        {
            invoice = new
            {
                sage_account_ref = "ABS001", invoice_type = "SI", invoice_date = "2025-06-23", order_number = "WEB-9003",
                delivery_name = "Abbey Stores", items = new[] { Line("LAMP-LED", 1, 12m) },
            },
        });
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        // Created unposted, POSTED_CODE 0, with type code 1 for SI; 1 × 12 = 12.0 net plus 2.40
        // VAT gives 14.4 gross.
        Assert.Equal("1|0|12.0|14.4|Abbey Stores", Sql($"SELECT INVOICE_TYPE_CODE, POSTED_CODE, NET_AMOUNT, GROSS_AMOUNT, DELIVERY_NAME FROM INVOICE WHERE INVOICE_NUMBER = {result["result"]};"));
    }

    [Fact]
    public void CreatePurchaseOrder_PostsTheOrder_AndRefusesAnUnknownSupplier()
    {
        var result = Write("create_purchase_order", new { order = new { sage_account_ref = "FAS001", order_date = "2025-06-24", items = new[] { Line("BOLT-M6", 100, 0.2m) } } });
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        // 100 × 0.20 = 20.0 net, written as one POP_ITEM line.
        Assert.Equal("FAS001|20.0|1", Sql($"SELECT ACCOUNT_REF, NET_AMOUNT, (SELECT COUNT(*) FROM POP_ITEM WHERE ORDER_NUMBER = {result["result"]}) FROM PURCHASE_ORDER WHERE ORDER_NUMBER = {result["result"]};"));

        // ABS001 is a customer account, so it is not found as a supplier.
        var unknown = Write("create_purchase_order", new { order = new { sage_account_ref = "ABS001", order_date = "2025-06-24" } });
        Assert.Contains("Supplier account ABS001 not found", (string)unknown["error"]!);
    }

    [Fact]
    public void PostSo_InvoicesTheOrderAndPostsItToTheLedger_Once()
    {
        var order = (string)Write("create_sales_order", new { order = new { sage_account_ref = "CAS003", order_number = "WEB-9004", order_date = "2025-06-25", items = new[] { Line("LAMP-LED", 2, 10m) } } })["result"]!;
        // Balance read after the order exists and before posting, so the check measures only the
        // posting.
        var balance = decimal.Parse(Sql("SELECT BALANCE FROM SALES_LEDGER WHERE ACCOUNT_REF = 'CAS003';"));

        // The mode prints the invoice number on a line of its own.
        string Printed(string output) => output.Split('\n').Select(l => l.Trim()).Last(l => l.Length > 0 && l.All(char.IsDigit));
        // The mode invoices and posts the order: 2 × 10 = 20.00 net plus 4.00 VAT gives 24.0
        // gross, the amount added to the customer's balance.
        var invoice = Printed(Mode("--post-so", order));
        // The invoice keeps the sales order number and the customer's order reference WEB-9004.
        Assert.Equal($"1|1|CAS003|{order}|WEB-9004|24.0", Sql($"SELECT INVOICE_TYPE_CODE, POSTED_CODE, ACCOUNT_REF, ORDER_NUMBER, CUSTOMER_ORDER_NUMBER, GROSS_AMOUNT FROM INVOICE WHERE INVOICE_NUMBER = {invoice};"));
        Assert.Equal("SI|24.0|4000|20.0", Sql($"SELECT h.TYPE, h.GROSS_AMOUNT, s.NOMINAL_CODE, s.NET_AMOUNT FROM AUDIT_HEADER h JOIN AUDIT_SPLIT s ON s.HEADER_NUMBER = h.TRAN_NUMBER WHERE s.INV_REF = '{invoice}';"));
        Assert.Equal(balance + 24m, decimal.Parse(Sql("SELECT BALANCE FROM SALES_LEDGER WHERE ACCOUNT_REF = 'CAS003';")));

        // Posting it again finds the invoice already made from it.
        Assert.Equal(invoice, Printed(Mode("--post-so", order)));
        // Only one invoice exists for the order after both runs.
        Assert.Equal("1", Sql($"SELECT COUNT(*) FROM INVOICE WHERE ORDER_NUMBER = '{order}';"));
    }

    [Fact]
    public void DeleteInvoice_DeletesAnUnpostedInvoice_AndRefusesAPostedOne()
    {
        var invoice = (string)Write("create_invoice", new { invoice = new { sage_account_ref = "ABS001", invoice_date = "2025-06-26", items = new[] { Line("BOLT-M6", 1, 1m) } } })["result"]!;
        // The lowest posted invoice in the company serves as one that must not be deleted.
        var posted = Sql("SELECT MIN(INVOICE_NUMBER) FROM INVOICE WHERE POSTED_CODE = 1;");

        // One run handles three numbers and reports each separately: the new unposted invoice, the
        // posted one, and 9999, which the test expects not to exist.
        var output = Mode("--delete-invoice", invoice, posted, "9999");
        Assert.Contains($"Deleted invoice {invoice}", output);
        Assert.Contains($"FAILED to delete {posted}: Invoice {posted} not deleted: Invoice {posted} is posted to the ledger", output);
        Assert.Contains("FAILED to delete 9999: Invoice 9999 not found", output);
        // The deleted invoice and its lines are gone (0, 0) and the posted one remains (1).
        Assert.Equal("0|0|1", Sql($"SELECT (SELECT COUNT(*) FROM INVOICE WHERE INVOICE_NUMBER = {invoice}), (SELECT COUNT(*) FROM INVOICE_ITEM WHERE INVOICE_NUMBER = {invoice}), (SELECT COUNT(*) FROM INVOICE WHERE INVOICE_NUMBER = {posted});"));
    }

    [Fact]
    public void AmendInvoice_ChangesALinesTexts_AndRefusesALineTheInvoiceHasNot()
    {
        // Uses the lowest posted sales invoice already in the company, with its account, so the
        // amendment is tried on a posted invoice.
        var invoice = int.Parse(Sql("SELECT MIN(INVOICE_NUMBER) FROM INVOICE WHERE POSTED_CODE = 1 AND INVOICE_TYPE_CODE = 1;"));
        var account = Sql($"SELECT ACCOUNT_REF FROM INVOICE WHERE INVOICE_NUMBER = {invoice};");
        JsonNode Amend(int id, string comment, params int[] items)
        {
            // Each item number becomes one line amendment setting comment_1 and text.
            _svc.Emit("amend_invoice", new { request_id = id, invoice_number = invoice, account, lines = items.Select(item => new { item_number = item, comment_1 = comment, text = "Left at the gate" }) });
            JsonNode? result = null;
            _svc.Await(() => (result = _svc.Events("invoice_amend_result").FirstOrDefault(e => (int?)e["request_id"] == id)) != null, "invoice_amend_result");
            return result!;
        }

        var done = Amend(7201, "Box 3 of 4", 1);
        Assert.True((bool)done["ok"]!, (string?)done["error"]);
        // One line is sent with two fields set, and the answer counts 2 changed and reports the
        // invoice as posted.
        Assert.Equal(2, (int)done["changed"]!);
        Assert.True((bool)done["posted"]!);
        Assert.Equal("Box 3 of 4|Left at the gate", Sql($"SELECT COMMENT_1, TEXT FROM INVOICE_ITEM WHERE INVOICE_NUMBER = {invoice} AND ITEM_NUMBER = 1;"));

        // Refused for line 99, the amendment leaves line 1 as it was too.
        var refused = Amend(7202, "Box 4 of 4", 1, 99);
        // The error names the line the invoice does not have.
        Assert.False((bool)refused["ok"]!);
        Assert.Equal($"Invoice {invoice} has no line 99", (string)refused["error"]!);
        Assert.Equal("Box 3 of 4", Sql($"SELECT COMMENT_1 FROM INVOICE_ITEM WHERE INVOICE_NUMBER = {invoice} AND ITEM_NUMBER = 1;"));
    }
    [Fact]
    public void Queue_SalesOrderDelete_RemovesTheOrderAndItsLines()
    {
        var number = (string)Write("create_sales_order", new { order = new { sage_account_ref = "CAS003", order_date = "2025-06-22", items = new[] { Line("BOLT-M6", 1, 1m) } } })["result"]!;
        // A delete takes the order number as entity code with an empty payload.
        var ack = Queue("sales_order", "delete", number, new { });
        Assert.Equal("complete", (string)ack["kind"]!);
        // Both the header and its SOP_ITEM lines are gone.
        Assert.Equal("0|0", Sql($"SELECT (SELECT COUNT(*) FROM SALES_ORDER WHERE ORDER_NUMBER = {number}), (SELECT COUNT(*) FROM SOP_ITEM WHERE ORDER_NUMBER = {number});"));
    }

    [Fact]
    public void Queue_InvoiceWithSerials_StampsTheSerialsOnItsLines()
    {
        // The serial is tied to the LAMP-LED line by its stock code.
        var ack = Queue("invoice_create", "insert", null, new
        {
            sage_account_ref = "BRI002", invoice_type = "SI", invoice_date = "2025-06-23",
            items = new[] { Line("LAMP-LED", 1, 12m) }, serials_by_stock_code = new Dictionary<string, string> { ["LAMP-LED"] = "L-0001" },
        });
        Assert.Equal("complete", (string)ack["kind"]!);
        // The ack's sage_ref holds the new invoice number, and the serial is stored in COMMENT_1
        // with an SN: prefix.
        Assert.Equal("SN: L-0001", Sql($"SELECT COMMENT_1 FROM INVOICE_ITEM WHERE INVOICE_NUMBER = {ack["body"]!["sage_ref"]};"));
    }

    [Fact]
    public void Queue_PurchaseOrderUpdateAndDelete()
    {
        var number = (string)Write("create_purchase_order", new { order = new { sage_account_ref = "TIM002", order_date = "2025-06-24", items = new[] { Line("BOLT-M6", 10, 0.2m) } } })["result"]!;
        // The update replaces the date and the lines: 5 × 11 = 55.0 net, and GROUP_CONCAT shows
        // LAMP-LED as the only stock code left.
        var updated = Queue("purchase_order", "update", number, new { order_date = "2025-06-27", items = new[] { Line("LAMP-LED", 5, 11m) } });
        Assert.Equal("complete", (string)updated["kind"]!);
        Assert.Equal("2025-06-27|55.0|LAMP-LED", Sql($"SELECT ORDER_DATE, NET_AMOUNT, (SELECT GROUP_CONCAT(STOCK_CODE) FROM POP_ITEM WHERE ORDER_NUMBER = {number}) FROM PURCHASE_ORDER WHERE ORDER_NUMBER = {number};"));

        Assert.Equal("complete", (string)Queue("purchase_order", "delete", number, new { })["kind"]!);
        Assert.Equal("0", Sql($"SELECT COUNT(*) FROM POP_ITEM WHERE ORDER_NUMBER = {number};"));
    }

    [Fact]
    public void Queue_DespatchAndDelivery_MoveTheStock_AndRefuseMoreThanOrdered()
    {
        // A 3-lamp sales order and a 10-lamp purchase order give stock to despatch and to receive.
        var so = (string)Write("create_sales_order", new { order = new { sage_account_ref = "ABS001", order_date = "2025-06-28", items = new[] { Line("LAMP-LED", 3, 24.95m) } } })["result"]!;
        var po = (string)Write("create_purchase_order", new { order = new { sage_account_ref = "FAS001", order_date = "2025-06-28", items = new[] { Line("LAMP-LED", 10, 11.75m) } } })["result"]!;
        var stock = decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';"));

        // Despatching 2 of the 3 ordered lamps writes a GO stock transaction of −2 referenced by
        // the order, with the tracking number in its details, and sets the order's despatch date.
        var sent = Queue("so_dispatch", "insert", null, new { so_number = so, despatch_date = "2025-06-29", tracking_number = "TRK123", lines = new[] { new { stock_code = "LAMP-LED", quantity = 2 } } });
        Assert.Equal("complete", (string)sent["kind"]!);
        Assert.Equal("GO|-2.0|TRK123", Sql($"SELECT TYPE, QUANTITY, DETAILS FROM STOCK_TRAN WHERE REFERENCE = 'SO {so}';"));
        Assert.Equal("2025-06-29", Sql($"SELECT DESPATCH_DATE FROM SALES_ORDER WHERE ORDER_NUMBER = {so};"));
        // Only 1 lamp is left to send, so a second despatch of 2 fails.
        var more = Queue("so_dispatch", "insert", null, new { so_number = so, lines = new[] { new { stock_code = "LAMP-LED", quantity = 2 } } });
        Assert.Equal("failed", (string)more["kind"]!);
        Assert.Contains("LAMP-LED: 2 is more than the 1 left", (string)more["body"]!["error"]!);

        Assert.Equal("complete", (string)Queue("po_delivery", "insert", null, new { po_number = po, lines = new[] { new { stock_code = "LAMP-LED", quantity = 10 } } })["kind"]!);
        // Stock moved only by the 2 despatched and the 10 delivered; the refused despatch moved
        // none.
        Assert.Equal(stock - 2 + 10, decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';")));
    }

    [Fact]
    public void Queue_CreditNoteAndStandaloneInvoice_ArePostedOncePerReference()
    {
        // One lamp at 24.95 plus VAT rounded to 4.99 gives the 29.94 gross checked below; the RMA
        // number becomes the credit note's reference.
        var credit = new { rma_number = "RMA-77", sage_account_ref = "BRI002", details = "Damaged lamp", items = new[] { Line("LAMP-LED", 1, 24.95m) } };
        var first = Queue("credit_note", "insert", null, credit);
        Assert.Equal("complete", (string)first["kind"]!);
        // Type code 2, posted.
        Assert.Equal("2|1|29.94", Sql("SELECT INVOICE_TYPE_CODE, POSTED_CODE, GROSS_AMOUNT FROM INVOICE WHERE REFERENCE = 'RMA-77';"));
        Assert.Equal("SC", Sql($"SELECT TYPE FROM AUDIT_HEADER WHERE TRAN_NUMBER = {first["body"]!["sage_ref"]};"));
        // Queuing the same credit note again answers with the first transaction rather than making
        // a second credit.
        Assert.Equal((string?)first["body"]!["sage_ref"], (string?)Queue("credit_note", "insert", null, credit)["body"]!["sage_ref"]);

        var web = new { web_order_ref = "WEB-5005", sage_account_ref = "CAS003", invoice_date = "2025-06-30", items = new[] { Line("BOLT-M6", 2, 8.5m) } };
        Assert.Equal("complete", (string)Queue("invoice_post_standalone", "insert", null, web)["kind"]!);
        // Queuing the same web order twice completes both times yet leaves one posted invoice for
        // it.
        Assert.Equal("complete", (string)Queue("invoice_post_standalone", "insert", null, web)["kind"]!);
        Assert.Equal("1|1", Sql("SELECT COUNT(*), MAX(POSTED_CODE) FROM INVOICE WHERE ORDER_NUMBER = 'WEB-5005';"));
        // The stock movement is referenced by the invoice number as text: 2 BOLT-M6 out.
        Assert.Equal("GO|-2.0", Sql("SELECT TYPE, QUANTITY FROM STOCK_TRAN WHERE REFERENCE = (SELECT CAST(INVOICE_NUMBER AS TEXT) FROM INVOICE WHERE ORDER_NUMBER = 'WEB-5005');"));
    }

    [Fact]
    public void Queue_StandaloneInvoice_BeyondTheStockHeld_IsRefused_UnlessTheAutoCorrectionMayCountItIn()
    {
        // Holding is read first so the line can ask for 3 more than is held, whatever earlier
        // tests left.
        var held = decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'DESK-120';"));
        object Web(string reference, bool autoCorrect) => new
        {
            web_order_ref = reference, sage_account_ref = "ABS001", invoice_date = "2025-06-30", auto_correct_stock = autoCorrect, auto_correct_max_qty = 5,
            items = new[] { Line("DESK-120", held + 3, 179.99m) },
        };

        var refused = Queue("invoice_post_standalone", "insert", null, Web("WEB-5006", false));
        // Without auto-correction the item fails, naming the held and invoiced quantities with up
        // to two decimals, and no invoice is made.
        Assert.Contains($"Not enough DESK-120 in stock: {held:0.##} held, {held + 3:0.##} invoiced", (string)refused["body"]!["error"]!);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM INVOICE WHERE ORDER_NUMBER = 'WEB-5006';"));

        Assert.Equal("complete", (string)Queue("invoice_post_standalone", "insert", null, Web("WEB-5007", true))["kind"]!);
        // With it, an AI adjustment of 3 comes first by transaction number, then the invoice's GO
        // takes out held + 3, leaving 0.0; the invariant culture keeps the decimal point sqlite3
        // prints.
        Assert.Equal("AI|3.0\nGO|" + (-(held + 3)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
            Sql("SELECT TYPE, QUANTITY FROM STOCK_TRAN WHERE DETAILS LIKE '%' || (SELECT INVOICE_NUMBER FROM INVOICE WHERE ORDER_NUMBER = 'WEB-5007') ORDER BY TRAN_NUMBER;"));
        Assert.Equal("0.0", Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'DESK-120';"));
    }

    [Fact]
    public void Queue_DiscountSettingsAndAProductsTable_AreWritten()
    {
        // invoice_discounts true is stored as 1.
        Assert.Equal("complete", (string)Queue("discount_settings", "update", null, new { invoice_discounts = true, discount_decimals = 3 })["kind"]!);
        Assert.Equal("1|3", Sql("SELECT INVOICE_DISCOUNTS, DISCOUNT_DECIMALS FROM DISCOUNT_SETTINGS;"));

        var levels = new[] { new { level = 1, quantity = 100, discount_rate = 12.5 } };
        // A product's levels are upserted with its stock code as the entity code; the single
        // level, 12.5 % from 100 units, is read back.
        Assert.Equal("complete", (string)Queue("product_discounts", "upsert", "LAMP-LED", new { levels })["kind"]!);
        Assert.Equal("1|100.0|12.5", Sql("SELECT LEVEL, QUANTITY, DISCOUNT_RATE FROM STOCK_DISCOUNT WHERE STOCK_CODE = 'LAMP-LED';"));
        var unknown = Queue("product_discounts", "upsert", "NO-SUCH", new { levels });
        // An unknown stock code fails with a message naming it.
        Assert.Contains("Product NO-SUCH not found", (string)unknown["body"]!["error"]!);
    }
}
