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
    private readonly RunningService _svc;

    public RecordWriteTests(RunningService svc) => _svc = svc;

    private string Sql(string query) => DemoCompany.Run("sqlite3", _svc.Database, query).Trim();

    private JsonNode WriteResult(string requestId)
    {
        JsonNode? found = null;
        _svc.Await(() => (found = _svc.Events("write_result").FirstOrDefault(e => (string?)e["requestId"] == requestId)) != null,
            "write_result " + requestId);
        return found!;
    }

    [Fact]
    public void CreateAndUpdateProduct_AreAnsweredAndReadBack()
    {
        _svc.Emit("create_product", new
        {
            request_id = "rw-create-1",
            product = new { sage_stock_code = "RW-NEW", description = "Record write widget", sale_price = 12.5, cost_price = 4, reorder_level = 3, qty_in_stock = 99 },
        });
        var created = WriteResult("rw-create-1");
        Assert.True((bool)created["success"]!, (string?)created["error"]);
        Assert.Equal("RW-NEW", (string?)created["result"]);
        // The quantity in stock is left to stock movements.
        Assert.Equal("Record write widget|12.5|0.0", Sql("SELECT DESCRIPTION, SALES_PRICE, QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'RW-NEW';"));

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
        Assert.False((bool)again["success"]!);
        Assert.Contains("already exists", (string?)again["error"]);
    }

    [Fact]
    public void UpdateProduct_HeldByAnotherUser_IsRefusedWithTheEnginesMessage()
    {
        var other = new SdoStandIn.SdoEngine34().Workspaces.Add("another user");
        other.Connect(Path.Combine(_svc.CompanyDir, "ACCDATA"), "SYNC", "manager", "");
        try
        {
            var stock = (SdoStandIn.RecordObject)other.CreateObject("StockRecord");
            stock.Fields.Item("STOCK_CODE").Value = "CHAIR-OAK";
            Assert.True(stock.Find(false) && stock.Edit());

            _svc.Emit("update_product", new
            {
                request_id = "rw-locked-1",
                product = new { sage_stock_code = "CHAIR-OAK", description = "Changed while held", sale_price = 1 },
            });
            var result = WriteResult("rw-locked-1");
            Assert.False((bool)result["success"]!);
            Assert.Equal("Record is locked by another user", (string?)result["error"]);
            Assert.NotEqual("Changed while held", Sql("SELECT DESCRIPTION FROM STOCK WHERE STOCK_CODE = 'CHAIR-OAK';"));
        }
        finally
        {
            other.Disconnect();
        }
    }

    [Fact]
    public void AdjustStock_PostsAMovementAndMovesTheQuantity()
    {
        var before = decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';"));
        _svc.Emit("adjust_stock", new { request_id = "rw-adjust-1", stock_code = "LAMP-LED", quantity_change = -3, reason = "Breakage" });
        var result = WriteResult("rw-adjust-1");
        Assert.True((bool)result["success"]!, (string?)result["error"]);
        Assert.Equal(before - 3, decimal.Parse(Sql("SELECT QTY_IN_STOCK FROM STOCK WHERE STOCK_CODE = 'LAMP-LED';")));
        Assert.Equal($"AO|{DateTime.Today:yyyy-MM-dd}|-3.0|3.0|11.75",
            Sql("SELECT TYPE, DATE, QUANTITY, QTY_USED, COST_PRICE FROM STOCK_TRAN WHERE STOCK_CODE = 'LAMP-LED' AND REFERENCE = 'Breakage';"));

        // A movement today in a period the site has closed is refused before Sage is touched.
        _svc.Emit("adjust_stock", new { request_id = "rw-adjust-2", stock_code = "LAMP-LED", quantity_change = 1, reason = "Closed", closed_to = $"{DateTime.Today:yyyy-MM-dd}" });
        Assert.StartsWith("ledger_period_closed", (string?)WriteResult("rw-adjust-2")["error"]);
        Assert.Equal("0", Sql("SELECT COUNT(*) FROM STOCK_TRAN WHERE REFERENCE = 'Closed';"));
    }

    [Fact]
    public void NominalWrite_CreatesABankAccount_AndRefusesToDeleteOneWithABalance()
    {
        JsonNode Answer(int id)
        {
            JsonNode? found = null;
            _svc.Await(() => (found = _svc.Events("nominal_write_result").FirstOrDefault(e => (int?)e["request_id"] == id)) != null,
                "nominal_write_result " + id);
            return found!;
        }

        _svc.Emit("nominal_write", new { request_id = 7101, action = "create", nominal_code = "1240", name = "Card Account", bank_type = "credit_card" });
        Assert.True((bool)Answer(7101)["ok"]!);
        Assert.Equal("Card Account", Sql("SELECT NAME FROM NOMINAL_LEDGER WHERE ACCOUNT_REF = '1240' AND RECORD_DELETED = 0;"));
        Assert.Equal("Card Account", Sql("SELECT NAME FROM BANK WHERE ACCOUNT_REF = '1240';"));

        _svc.Emit("nominal_write", new { request_id = 7102, action = "delete", nominal_code = "4000" });
        var refused = Answer(7102);
        Assert.False((bool)refused["ok"]!);
        Assert.Equal("Nominal code 4000 has a balance of -9120.00 and cannot be deleted", (string?)refused["error"]);

        _svc.Emit("nominal_write", new { request_id = 7103, action = "delete", nominal_code = "1240" });
        Assert.True((bool)Answer(7103)["ok"]!);
        Assert.Equal("1|", Sql("SELECT RECORD_DELETED, (SELECT NAME FROM BANK WHERE ACCOUNT_REF = '1240') FROM NOMINAL_LEDGER WHERE ACCOUNT_REF = '1240';"));
    }
}
