/*
 * Reads the demo company's reference tables through SageSdoService without connecting first, and
 * checks the mapped fields, the ReferenceReadFailures counter and the cached ledger state. The
 * failure test renames and drops FUND beneath a live service and restores it in finally, so the
 * other tests in the collection see the table unchanged. The ledger-state test edits the config
 * object the service was built from and shows that the DSN is read again on each query.
 */
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The reference and enquiry tables and the ledger state, read from the demo company over ODBC.</summary>
[Collection("Demo company")]
public class ReferenceReadTests
{
    private readonly DemoCompany _company;

    public ReferenceReadTests(DemoCompany company) => _company = company;

    [Fact]
    public void WholeTableReads_MapTheDemoRows_AndLeaveDeletedRowsOut()
    {
        using var sdo = new SageSdoService(_company.Config());

        // Assert.Single with a predicate finds T20 and also fails the test if that code appears
        // more than once.
        var t20 = Assert.Single(sdo.GetTaxCodes(), t => t.TaxCode == "T20");
        Assert.Equal((20, 20d, true, true, false), (t20.TaxCodeId, t20.TaxRate, t20.VatInclude, t20.IsReverseCharge, t20.EuroSales));
        var currencies = sdo.GetCurrencies();
        Assert.Equal("£", currencies[0].Symbol);
        // CHF has no rate in the demo data, and the mapping reads that as 1.
        Assert.Equal(1d, Assert.Single(currencies, c => c.Code == "CHF").Rate); // no rate reads as one to one

        var projects = sdo.GetProjects();
        Assert.Equal(new[] { 1, 2 }, projects.Select(p => p.ProjectId));
        Assert.Equal(("2025-04-07", "2025-09-30", 4166.67, "Kettering"),
            (projects[0].StartDate, projects[0].EndDate, projects[0].BilledNet, projects[0].Address2));
        // A project without an end date maps to null rather than to a default date.
        Assert.Null(projects[1].EndDate);

        var assets = sdo.GetFixedAssets();
        Assert.Equal(new[] { "PC-007", "VAN01" }, assets.Select(a => a.AssetRef));
        Assert.Equal(("Workshop", 2, "Reducing balance", "2024-04-15", 13875d),
            (assets[1].DeptName, assets[1].DepMethodCode, assets[1].DepMethod, assets[1].PurchaseDate, assets[1].NetBook));

        var receipts = sdo.GetVatReturnReceipts();
        Assert.Equal(new[] { 1, 2 }, receipts.Select(r => r.SageUniqueId));
        Assert.Equal(("2025-05-06T10:01:00", "2025-05-20", "2025-05-20T08:00:00", false),
            (receipts[1].ReceiptTimestamp, receipts[1].PaymentDate, receipts[1].SageModifiedAt, receipts[1].RecordDeleted));
        var ledger = sdo.GetVatLedgerRecords();
        // The VAT ledger maps its amount to decimal and its period end to DateTime, while the
        // tables above keep their dates as strings.
        Assert.Equal((-107.02m, new DateTime(2025, 3, 31)), (ledger[1].Amount, ledger[1].PeriodEnd));
        Assert.Equal(2, ledger.Count);

        Assert.Equal(new[] { 101, 102 }, sdo.GetAuditHistoryHeaders().Select(h => h.TranNumber));
        Assert.Equal(new[] { 1, 2 }, sdo.GetContactHistories().Select(c => c.UniqueId));
        Assert.Equal(new[] { "MAIN", "STORE2" }, sdo.GetCompanyDelAddrs().Select(a => a.AddressRef));
        Assert.Equal("BRI002:3", sdo.GetEcsalesFills()[2].CollectionKey);
        Assert.Equal("Demo Trading Ltd (stores)", Assert.Single(sdo.GetSageCompanies()).LName);
        Assert.Equal("1100", sdo.GetControlAccounts()["DEBTORS"]);
        var periods = sdo.GetFinancialPeriods();
        Assert.Equal((12, 1, "April 2025"), (periods.Count, periods[0].Period, periods[0].Description));
        // Every read above succeeded, so the failure counter is still zero.
        Assert.Equal(0, sdo.ReferenceReadFailures);
    }

    [Fact]
    public void AFailedRead_CountsInReferenceReadFailures_WhileAnEmptyTableDoesNot()
    {
        using var sdo = new SageSdoService(_company.Config());
        // FUND is swapped for an empty table of the same name, so the next read succeeds and finds
        // no rows.
        _company.Sql("ALTER TABLE FUND RENAME TO FUND_AWAY; CREATE TABLE FUND (NUMBER INTEGER, NAME VARCHAR(30));");
        try
        {
            Assert.Empty(sdo.GetFunds());
            Assert.Equal(0, sdo.ReferenceReadFailures);

            // With no FUND table the read fails, but the service still returns an empty list; it
            // counts the failure and sets LastError.
            _company.Sql("DROP TABLE FUND;");
            Assert.Empty(sdo.GetFunds());
            Assert.Equal(1, sdo.ReferenceReadFailures);
            Assert.StartsWith("Reading funds failed", sdo.LastError);
        }
        finally
        {
            _company.Sql("DROP TABLE IF EXISTS FUND; ALTER TABLE FUND_AWAY RENAME TO FUND;");
        }
        // Once FUND is restored, the read returns both demo funds, and the counter keeps its one
        // earlier failure because a later success does not reset it.
        Assert.Equal(2, sdo.GetFunds().Count);
        Assert.Equal(1, sdo.ReferenceReadFailures);

        var nowhere = _company.Config();
        // An unknown DSN makes each of the three reads fail, and each failure counts once.
        nowhere.SageOdbcDsn = "NoSuchDsn";
        using var lost = new SageSdoService(nowhere);
        Assert.Empty(lost.GetControlAccounts());
        Assert.Empty(lost.GetLockDate());
        Assert.Empty(lost.GetFixedAssets());
        Assert.Equal(3, lost.ReferenceReadFailures);
    }

    [Fact]
    public void LedgerState_IsReadFromTheCompany_KeptForAShortWhile_AndReReadOnForce()
    {
        var config = _company.Config();
        using var sdo = new SageSdoService(config);

        var state = sdo.GetLedgerState();
        // The state is read over ODBC: financial year 2025 starting in month 4, ledger closed to
        // 31 March 2025 and enabled, and nominal 3200 for retained earnings.
        Assert.Equal((true, 2025, 4, new DateTime(2025, 3, 31), true, "3200", "odbc"),
            (state.Ok, state.FinancialYear, state.StartMonth, state.ClosedLedgerDate, state.ClosedLedgerEnabled,
             state.RetainedEarningsNominal, state.ReadVia));
        // A state that was read successfully gives LedgerDateCheck no note.
        Assert.Null(new LedgerDateCheck(state).Note);
        Assert.Equal("2025-03-31", Assert.Single(sdo.GetLockDate())["lock_date"]);

        // With the DSN gone, the kept state still answers; a forced read fails, and the failure is not kept.
        config.SageOdbcDsn = "NoSuchDsn";
        // With the DSN broken, an unforced call returns the same cached instance without touching
        // the database.
        Assert.Same(state, sdo.GetLedgerState());
        // A forced read fails with a note that the lock is unavailable, and LedgerDateCheck turns
        // that state into sage_lock_unread.
        var forced = sdo.GetLedgerState(forceRefresh: true);
        Assert.False(forced.Ok);
        Assert.StartsWith("Sage lock unavailable", forced.Note);
        Assert.Equal("sage_lock_unread", new LedgerDateCheck(forced).Note);
        // The next unforced call also reports not Ok, so the failed read replaced the cached
        // state; restoring the DSN then gives Ok again because a failed state is read afresh.
        Assert.False(sdo.GetLedgerState().Ok);

        config.SageOdbcDsn = DemoCompany.Dsn;
        Assert.True(sdo.GetLedgerState().Ok);
    }
}
