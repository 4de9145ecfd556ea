using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The order and invoice writes, sent as the backend sends them, read back from the company.</summary>
[Collection("Running service")]
public class OrderWriteTests
{
    private readonly RunningService _svc;

    public OrderWriteTests(RunningService svc) => _svc = svc;

    private string Sql(string sql) => DemoCompany.Run("sqlite3", _svc.Database, sql).Trim();

    /// <summary>Sends a write event and gives its write_result.</summary>
    private JsonNode Write(string evt, object data)
    {
        var id = evt + "-" + Guid.NewGuid().ToString("N")[..8];
        var payload = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(data))!.AsObject();
        payload["request_id"] = id;
        _svc.Emit(evt, payload);
        JsonNode? result = null;
        _svc.Await(() => (result = _svc.Events("write_result").FirstOrDefault(e => (string?)e["requestId"] == id)) != null, evt + " write_result");
        return result!;
    }

    /// <summary>Queues a write item and gives its ack.</summary>
    private JsonNode Queue(string entityType, string operation, string? code, object payload)
    {
        var item = _svc.Admin.PostAsJsonAsync("admin/queue", new { entity_type = entityType, operation, entity_code = code, payload })
            .Result.Content.ReadFromJsonAsync<JsonNode>().Result!;
        var id = (int)item["id"]!;
        JsonNode? ack = null;
        _svc.Await(() => (ack = _svc.Get("admin/store/acks")!.AsArray().FirstOrDefault(a => (int?)a!["id"] == id)) != null,
            entityType + " ack", 120);
        return ack!;
    }

    private static object Line(string code, decimal qty, decimal price, decimal? expectedRate = null) => new
    {
        stock_code = code, description = code + " line", quantity = qty, unit_price = price,
        net_amount = qty * price, tax_amount = Math.Round(qty * price * 0.2m, 2), tax_code = "T1", nominal_code = "4000",
        discount_rate_expected = expectedRate,
    };

    [Fact]
    public void ReadNextInvoiceNumber_AnswersTheNumberAfterTheLast()
    {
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
        Assert.Equal("ABS001|2025-06-20|54.0|10.8", Sql($"SELECT ACCOUNT_REF, ORDER_DATE, NET_AMOUNT, TAX_AMOUNT FROM SALES_ORDER WHERE ORDER_NUMBER = {number} AND CUST_ORDER_NUMBER = 'WEB-9001';"));
        Assert.Equal("1|BOLT-M6|60.0\n2|LAMP-LED|2.0", Sql($"SELECT ITEM_NUMBER, STOCK_CODE, QUANTITY FROM SOP_ITEM WHERE ORDER_NUMBER = {number} ORDER BY ITEM_NUMBER;"));
        var mismatch = result["discount_mismatches"]!.AsArray().Single()!;
        Assert.Equal("BOLT-M6", (string)mismatch["stock_code"]!);
        Assert.Equal(10m, (decimal)mismatch["sage_discount_rate"]!);
    }

    [Fact]
    public void CreateSalesOrder_RefusesAnUnknownCustomerAndAClosedPeriod_WritingNothing()
    {
        var before = Sql("SELECT COUNT(*) FROM SALES_ORDER;");
        var unknown = Write("create_sales_order", new { order = new { sage_account_ref = "NOSUCH", order_date = "2025-06-20", items = new[] { Line("BOLT-M6", 1, 1m) } } });
        Assert.False((bool)unknown["success"]!);
        Assert.Contains("Customer account NOSUCH not found", (string)unknown["error"]!);

        // The ledger is closed to 2025-03-31.
        var closed = Write("create_sales_order", new { order = new { sage_account_ref = "ABS001", order_date = "2025-03-15", items = new[] { Line("BOLT-M6", 1, 1m) } } });
        Assert.False((bool)closed["success"]!);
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
        Assert.Equal("WEB-9002|2025-06-25|30.0", Sql($"SELECT CUST_ORDER_NUMBER, DESPATCH_DATE, NET_AMOUNT FROM SALES_ORDER WHERE ORDER_NUMBER = {number};"));
        Assert.Equal("LAMP-LED|3.0", Sql($"SELECT STOCK_CODE, QUANTITY FROM SOP_ITEM WHERE ORDER_NUMBER = {number};"));

        // Another user, in a process still running on this machine, has the order open.
        Sql($"INSERT INTO ENGINE_LOCKS (TABLE_NAME, RECORD_KEY, WORKSPACE_ID, PID, HOST, LOCKED_AT) VALUES ('SALES_ORDER', '{number}', 'other', {Environment.ProcessId}, '{Environment.MachineName}', '2025-06-21 10:00:00');");
        var locked = Write("update_sales_order", new { order = new { sage_order_number = number, order_number = "WEB-LOCKED", order_date = "2025-06-21" } });
        Assert.False((bool)locked["success"]!);
        Assert.Contains("Record is locked by another user", (string)locked["error"]!);
        Assert.Equal("WEB-9002", Sql($"SELECT CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = {number};"));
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
        Assert.Equal("1|0|12.0|14.4|Abbey Stores", Sql($"SELECT INVOICE_TYPE_CODE, POSTED_CODE, NET_AMOUNT, GROSS_AMOUNT, DELIVERY_NAME FROM INVOICE WHERE INVOICE_NUMBER = {result["result"]};"));
    }

    [Fact]
    public void CreatePurchaseOrder_PostsTheOrder_AndRefusesAnUnknownSupplier()
    {
        var result = Write("create_purchase_order", new { order = new { sage_account_ref = "FAS001", order_date = "2025-06-24", items = new[] { Line("BOLT-M6", 100, 0.2m) } } });
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        Assert.Equal("FAS001|20.0|1", Sql($"SELECT ACCOUNT_REF, NET_AMOUNT, (SELECT COUNT(*) FROM POP_ITEM WHERE ORDER_NUMBER = {result["result"]}) FROM PURCHASE_ORDER WHERE ORDER_NUMBER = {result["result"]};"));

        var unknown = Write("create_purchase_order", new { order = new { sage_account_ref = "ABS001", order_date = "2025-06-24" } });
        Assert.Contains("Supplier account ABS001 not found", (string)unknown["error"]!);
    }
}
