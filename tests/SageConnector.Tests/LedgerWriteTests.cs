using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The ledger postings: journals, bank entries, receipts, purchases, allocations and invoices.</summary>
[Collection("Running service")]
public class LedgerWriteTests
{
    private readonly RunningService _svc;

    public LedgerWriteTests(RunningService svc) => _svc = svc;

    private JsonNode JournalResult(int pushId, string date, string credit = "40.00", string creditCode = "2100")
    {
        _svc.Emit("post_journal", new
        {
            push_id = pushId, reference = "ACC" + pushId, journal_date = date, narrative = "Accrual",
            lines = new object[]
            {
                new { nominal_code = "5000", debit = "40.00", credit = "0", details = "Rent accrual" },
                new { nominal_code = creditCode, debit = "0", credit },
            },
        });
        JsonNode? result = null;
        RunningService.WaitFor(() => (result = _svc.Events("journal_post_result").LastOrDefault(e => (int?)e["push_id"] == pushId)) != null,
            $"journal_post_result for push {pushId}");
        return result!;
    }

    private string Sql(string sql) => DemoCompany.Run("sqlite3", _svc.Database, sql).Trim();

    [Fact]
    public void PostJournal_PostsTheTransactionAndAnswersWithItsNumber()
    {
        var result = JournalResult(9101, "2025-06-30");
        Assert.True((bool)result["ok"]!, (string?)result["error"]);
        var tran = (long)result["tran_number"]!;
        Assert.Equal("JD|2025-06-30|40.0", Sql($"SELECT TYPE, DATE, NET_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER = {tran};"));
        Assert.Equal("JC|2100|40.0|ACC9101\nJD|5000|40.0|ACC9101",
            Sql($"SELECT TYPE, NOMINAL_CODE, NET_AMOUNT, INV_REF FROM AUDIT_SPLIT WHERE HEADER_NUMBER = {tran} ORDER BY TYPE;"));
    }

    [Fact]
    public void PostJournal_RefusesAClosedPeriodAnUnknownAccountAndAnUnbalancedJournal()
    {
        var before = Sql("SELECT COUNT(*) FROM AUDIT_HEADER;");
        // The demo company's ledger is closed to 2025-03-31.
        Assert.Equal("The date is in a closed period", (string?)JournalResult(9102, "2025-03-31")["error"]);
        Assert.Equal("Unknown nominal code 9990", (string?)JournalResult(9103, "2025-06-30", creditCode: "9990")["error"]);
        Assert.StartsWith("The journal does not balance", (string?)JournalResult(9104, "2025-06-30", credit: "39.99")["error"]);
        Assert.Equal(before, Sql("SELECT COUNT(*) FROM AUDIT_HEADER;"));
    }

    private JsonNode Result(string evt, object request, string resultEvent, int requestId)
    {
        _svc.Emit(evt, request);
        JsonNode? result = null;
        RunningService.WaitFor(() => (result = _svc.Events(resultEvent).LastOrDefault(e => (int?)e["request_id"] == requestId)) != null,
            $"{resultEvent} for request {requestId}");
        return result!;
    }

    private static object BankPayment(int requestId, string bank = "1200") => new
    {
        request_id = requestId, reference = "DD-RATES", type = "PAYMENT", bank_code = bank, date = "15-07-2025", amount = "120.00",
        details = "Business rates", lines = new[] { new { nominal_code = "5000", details = "Rates", net = "100.00", tax_code = "T1", vat = "20.00" } },
    };

    [Fact]
    public void PostBank_PostsAPayment_AndDoesNotPostTheSameOneTwice()
    {
        var first = Result("post_bank", BankPayment(9201), "bank_post_result", 9201);
        Assert.True((bool)first["ok"]!, (string?)first["error"]);
        var tran = (long)first["tran_number"]!;
        Assert.Equal("BP|1200|2025-07-15|120.0", Sql($"SELECT TYPE, BANK_CODE, DATE, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER = {tran};"));
        Assert.Equal("BP|5000|100.0|20.0|T1", Sql($"SELECT TYPE, NOMINAL_CODE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE FROM AUDIT_SPLIT WHERE HEADER_NUMBER = {tran};"));

        // Asked again under another request id (the first answer was lost): found, not posted again.
        var again = Result("post_bank", BankPayment(9202), "bank_post_result", 9202);
        Assert.True((bool)again["already_in_sage"]!);
        Assert.Equal(tran, (long)again["tran_number"]!);
        Assert.Equal("Unknown bank account 5000", (string?)Result("post_bank", BankPayment(9203, "5000"), "bank_post_result", 9203)["error"]);
    }
}
