/*
 * Drives the running service through its two write paths and checks the company database after
 * each write. The first path is socket events, answered with write_result or nominal_write_result.
 * The second is admin/queue items, which the service reports back in the store's acks. Each test
 * waits for the service's own answer before it queries with sqlite3, since the service carries out
 * the writes on its own schedule. The tests share one service through the collection, so they
 * depend on the demo company's seeded rows and balances, and each test uses codes the others do
 * not touch.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The master-record writes (products, stock, customers, suppliers, nominal accounts, prices) as
/// the backend asks for them: a socket event or a write-queue item to the running service, the
/// answer it sends back, and the company data read back afterwards.
/// </summary>
[Collection("Running service")]
public class RecordWriteTests
{
    /// <summary>
    /// The service shared by the whole collection; anything written here stays for the later tests
    /// in it.
    /// </summary>
    private readonly RunningService _svc;

    public RecordWriteTests(RunningService svc) => _svc = svc;

    /// <summary>
    /// Runs the query through the sqlite3 command line against the service's database file; its
    /// output separates columns with pipes, which is why the expected values read like a|b|c, and
    /// Trim drops the trailing newline.
    /// </summary>
    private string Sql(string query) => DemoCompany.Run("sqlite3", _svc.Database, query).Trim();

    private JsonNode WriteResult(string requestId)
    {
        JsonNode? found = null;
        // Polls the events the service has sent until a write_result carries this requestId; the
        // lambda assigns found as a side effect, so the matching event is at hand once Await
        // returns, and the text names what was awaited.
        _svc.Await(() => (found = _svc.Events("write_result").FirstOrDefault(e => (string?)e["requestId"] == requestId)) != null,
            "write_result " + requestId);
        return found!;
    }

    /// <summary>Queues one write and returns the service's report on it (complete, failed, ...).</summary>
    private JsonNode Queue(string entityType, string operation, string? entityCode, object payload, int seconds = 120)
    {
        // The anonymous object's property names become the snake_case JSON fields of the queue
        // item, and entity_code may be null for items that carry their own keys in the payload.
        var response = _svc.Admin.PostAsJsonAsync("admin/queue",
            new { entity_type = entityType, operation, entity_code = entityCode, payload }).Result;
        // The queue answers with the new item's id, which is the only link to the report the
        // service later posts into admin/store/acks.
        var id = (int)JsonNode.Parse(response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result)!["id"]!;
        JsonNode? ack = null;
        // Re-reads the whole ack list on each poll and keeps the one whose id matches; seconds
        // lets a caller shorten the wait, as the quiet-round test does to show that the item was
        // taken early.
        _svc.Await(() => (ack = _svc.Get("admin/store/acks")!.AsArray().FirstOrDefault(a => (int?)a!["id"] == id)) != null,
            $"the report on queue item {id} ({entityType} {operation})", seconds);
        return ack!;
    }

    /// <summary>
    /// An ack of any other kind fails the test with its full JSON as the message, so the service's
    /// error body appears in the output.
    /// </summary>
    private static void Completed(JsonNode ack) => Assert.True((string?)ack["kind"] == "complete", ack.ToJsonString());

    [Fact]
    public void CreateAndUpdateProduct_AreAnsweredAndReadBack()
    {
        // The create sends sale_price 12.5 and qty_in_stock 99, but the read-back below expects
        // QTY_IN_STOCK 0.0, so the quantity given here is not written.
        _svc.Emit("create_product", new
        {
            request_id = "rw-create-1",
            product = new { sage_stock_code = "RW-NEW", description = "Record write widget", sale_price = 12.5, cost_price = 4, reorder_level = 3, qty_in_stock = 99 },
        });
        var created = WriteResult("rw-create-1");
        Assert.True((bool)created["success"]!, (string?)created["error"]);
        // On success the result carries the stock code that was created.
        Assert.Equal("RW-NEW", (string?)created["result"]);
        // The quantity in stock is left to stock movements.
        Assert.Equal("Record write widget|12.5|0.0", Sql("SELECT DESCRIPTION, SALES_PRICE, QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'RW-NEW';"));

        // The update omits qty_in_stock and raises reorder_level to 5; the read-back shows
        // SALES_PRICE 14.0 and REORDER_LEVEL 5.0.
        _svc.Emit("update_product", new
        {
            request_id = "rw-update-1",
            product = new { sage_stock_code = "RW-NEW", description = "Renamed widget", sale_price = 14, cost_price = 4, reorder_level = 5 },
        });
        Assert.True((bool)WriteResult("rw-update-1")["success"]!);
        Assert.Equal("Renamed widget|14.0|5.0", Sql("SELECT DESCRIPTION, SALES_PRICE, REORDER_LEVEL FROM STOCK WHERE STOCK_CODE = 'RW-NEW';"));

        // A code that is taken is refused.
        _svc.Emit("create_product", new { request_id = "rw-create-2", product = new { sage_stock_code = "RW-NEW", description = "Again" } });
        var again = WriteResult("rw-create-2");
        // A taken code answers with success false and an error saying it already exists; the
        // record is not overwritten.
        Assert.False((bool)again["success"]!);
        Assert.Contains("already exists", (string?)again["error"]);
    }

    [Fact]
    public void UpdateProduct_HeldByAnotherUser_IsRefusedWithTheEnginesMessage()
    {
        // A second workspace logs in as SYNC on the same data path and holds CHAIR-OAK in edit, so
        // the service's update meets a locked record.
        var other = new SdoStandIn.SdoEngine34().Workspaces.Add("another user");
        other.Connect(Path.Combine(_svc.CompanyDir, "ACCDATA"), "SYNC", "manager", "");
        try
        {
            var stock = (SdoStandIn.RecordObject)other.CreateObject("StockRecord");
            stock.Fields.Item("STOCK_CODE").Value = "CHAIR-OAK";
            // Find and Edit must both succeed, otherwise the record is not held and the refusal
            // below would prove nothing.
            Assert.True(stock.Find(false) && stock.Edit());

            _svc.Emit("update_product", new
            {
                request_id = "rw-locked-1",
                product = new { sage_stock_code = "CHAIR-OAK", description = "Changed while held", sale_price = 1 },
            });
            var result = WriteResult("rw-locked-1");
            Assert.False((bool)result["success"]!);
            Assert.Equal("Record is locked by another user", (string?)result["error"]);
            // The description must be unchanged, so a refused write leaves no partial update
            // behind.
            Assert.NotEqual("Changed while held", Sql("SELECT DESCRIPTION FROM STOCK WHERE STOCK_CODE = 'CHAIR-OAK';"));
        }
        finally
        {
            // Disconnecting in finally releases the held record and the SYNC login even when an
            // assertion fails, since later tests in the collection use the same company.
            other.Disconnect();
        }
    }

    [Fact]
    public void AdjustStock_PostsAMovementAndMovesTheQuantity()
    {
        // The quantity is read first because earlier tests in the collection may already have
        // moved LAMP-LED.
        var before = decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';"));
        _svc.Emit("adjust_stock", new { request_id = "rw-adjust-1", stock_code = "LAMP-LED", quantity_change = -3, reason = "Breakage" });
        var result = WriteResult("rw-adjust-1");
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        Assert.Equal(before - 3, decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';")));
        // A change of -3 posts an AO movement dated today with QUANTITY -3.0 and QTY_USED 3.0 and
        // a COST_PRICE the event did not carry; the reason becomes the REFERENCE that finds the
        // row.
        Assert.Equal($"AO|{DateTime.Today:yyyy-MM-dd}|-3.0|3.0|11.75",
            Sql("SELECT TYPE, DATE, QUANTITY, QTY_USED, COST_PRICE FROM STOCK_TRAN WHERE STOCK_CODE = 'LAMP-LED' AND REFERENCE = 'Breakage';"));

        // A movement today in a period the site has closed is refused before Sage is touched.
        _svc.Emit("adjust_stock", new { request_id = "rw-adjust-2", stock_code = "LAMP-LED", quantity_change = 1, reason = "Closed", closed_to = $"{DateTime.Today:yyyy-MM-dd}" });
        // closed_to set to today puts today inside a closed period, so the answer's error starts
        // with ledger_period_closed and no STOCK_TRAN row with that reference exists.
        Assert.StartsWith("ledger_period_closed", (string?)WriteResult("rw-adjust-2")["error"]);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM STOCK_TRAN WHERE REFERENCE = 'Closed';"));

        // A queued adjustment with its own cost price; an unknown product is refused.
        Completed(Queue("stock_adjustment", "insert", null,
            new { stock_code = "LAMP-LED", quantity = 10, adjustment_type = "in", reference = "Count 7", cost_price = 9.5 }));
        // adjustment_type in posts an AI movement, and the stored COST_PRICE is the 9.5 from the
        // payload.
        Assert.Equal("AI|10.0|9.5", Sql("SELECT TYPE, QUANTITY, COST_PRICE FROM STOCK_TRAN WHERE REFERENCE = 'Count 7';"));
        // An unknown code sent as a stock_movement item is reported with kind failed, and its
        // message sits under body.error.
        var unknown = Queue("stock_movement", "insert", null, new { stock_code = "NO-SUCH", quantity = 1, reference = "x" });
        Assert.Equal("failed", (string?)unknown["kind"]);
        Assert.Contains("Product NO-SUCH not found", (string?)unknown["body"]!["error"]);
    }

    [Fact]
    public void CustomerUpdate_WritesOnlyTheFieldsTheItemCarried()
    {
        // The item carries only telephone and credit_limit, so the name and email in the read-back
        // must be the values the customer already had.
        Completed(Queue("customer", "update", "BRI002", new { telephone = "01604 999000", credit_limit = 4000 }));
        // The name, absent from the item, is kept rather than blanked.
        Assert.Equal("Bright Interiors|01604 999000|4000.0|tom@bright.example",
            Sql("SELECT NAME, TELEPHONE, CREDIT_LIMIT, EMAIL FROM SALES_LEDGER WHERE ACCOUNT_REF = 'BRI002';"));

        // A new customer starts with BALANCE 0.0, and on_hold true is stored as 1.
        Completed(Queue("customer", "insert", "NEW100", new { name = "New Account Ltd", email = "a@new.example", on_hold = true }));
        Assert.Equal("New Account Ltd|1|0.0", Sql("SELECT NAME, ON_HOLD, BALANCE FROM SALES_LEDGER WHERE ACCOUNT_REF = 'NEW100';"));
    }

    [Fact]
    public void QueueItemReady_AfterAQuietRound_HasTheItemTakenAtOnce()
    {
        // The queue's first poll follows the start-up delay; the one after it ends a round on its timer.
        string? LastPoll() => (string?)_svc.Get("admin/connectors")!["polls"]![RunningService.ConnectorId]?["at"];
        // The test first waits for a poll timestamp to appear, then for it to change, so the next
        // queue item arrives between rounds rather than during start-up.
        _svc.Await(() => LastPoll() != null, "the write queue's first poll");
        var seen = LastPoll();
        // seen holds the previous round's timestamp; a different value means a later poll has
        // finished.
        _svc.Await(() => LastPoll() != seen, "a round of the write queue that ended on its timer", 90);
        // Queuing announces the item; it is taken at once rather than at the next round's timer.
        Completed(Queue("customer", "update", "CAS003", new { telephone = "01632 960001" }, 15));
    }

    [Fact]
    public void Suppliers_AreCreatedAndDeleted_AndOneWithABalanceIsKept()
    {
        // sage_memo in the payload is stored in the MEMO column.
        Completed(Queue("supplier", "insert", "RWS001", new { name = "Record Write Supplies", sage_memo = "via queue" }));
        Assert.Equal("Record Write Supplies|via queue", Sql("SELECT NAME, MEMO FROM PURCHASE_LEDGER WHERE ACCOUNT_REF = 'RWS001';"));

        // Deleting a supplier sets RECORD_DELETED to 1 and keeps the row.
        Completed(Queue("supplier", "delete", "RWS001", new { }));
        Assert.Equal("1", Sql("SELECT RECORD_DELETED FROM PURCHASE_LEDGER WHERE ACCOUNT_REF = 'RWS001';"));

        // FAS001 carries a balance in the demo company, so its delete is reported failed with that
        // balance in the message, and RECORD_DELETED stays 0.
        var refused = Queue("supplier", "delete", "FAS001", new { });
        Assert.Equal("failed", (string?)refused["kind"]);
        Assert.Contains("has a balance of 420.00", (string?)refused["body"]!["error"]);
        Assert.Equal("0", Sql("SELECT RECORD_DELETED FROM PURCHASE_LEDGER WHERE ACCOUNT_REF = 'FAS001';"));
    }

    [Fact]
    public void NominalWrite_CreatesABankAccount_AndRefusesToDeleteOneWithABalance()
    {
        // Nominal writes answer with nominal_write_result, keyed by a numeric request_id, so they
        // need a waiter of their own instead of WriteResult.
        JsonNode Answer(int id)
        {
            JsonNode? found = null;
            _svc.Await(() => (found = _svc.Events("nominal_write_result").FirstOrDefault(e => (int?)e["request_id"] == id)) != null,
                "nominal_write_result " + id);
            return found!;
        }

        // Creating nominal 1240 with a bank_type also creates a BANK row with the same ref, as
        // both reads below show.
        _svc.Emit("nominal_write", new { request_id = 7101, action = "create", nominal_code = "1240", name = "Card Account", bank_type = "credit_card" });
        Assert.True((bool)Answer(7101)["ok"]!);
        Assert.Equal("Card Account", Sql("SELECT NAME FROM NOMINAL_LEDGER WHERE ACCOUNT_REF = '1240' AND RECORD_DELETED = 0;"));
        Assert.Equal("Card Account", Sql("SELECT NAME FROM BANK WHERE ACCOUNT_REF = '1240';"));

        // Nominal 4000 carries a balance in the demo company, so its delete is refused with the
        // balance, to two places, in the message.
        _svc.Emit("nominal_write", new { request_id = 7102, action = "delete", nominal_code = "4000" });
        var refused = Answer(7102);
        Assert.False((bool)refused["ok"]!);
        Assert.Equal("Nominal code 4000 has a balance of -9120.00 and cannot be deleted", (string?)refused["error"]);

        // Deleting the new account marks the nominal deleted and removes its BANK row; the
        // subquery then yields nothing, hence the empty second column in 1|.
        _svc.Emit("nominal_write", new { request_id = 7103, action = "delete", nominal_code = "1240" });
        Assert.True((bool)Answer(7103)["ok"]!);
        Assert.Equal("1|", Sql("SELECT RECORD_DELETED, (SELECT NAME FROM BANK WHERE ACCOUNT_REF = '1240') FROM NOMINAL_LEDGER WHERE ACCOUNT_REF = '1240';"));
    }

    [Fact]
    public void PriceLists_TheirRecordsAndTheCustomersOnThem()
    {
        // A record that names its list brings the list in first; only the fields given are
        // written over an existing record.
        Completed(Queue("price_record", "upsert", "0100", new
        {
            ext_ref = "WEB", list_currency_sdo = 1, type = "C", pricing_ref = "WEB", stock_code = "LAMP-LED", calc_method = 0, stored_price = 20,
        }));
        // The price_line upsert on the same id carries only stored_price; the joined read-back
        // keeps the first item's list and record fields and shows the price changed to 21.5.
        Completed(Queue("price_line", "upsert", "0100", new { stored_price = 21.5 }));
        // The list created for the record takes WEB as its description and list_currency_sdo 1 as
        // its CURRENCY; the join finds nothing unless the list row exists.
        Assert.Equal("WEB|1|C|LAMP-LED|21.5", Sql("SELECT L.DESCRIPTION, L.CURRENCY, P.TYPE, P.STOCK_CODE, P.STORED_PRICE " +
            "FROM PRICE P JOIN PRICE_LIST L ON L.PRICE_LIST_REF = P.PRICING_REF WHERE P.PRICE_ID = '0100';"));
        // has_static_prices true is stored as 1 in STATIC_PRICES.
        Completed(Queue("price_list", "update", "WEB", new { description = "Web shop prices", has_static_prices = true }));
        Assert.Equal("Web shop prices|1", Sql("SELECT DESCRIPTION, STATIC_PRICES FROM PRICE_LIST WHERE PRICE_LIST_REF = 'WEB';"));

        // Putting CAS003 on WEB makes the list in use, and the deletes below depend on that.
        Completed(Queue("customer_price_list", "update", "CAS003", new { price_list_ref = "WEB" }));
        Assert.Equal("WEB", Sql("SELECT PRICE_LIST_REF FROM SALES_LEDGER WHERE ACCOUNT_REF = 'CAS003';"));
        // An unknown list ref is refused with a not-found error and is not set on the customer.
        Assert.Contains("Price list NOPE not found", (string?)Queue("customer_price_list", "update", "CAS003", new { price_list_ref = "NOPE" })["body"]!["error"]);

        // A list a customer is on stays; its lines can go.
        Assert.Contains("in use by CAS003", (string?)Queue("price_list", "delete", "WEB", new { })["body"]!["error"]);
        Completed(Queue("price_list", "delete", "WEB", new { lines = new[] { "0100" } }));
        Assert.Equal("0|1", Sql("SELECT (SELECT COUNT(*) FROM PRICE WHERE PRICE_ID = '0100'), COUNT(*) FROM PRICE_LIST WHERE PRICE_LIST_REF = 'WEB';"));

        // An empty price_list_ref takes the customer off the list, whose column then reads ND;
        // after that, the list itself can be deleted.
        Completed(Queue("customer_price_list", "update", "CAS003", new { price_list_ref = "" }));
        Completed(Queue("price_list", "delete", "WEB", new { }));
        Assert.Equal("ND|0", Sql("SELECT PRICE_LIST_REF, (SELECT COUNT(*) FROM PRICE_LIST WHERE PRICE_LIST_REF = 'WEB') FROM SALES_LEDGER WHERE ACCOUNT_REF = 'CAS003';"));

        // A deleted price record is removed outright, unlike suppliers and nominal codes, which
        // are only marked deleted.
        Completed(Queue("price_record", "delete", "0003", new { }));
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM PRICE WHERE PRICE_ID = '0003';"));
    }
}
