/*
 * Runs the service's write and ledger probes against the shared demo company through the real SDO
 * connection. Each probe's text report is checked, and sqlite3 then reads the database to see what
 * the probe left behind. The database is copied aside in the constructor and copied back in
 * Dispose. xUnit builds a new instance for each test, so every test starts from the same company.
 */
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The write tests that create and clean up, and the ledger probes, called as Program calls them on
/// the demo company; each test puts the company back as it found it.
/// </summary>
[Collection("Demo company")]
public sealed class WriteTestModeTests : IDisposable
{
    private readonly DemoCompany _company;
    /// <summary>
    /// Copy of the database taken before the test and restored after it.
    /// </summary>
    private readonly string _saved;

    public WriteTestModeTests(DemoCompany company)
    {
        _company = company;
        _saved = company.Database + ".before";
        File.Copy(company.Database, _saved, true);
    }

    public void Dispose()
    {
        File.Copy(_saved, _company.Database, true);
        File.Delete(_saved);
    }

    /// <summary>
    /// Every probe runs on a newly connected service, with the connect error as the failure
    /// message.
    /// </summary>
    private string Mode(Func<SageSdoService, string> mode)
    {
        using var sdo = new SageSdoService(_company.Config());
        Assert.True(sdo.Connect(), sdo.LastError);
        return mode(sdo);
    }

    /// <summary>
    /// The sqlite3 command line joins columns with '|' and rows with a newline, which is the form
    /// the expected strings take.
    /// </summary>
    private string Sql(string sql) => DemoCompany.Run("sqlite3", _company.Database, sql).Trim();

    /// <summary>
    /// Counts leftover test orders and test lines; "0|0" means the probe deleted everything it
    /// created.
    /// </summary>
    private string TestOrdersLeft() => Sql("SELECT (SELECT COUNT(*) FROM SALES_ORDER WHERE CUST_ORDER_NUMBER = 'TEST-PROBE'), " +
        "(SELECT COUNT(*) FROM SOP_ITEM WHERE DESCRIPTION LIKE 'TEST-PROBE%');");

    [Fact]
    public void TestSoAppend_AppendsALineThroughTheOrderUpdate_AndDeletesTheOrder()
    {
        var report = Mode(s => s.TestSalesOrderLineAppend());
        Assert.Contains("OK read back: 2 lines in order: TEST-PROBE line 1, TEST-PROBE line 2", report);
        Assert.EndsWith("PASSED: 5 step(s) OK", report);
        Assert.Equal("0|0", TestOrdersLeft());
    }

    [Fact]
    public void BenchLineEdit_TimesEachEdit_ChecksTheLines_AndDeletesTheOrder()
    {
        var report = Mode(s => s.BenchLineEditProbe());
        Assert.Matches(@"OK edit 3: 3 line\(s\) to quantity 4 in \d+ ms", report);
        Assert.Contains("OK read back: 3 line(s) at quantity 4", report);
        Assert.EndsWith("PASSED: 7 step(s) OK", report);
        Assert.Equal("0|0", TestOrdersLeft());
    }

    [Fact]
    public void VerifyForeign_FindsEachForeignAmountMirroringItsBase_OnCreate()
    {
        var report = Mode(s => s.VerifyForeignOnCreate());
        Assert.Contains("OK header FOREIGN_GROSS_AMOUNT: 40.80, GROSS_AMOUNT 40.80", report);
        Assert.Contains("OK line 2 FOREIGN_NET_AMOUNT: 25.50, NET_AMOUNT 25.50", report);
        Assert.EndsWith("PASSED: 13 step(s) OK", report);
        Assert.Equal("0|0", TestOrdersLeft());
    }

    [Fact]
    public void VerifyForeignUpdate_FindsTheAmendedAmountsMirrored()
    {
        var report = Mode(s => s.VerifyForeignOnUpdate());
        Assert.Contains("OK line 1 FOREIGN_UNIT_PRICE: 9.50, UNIT_PRICE 9.50", report);
        Assert.Contains("OK header FOREIGN_NET_AMOUNT: 28.50, NET_AMOUNT 28.50", report);
        Assert.EndsWith("PASSED: 11 step(s) OK", report);
        Assert.Equal("0|0", TestOrdersLeft());
    }

    [Fact]
    public void TestAllWrites_CreatesEditsReadsAndDeletesEachFamily_KeepingOnlyWhatTheClassCannotDelete()
    {
        var report = Mode(s => s.TestAllV34Writes());
        Assert.EndsWith("PASSED: 27 step(s) OK", report);
        // Stock and the customer are kept with their edited names, and the supplier is flagged
        // deleted rather than removed.
        Assert.Equal("TEST-PROBE edited|TEST-PROBE edited|1", Sql("SELECT (SELECT DESCRIPTION FROM STOCK WHERE STOCK_CODE LIKE 'TP%'), " +
            "(SELECT NAME FROM SALES_LEDGER WHERE ACCOUNT_REF LIKE 'TP%'), (SELECT RECORD_DELETED FROM PURCHASE_LEDGER WHERE ACCOUNT_REF LIKE 'TP%');"));
        // Order counts must be back to the company's own, with no test invoice or price left.
        Assert.Equal("4|3|0|0", Sql("SELECT (SELECT COUNT(*) FROM SALES_ORDER), (SELECT COUNT(*) FROM PURCHASE_ORDER), " +
            "(SELECT COUNT(*) FROM INVOICE WHERE REFERENCE = 'TEST-PROBE'), (SELECT COUNT(*) FROM PRICE WHERE PRICE_ID LIKE 'TP%');"));
    }

    [Fact]
    public void TestWrite_DespatchesAndPostsATestOrder_AndLeavesThemInPlace()
    {
        var report = Mode(s => s.TestV34WritePaths());
        // This probe leaves its order and invoice, so the despatch and posting can be checked
        // below.
        Assert.Contains("OK post to ledger: invoice 1006, transaction 8; sales order 5 and invoice 1006 are left in place", report);
        Assert.EndsWith("PASSED: 4 step(s) OK", report);
        // One goods-out stock transaction for SO 5, the invoice posted, and the order still
        // present.
        Assert.Equal("1|1|1", Sql("SELECT (SELECT COUNT(*) FROM STOCK_TRAN WHERE TYPE = 'GO' AND REFERENCE = 'SO 5'), " +
            "(SELECT POSTED_CODE FROM INVOICE WHERE ORDER_NUMBER = '5'), (SELECT COUNT(*) FROM SALES_ORDER WHERE ORDER_NUMBER = 5);"));
    }

    [Fact]
    public void ProbeSoLedger_PostsATestOrder_AndReadsBackItsInvoiceAndTransaction()
    {
        var report = Mode(s => s.ProbeSalesOrderToLedger());
        Assert.Contains("OK read invoice: invoice 1006: SI on ABS001 for order 5, gross 10.20, 1 line(s)", report);
        Assert.Contains("OK read transaction: transaction 8: SI on ABS001, gross 10.20", report);
        Assert.EndsWith("PASSED: 5 step(s) OK", report);
        // The invoice is marked posted and its audit header is a sales invoice.
        Assert.Equal("1|SI", Sql("SELECT i.POSTED_CODE, h.TYPE FROM INVOICE i, AUDIT_HEADER h WHERE i.INVOICE_NUMBER = 1006 AND h.TRAN_NUMBER = 8;"));
    }

    [Fact]
    public void ProbeLedger_PostsAnInvoiceAndItsAllocatedReceipt_AndPostsNoReceiptIntoABankThatDoesNotExist()
    {
        // With no bank given, the probe uses the company's default bank, reported as 1200.
        var report = Mode(s => s.ProbeUpdateLedgers(null));
        Assert.Contains("OK bank: 1200 Bank Current Account", report);
        Assert.Contains("OK allocate receipt: 10.20 against invoice 1006 (transaction 8)", report);
        Assert.EndsWith("PASSED: 7 step(s) OK", report);
        // Transactions after 7 are the probe's: invoice 8 with no bank, then receipt 9 into 1200;
        // the empty bank shows as nothing between pipes.
        Assert.Equal("SI||10.2\nSR|1200|10.2", Sql("SELECT TYPE, BANK_CODE, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER > 7 ORDER BY TRAN_NUMBER;"));
        // The allocation links invoice transaction 8 to receipt 9.
        Assert.Equal("8|9", Sql("SELECT TRAN_NUMBER, CROSS_REF FROM AUDIT_USAGE WHERE REFERENCE LIKE 'TEST-PROBE%';"));

        report = Mode(s => s.ProbeUpdateLedgers("9999"));
        Assert.Contains("FAILED bank: Bank account 9999 does not exist; no receipt is posted", report);
        Assert.DoesNotContain("receipt:", report);
        // The count stays 1, only the receipt from the first call, since the database is restored
        // only after the test.
        Assert.Equal("1", Sql("SELECT COUNT(*) FROM AUDIT_HEADER WHERE TYPE = 'SR' AND TRAN_NUMBER > 7;"));
    }
}
