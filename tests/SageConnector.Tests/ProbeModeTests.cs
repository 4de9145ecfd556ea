/*
 * Runs the SDO service's probe, test and repair modes against the shared demo company and checks
 * both the report text and the SQLite rows afterwards. Each mode is reached the same way: `Run`
 * opens a `SageSdoService` from the company config, requires `Connect` to succeed, passes it to
 * the mode and disposes it. `Sql` runs statements through the sqlite3 tool, so a query's rows come
 * back one per line with columns joined by '|'. Rows that a test adds are removed in `finally`
 * blocks, because the company is shared by the whole collection.
 */
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The service's probe and test modes that write nothing or put back what they changed, run as
/// Program runs them: connect, call, print the report.
/// </summary>
[Collection("Demo company")]
public class ProbeModeTests
{
    private readonly DemoCompany _company;

    public ProbeModeTests(DemoCompany company) => _company = company;

    /// <summary>
    /// Trims the tool's trailing newline so results compare directly with literal strings; several
    /// SELECTs give their rows in statement order.
    /// </summary>
    private string Sql(string sql) => DemoCompany.Run("sqlite3", _company.Database, sql).Trim();

    private string Run(Func<SageSdoService, string> mode)
    {
        // This collection connects with fallback "SYNC"; the repair tests connect with the default
        // config.
        using var sdo = new SageSdoService(_company.Config(fallback: "SYNC"));
        Assert.True(sdo.Connect(), sdo.LastError);
        return mode(sdo);
    }

    [Fact]
    public void ProbeCloseSalesOrder_ReportsEachLinesQuantitiesAndWhatIsOpen()
    {
        var report = Run(s => s.ProbeCloseSalesOrder(1, 1001));
        Assert.Contains("OK invoice: from sales order 1 ('WEB-1001'), posted", report);
        Assert.Contains("OK DESK-120: ordered 1, despatched 0, invoiced 5; open: 1 to despatch, 0 to invoice", report);
        // Two lines still open makes the close refused, while order 9 is reported as a FAILED step
        // rather than an exception.
        Assert.EndsWith("Sales order 1 cannot be closed yet: 2 line(s) still open", report);
        Assert.Contains("FAILED order: Sales order 9 not found", Run(s => s.ProbeCloseSalesOrder(9, 1001)));
    }

    [Fact]
    public void ProbeSdo_MakesEveryWriteObjectAndWritesNothing()
    {
        // Counts taken before and after must match exactly, so building all 21 write objects may
        // add no sales order, invoice or audit row.
        var before = Sql("SELECT COUNT(*) FROM SALES_ORDER; SELECT COUNT(*) FROM INVOICE; SELECT COUNT(*) FROM AUDIT_HEADER;");
        var report = Run(s => s.ProbeV34WritePaths());
        Assert.Contains("OK InvoicePost: created, header ", report);
        Assert.EndsWith("PASSED: 21 step(s) OK", report);
        Assert.Equal(before, Sql("SELECT COUNT(*) FROM SALES_ORDER; SELECT COUNT(*) FROM INVOICE; SELECT COUNT(*) FROM AUDIT_HEADER;"));
    }

    [Fact]
    public void TestHeaderEdit_ChangesTheNewestOrdersNumberAndPutsItBack()
    {
        var report = Run(s => s.TestHeaderEdit());
        Assert.Contains("OK read back: 'TEST-PROBE'", report);
        Assert.EndsWith("PASSED: 5 step(s) OK", report);
        // After the edit and read-back of 'TEST-PROBE', order 3 must again hold WEB-1003.
        Assert.Equal("WEB-1003", Sql("SELECT CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = 3;"));
    }

    [Fact]
    public void TestSoComment_StampsEachLineAndPutsTheCommentsBack()
    {
        var report = Run(s => s.TestSalesOrderSerialComment());
        Assert.Contains("OK read back line 1: 'SN: TEST-PROBE-1'", report);
        Assert.EndsWith("PASSED: 5 step(s) OK", report);
        // The comment must read back empty after the stamp 'SN: TEST-PROBE-1' is undone.
        Assert.Equal("", Sql("SELECT COMMENT_1 FROM SOP_ITEM WHERE ORDER_NUMBER = 3;"));
    }

    [Fact]
    public void TestPostedComment_EditsAnOrderPostedToTheLedger_OrSaysThereIsNone()
    {
        // With no posted invoice tied to an order, the mode reports nothing edited; inserting
        // invoice 9201 with `POSTED_CODE` 1 for order 2 gives it one.
        Assert.EndsWith("nothing edited", Run(s => s.TestPostedOrderCommentEdit()));
        Sql("INSERT INTO INVOICE (INVOICE_NUMBER, POSTED_CODE, ACCOUNT_REF, ORDER_NUMBER) VALUES (9201, 1, 'BRI002', '2');");
        try
        {
            var report = Run(s => s.TestPostedOrderCommentEdit());
            Assert.Contains("OK restore line 1", report);
            Assert.EndsWith("The engine allowed the line comment edit on posted sales order 2", report);
            Assert.Equal("", Sql("SELECT COMMENT_1 FROM SOP_ITEM WHERE ORDER_NUMBER = 2;"));
        }
        finally
        {
            // Removing the invoice keeps order 2 unposted for other tests, even when an assertion
            // above fails.
            Sql("DELETE FROM INVOICE WHERE INVOICE_NUMBER = 9201;");
        }
    }

    [Fact]
    public void TestLocking_ASecondWorkspaceIsRefusedWhileLocked_ThenEditsAndUndoes()
    {
        var report = Run(s => s.TestRecordLocking("2"));
        // The second workspace must be refused with the lock message before the edit goes through;
        // order 77 is reported as not found.
        Assert.Contains("OK edit while locked: refused: Sales order 2 not stamped: Record is locked by another user", report);
        Assert.Contains("OK read back: 'TEST-PROBE'", report);
        Assert.EndsWith("PASSED: 9 step(s) OK", report);
        Assert.Equal("WEB-1002", Sql("SELECT CUST_ORDER_NUMBER FROM SALES_ORDER WHERE ORDER_NUMBER = 2;"));
        Assert.Contains("FAILED order: Sales order 77 not found", Run(s => s.TestRecordLocking("77")));
    }
}

/// <summary>The one-shot repairs, with the --fix dry run that writes nothing, on orders and invoices of their own.</summary>
[Collection("Demo company")]
public class RepairModeTests
{
    private readonly DemoCompany _company;

    public RepairModeTests(DemoCompany company) => _company = company;

    private string Sql(string sql) => DemoCompany.Run("sqlite3", _company.Database, sql).Trim();

    private string Run(Func<SageSdoService, string> mode)
    {
        using var sdo = new SageSdoService(_company.Config());
        Assert.True(sdo.Connect(), sdo.LastError);
        return mode(sdo);
    }

    /// <summary>Order 9301 (ABS001: nominal 4000, tax T1 by default) with a line lacking both codes and one lacking its tax code.</summary>
    private void AddOrderToFix() => Sql(
        "INSERT INTO SALES_ORDER (ORDER_NUMBER, ACCOUNT_REF, CUST_ORDER_NUMBER, ORDER_DATE, NET_AMOUNT, GROSS_AMOUNT) VALUES (9301, 'ABS001', 'FIX-1', '2025-06-20', 200, 200);" +
        "INSERT INTO SOP_ITEM (ORDER_NUMBER, ITEM_NUMBER, STOCK_CODE, QUANTITY, UNIT_PRICE, NET_AMOUNT, TAX_CODE, NOMINAL_CODE) VALUES " +
        "(9301, 1, 'DESK-120', 1, 100, 100, '', ''), (9301, 2, 'LAMP-LED', 4, 25, 100, NULL, '4010');" +
        "UPDATE STOCK SET NOMINAL_CODE = '4020', TAX_CODE = 'T5' WHERE STOCK_CODE = 'DESK-120';");

    /// <summary>
    /// Puts DESK-120's codes back to NULL, so later tests see the product without them.
    /// </summary>
    private void RemoveOrderToFix() => Sql(
        "DELETE FROM SOP_ITEM WHERE ORDER_NUMBER = 9301; DELETE FROM SALES_ORDER WHERE ORDER_NUMBER = 9301;" +
        "UPDATE STOCK SET NOMINAL_CODE = NULL, TAX_CODE = NULL WHERE STOCK_CODE = 'DESK-120';");

    [Fact]
    public void FixOrder_GivesLinesTheProductsElseTheCustomersCodes_AndTheTotalsFollow()
    {
        AddOrderToFix();
        try
        {
            var report = Run(s => s.FixOrderNominalAndTax(9301));
            Assert.Contains("OK line 1 DESK-120: nominal '', tax '' 0.00 -> nominal 4020, tax T5 5.00", report);
            Assert.EndsWith("PASSED: 5 step(s) OK", report);
            Assert.Equal("4020|T5|5.0\n4010|T1|20.0", Sql("SELECT NOMINAL_CODE, TAX_CODE, TAX_AMOUNT FROM SOP_ITEM WHERE ORDER_NUMBER = 9301 ORDER BY ITEM_NUMBER;"));
            Assert.Equal("200.0|25.0|225.0", Sql("SELECT NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT FROM SALES_ORDER WHERE ORDER_NUMBER = 9301;"));
            Assert.EndsWith("Sales order 9301: nothing needed fixing", Run(s => s.FixOrderNominalAndTax(9301)));
        }
        finally
        {
            RemoveOrderToFix();
        }
        // Runs after cleanup, so the deleted order must be reported as not found.
        Assert.Contains("FAILED order: Sales order 9301 not found", Run(s => s.FixOrderNominalAndTax(9301)));
    }

    [Fact]
    public void BackfillNames_FillEmptyOrderAndInvoiceNamesFromTheCustomer()
    {
        Sql("INSERT INTO SALES_ORDER (ORDER_NUMBER, ACCOUNT_REF, NAME) VALUES (9302, 'CAS003', NULL), (9303, 'CAS003', 'Kept');" +
            "INSERT INTO INVOICE (INVOICE_NUMBER, ACCOUNT_REF) VALUES (9304, 'BRI002');");
        try
        {
            // Covers the three outcomes: 9302's NULL name is filled from CAS003, 9303's 'Kept'
            // stays, and 9399 does not exist.
            var orders = Run(s => s.BackfillSalesOrderNames(new List<int> { 9302, 9303, 9399 }));
            Assert.Contains("OK sales order 9302: filled with 'Castle Office Furniture' from CAS003", orders);
            Assert.Contains("OK sales order 9303: already set: 'Kept'", orders);
            Assert.Contains("FAILED sales order 9399: not found", orders);
            Assert.Contains("OK invoice 9304: filled with 'Bright Interiors'", Run(s => s.BackfillInvoiceNames(new List<int> { 9304 })));
            // The rows show the fills were written: orders above 9300 in number order, then
            // invoice 9304.
            Assert.Equal("Castle Office Furniture\nKept\nBright Interiors",
                Sql("SELECT NAME FROM SALES_ORDER WHERE ORDER_NUMBER > 9300 ORDER BY ORDER_NUMBER; SELECT NAME FROM INVOICE WHERE INVOICE_NUMBER = 9304;"));
        }
        finally
        {
            Sql("DELETE FROM SALES_ORDER WHERE ORDER_NUMBER > 9300; DELETE FROM INVOICE WHERE INVOICE_NUMBER = 9304;");
        }
    }

    [Fact]
    public void Fix_ListsItsRepairs_DryRunWritesNothing_ApplyWrites_AndAnUnknownNameIsTold()
    {
        Assert.Equal(new[] { "order-nominal-tax", "so-names", "invoice-names" }, SageSdoService.AvailableFixes.Select(f => f.Name));
        // The last argument chooses between a dry run (false) and writing (true); an unknown name
        // or so-names without order numbers is refused before anything runs.
        Assert.StartsWith("Unknown fix 'nope'. Run --fix list", Run(s => s.RunFix("nope", new(), false)));
        Assert.StartsWith("Fix so-names needs the numbers", Run(s => s.RunFix("so-names", new(), true)));
        AddOrderToFix();
        try
        {
            var args = new Dictionary<string, string> { ["orders"] = "9301" };
            var before = Sql("SELECT * FROM SOP_ITEM WHERE ORDER_NUMBER = 9301; SELECT * FROM SALES_ORDER WHERE ORDER_NUMBER = 9301;");
            // The dry run must report both lines of 9301 and leave every column of its rows
            // unchanged.
            Assert.EndsWith("Dry run: 2 line(s) of sales order 9301 would change; nothing written", Run(s => s.RunFix("order-nominal-tax", args, false)));
            Assert.Equal(before, Sql("SELECT * FROM SOP_ITEM WHERE ORDER_NUMBER = 9301; SELECT * FROM SALES_ORDER WHERE ORDER_NUMBER = 9301;"));
            // Applying so-names to 9301 writes ABS001's name into the order's empty NAME.
            Assert.EndsWith("PASSED: 1 step(s) OK", Run(s => s.RunFix("so-names", args, true)));
            Assert.Equal("Abbey Supplies Ltd", Sql("SELECT NAME FROM SALES_ORDER WHERE ORDER_NUMBER = 9301;"));
        }
        finally
        {
            RemoveOrderToFix();
        }
    }
}
