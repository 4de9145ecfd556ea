/*
 * Reads each entity type through SageSdoService from the shared demo company and compares the
 * mapped models with the seeded rows. Most types are checked in three forms: a full read, a delta
 * read that keeps rows stamped at or after a DateTime, and a key read that must list the same keys
 * in the same order as the full read. Full and key reads leave deleted rows out, while deltas of
 * some types return them with SageDeleted set. The last test points the service at a DSN that does
 * not exist to pin what each read returns when it fails.
 */
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The entity reads against the demo company: rows mapped into the models, and the delta, key,
/// deleted-row and chunking rules. The delta bound is a stamp some demo rows carry exactly.
/// </summary>
[Collection("Demo company")]
public class EntityReadTests
{
    /// <summary>
    /// Every delta below uses this one mark, so each expected list follows from which seeded rows
    /// are stamped at or after it.
    /// </summary>
    private static readonly DateTime Cut = new(2025, 6, 1, 9, 15, 30);
    private readonly DemoCompany _company;

    public EntityReadTests(DemoCompany company) => _company = company;

    /// <summary>
    /// Opens a new service on each call; each test disposes its own with using.
    /// </summary>
    private SageSdoService Service() => new(_company.Config());

    [Fact]
    public void Products_FullDeltaKeysAndExists_LeaveDeletedOut()
    {
        using var sdo = Service();
        var all = sdo.GetProducts();
        // OLD-TABLE is a deleted product: it is missing here, and ProductExists below reports
        // false for it.
        Assert.DoesNotContain(all, p => p.SageStockCode == "OLD-TABLE");
        var bolt = Assert.Single(all, p => p.SageStockCode == "BOLT-M6");
        Assert.Equal(("Hex bolt M6 x 30, box of 100", 8.50m, 3.20m, 50m, 240m),
            (bolt.Description, bolt.SalePrice, bolt.CostPrice, bolt.ReorderLevel, bolt.QtyInStock));

        // A bound equal to a stored stamp keeps that row.
        Assert.Equal(new[] { "CHAIR-OAK", "DESK-120" },
            sdo.GetProducts(new DateTime(2025, 5, 2, 16, 45, 10)).Select(p => p.SageStockCode));
        // The key read matches the full read in content and order.
        Assert.Equal(all.Select(p => p.SageStockCode), sdo.GetProductKeys());
        // A type never synced (DateTime.MinValue) reads in full, unstamped rows too.
        Assert.Contains(all, p => p.SageStockCode == "BOLT-M8");
        Assert.Equal(all.Count, sdo.GetProducts(DateTime.MinValue).Count);

        // A false result with a null error means the code is absent or deleted; a failed read
        // gives false with an error, as the last test shows.
        Assert.True(sdo.ProductExists("BOLT-M6", out var error));
        Assert.Null(error);
        Assert.False(sdo.ProductExists("OLD-TABLE", out error));
        Assert.Null(error);
    }

    [Fact]
    public void CustomersAndSuppliers_MapTheLedger_AndFlagDeletesInADelta()
    {
        using var sdo = Service();
        var customers = sdo.GetCustomers();
        // Refs come back in key order, and O'NEIL shows that a quote inside a key survives the
        // read.
        Assert.Equal(new[] { "ABS001", "BRI002", "CAS003", "O'NEIL" }, customers.Select(c => c.SageAccountRef));
        var abs = customers[0];
        Assert.Equal(("Peterborough", "Cambs", "PE1 4XY", "012345", 5000m, 1.5m, 1, "@abbeysupplies"),
            (abs.City, abs.County, abs.Postcode, abs.BankSortCode, abs.CreditLimit, abs.SettlementDiscountRate,
             abs.CurrencyCode, abs.TwitterAddress));
        Assert.Equal(new DateTime(2019, 4, 1), abs.AccountOpenedDate);
        Assert.True(abs.PriorityCustomer && abs.TermsAgreed && abs.RecordFields && abs.ExtendedFields && !abs.OnHold);
        // A customer with no currency maps to null, not to a default code.
        Assert.Null(customers[3].CurrencyCode);

        var delta = sdo.GetCustomers(Cut);
        // ZED999 is left out of the full read but appears in the delta with SageDeleted true, so
        // deletions reach the receiver only through deltas.
        Assert.Equal(new[] { ("BRI002", false), ("ZED999", true) }, delta.Select(c => (c.SageAccountRef, c.SageDeleted)));

        var suppliers = sdo.GetSuppliers();
        Assert.Equal(new[] { "FAS001", "LIG003", "TIM002" }, suppliers.Select(s => s.SageAccountRef));
        var tim = suppliers[2];
        // The supplier model keeps the opened date as text, unlike the customer's DateTime.
        Assert.Equal(("Call before delivery", "2018-09-01", 2, "@timberwholesale", 60),
            (tim.SageMemo, tim.AccountOpened, tim.CurrencyCode, tim.Twitter, tim.PaymentDueDays));
        Assert.Equal(1, suppliers[1].CurrencyCode);
        Assert.Equal(new[] { ("OLD004", true), ("TIM002", false) },
            sdo.GetSuppliers(Cut).Select(s => (s.SageAccountRef, s.SageDeleted)));
    }

    [Fact]
    public void Orders_CarryTheirLines_ADeltaMeetsLineChanges_AndKeysLeaveDeletedOut()
    {
        using var sdo = Service();
        var orders = sdo.GetSalesOrders();
        Assert.Equal(new[] { "1", "2", "3" }, orders.Select(o => o.SageOrderNumber));
        var first = orders[0];
        Assert.Equal(("WEB-1001", "ABS001", new DateTime(2025, 3, 10), (DateTime?)new DateTime(2025, 3, 12), 427.13m),
            (first.OrderNumber, first.SageAccountRef, first.OrderDate, first.DespatchDate, first.GrossAmount));
        Assert.Equal(new[] { "DESK-120", "CHAIR-OAK" }, first.Items.Select(i => i.StockCode));
        // Line discounts are nullable, and a line without a discount amount maps to null rather
        // than zero.
        Assert.Equal((4.50m, (decimal?)2.5m, (decimal?)null), (first.Items[0].DiscountAmount, first.Items[0].AddDiscRate, first.Items[1].DiscountAmount));

        // Order 2 changed only in a line; the deleted order 4 stays out.
        Assert.Equal(new[] { "2", "3" }, sdo.GetSalesOrders(Cut).Select(o => o.SageOrderNumber));
        Assert.Equal(new[] { "1", "2", "3" }, sdo.GetSalesOrderKeys());

        var purchases = sdo.GetPurchaseOrders();
        Assert.Equal(new[] { "1", "2" }, purchases.Select(o => o.SageOrderNumber));
        Assert.Equal(2, purchases[1].Items.Count);
        // Purchase orders follow the same rules: only order 2 falls inside the delta, and the keys
        // match the full read.
        Assert.Equal(new[] { "2" }, sdo.GetPurchaseOrders(Cut).Select(o => o.SageOrderNumber));
        Assert.Equal(new[] { "1", "2" }, sdo.GetPurchaseOrderKeys());
    }

    [Fact]
    public void Invoices_PostingsAndLineTexts_FollowTheDeletedAndDeltaRules()
    {
        using var sdo = Service();
        var invoices = sdo.GetInvoices();
        Assert.Equal(new[] { "1001", "1002", "1003", "1004" }, invoices.Select(i => i.SageInvoiceNumber));
        var inv = invoices[0];
        Assert.Equal(("SI", "ABS001", 800.40m, "PO-7781", "WEB-1001", "Unit 9", "FIN-1001"),
            (inv.InvoiceType, inv.SageAccountRef, inv.OutstandingAmount, inv.CustomerOrderNumber, inv.OrderNumber,
             inv.DeliveryAddress1, inv.FinanceReference));
        // FullNet is nullable; the test counts a missing value as 0 so lines with no value still
        // compare.
        Assert.Equal(new[] { 899.95m, 170.00m }, inv.Items.Select(i => i.FullNet ?? 0));
        Assert.Null(invoices[1].FinanceReference);
        Assert.Equal("SC", invoices[3].InvoiceType);

        var delta = sdo.GetInvoices(Cut);
        // As with customers, the deleted invoice 1005 shows up only in the delta, flagged; the key
        // read still matches the four live invoices.
        Assert.Equal(new[] { ("1003", false), ("1004", false), ("1005", true) },
            delta.Select(i => (i.SageInvoiceNumber, i.SageDeleted)));
        Assert.Equal(invoices.Select(i => i.SageInvoiceNumber), sdo.GetInvoiceKeys());

        var postings = sdo.GetInvoicePostings(Cut);
        Assert.Equal(new[] { (1003, 1, 99.99m), (1004, 2, 24.00m) },
            postings.Select(p => (p.InvoiceNumber, p.InvoiceTypeCode, p.InvoiceGross)));
        // Line texts include invoice 1005 even though the postings above skip it.
        var texts = sdo.GetInvoiceLineTexts(Cut);
        Assert.Equal(new[] { 1003, 1004, 1005 }, texts.Select(t => t.InvoiceNumber));
        Assert.Equal(("Boxed", "Leave at door", "Ring first"), (texts[0].Text, texts[0].Comment1, texts[0].Comment2));
    }

    [Fact]
    public void BillsOfMaterials_ADeltaSendsEachChangedAssemblyWhole()
    {
        using var sdo = Service();
        var boms = sdo.GetBillsOfMaterials();
        // Each tuple is (assembly code, assembly level, component count).
        Assert.Equal(new[] { ("DESK-SET", 1, 3), ("OFFICE-PACK", 0, 4) },
            boms.Select(b => (b.AssemblyCode, b.AssemblyLevel, b.Components.Count)));
        var chair = boms[1].Components[2];
        Assert.Equal((2, 1, 3, "CHAIR-OAK", 2m), (chair.Level, chair.Indent, chair.SortOrder, chair.ComponentCode, chair.Quantity));

        // Only OFFICE-PACK changed after the mark, yet it comes back with all 4 components, so a
        // delta sends an assembly whole rather than just its changed lines.
        var delta = Assert.Single(sdo.GetBillsOfMaterials(Cut));
        Assert.Equal(("OFFICE-PACK", 4), (delta.AssemblyCode, delta.Components.Count));
        Assert.Equal("", sdo.LastError);
    }

    [Fact]
    public void NominalsAndTransactions_FollowTheirCursors()
    {
        using var sdo = Service();
        // Code 9990 is never returned, in either the full or the delta read.
        Assert.DoesNotContain(sdo.GetNominalAccounts(), n => n.NominalCode == "9990");
        Assert.Equal(new[] { ("1100", "Debtors Control Account"), ("1200", "Bank Current Account"), ("2100", "Creditors Control Account"),
                ("4000", "Sales Type A"), ("5000", "Materials Purchased") },
            sdo.GetNominalAccounts(Cut).Select(n => (n.NominalCode, n.Name)));

        // The audit trail keeps deleted transactions, flagged.
        var all = sdo.GetTransactions();
        Assert.Equal(Enumerable.Range(1, 7).Select(n => (long)n), all.Select(t => t.TransactionNumber));
        // Index 5 is transaction 6, which the full read keeps despite its deletion flag.
        Assert.Equal(1, all[5].DeletedFlag);
        Assert.Equal(("SI", "ABS001", "1200", new DateTime(2025, 3, 12), "Invoice 1001", 1250.40m),
            (all[0].Type, all[0].AccountRef, all[0].BankCode, all[0].Date, all[0].Details, all[0].GrossAmount));
        Assert.Equal(7, sdo.GetTransactions(DateTime.MinValue).Count);
        Assert.Equal(new long[] { 4, 5 }, sdo.GetTransactions(Cut).Select(t => t.TransactionNumber));
        // The second argument adds rows numbered above it whatever their stamp: 7 joins 4 and 5,
        // but 6, which equals it, does not.
        Assert.Equal(new long[] { 4, 5, 7 }, sdo.GetTransactions(Cut, 6).Select(t => t.TransactionNumber));

        // 25 refs go out in two queries; blanks and repeats drop out.
        var refs = Enumerable.Range(0, 23).Select(i => $"NONE{i:00}").Concat(new[] { "ABS001", " ", "O'NEIL", "abs001" }).ToList();
        Assert.Equal(new long[] { 1, 7 }, sdo.GetTransactionsForAccounts(refs).Select(t => t.TransactionNumber));
        // An empty list returns no rows rather than failing.
        Assert.Empty(sdo.GetTransactionsForAccounts(Array.Empty<string>()));
    }

    [Fact]
    public void AllocationsPricesAddressesAndAlerts_MapAndFilter()
    {
        // The usage table belongs to the audit tables; rows 9001-9003 are this test's own.
        _company.Sql("CREATE TABLE IF NOT EXISTS AUDIT_USAGE (USAGE_NUMBER INTEGER NOT NULL PRIMARY KEY, TRAN_NUMBER INTEGER NOT NULL, " +
                     "CROSS_REF INTEGER NOT NULL, TYPE VARCHAR(2) NOT NULL, ACCOUNT_REF VARCHAR(8), DATE DATE, REFERENCE VARCHAR(30), " +
                     "AMOUNT DOUBLE DEFAULT 0, RECORD_MODIFY_DATE TIMESTAMP); " +
                     "INSERT INTO AUDIT_USAGE VALUES (9001, 1, 3, 'SC', 'ABS001', '2025-06-20', 'CN 9001', 24.00, '2025-06-20 14:30:00'), " +
                     "(9002, 1, 4, 'SR', 'ABS001', '2025-06-21', 'Receipt', 10.00, '2025-06-21 10:00:00'), " +
                     "(9003, 3, 7, 'SC', 'CAS003', '2025-01-10', 'CN 9003', 5.00, '2025-01-10 10:00:00');");
        try
        {
            using var sdo = Service();
            // 9002 is type SR and is left out, while the SC rows 9001 and 9003 stay; only 9001 is
            // stamped after Cut.
            Assert.Equal(new[] { 9001, 9003 }, sdo.GetInvoiceAllocations().Where(a => a.UsageNumber > 9000).Select(a => a.UsageNumber));
            var recent = Assert.Single(sdo.GetInvoiceAllocations(Cut), a => a.UsageNumber > 9000);
            Assert.Equal((1, 3, "ABS001", 24.00m, "CN 9001"), (recent.TranNumber, recent.CrossRef, recent.AccountRef, recent.Amount, recent.Reference));

            Assert.Equal(3, sdo.GetCustomerPrices().Count);
            var price = Assert.Single(sdo.GetCustomerPrices(Cut));
            Assert.Equal(("ABS001", "DESK-120", 169.00m), (price.AccountRef, price.StockCode, price.Price));

            // Addresses come back ordered by account and then by address ref.
            Assert.Equal(new[] { "ABS001:1", "ABS001:2", "CAS003:3" }, sdo.GetSalesDeliveryAddresses().Select(a => $"{a.AccountRef}:{a.AddressRef}"));
            var address = Assert.Single(sdo.GetSalesDeliveryAddresses(Cut));
            Assert.Equal(("Head office", "12 Abbey Road", "PE1 4XY", false), (address.Description, address.Address1, address.Address5, address.IsDefault));
            Assert.Equal(new[] { "TIM002:1" }, sdo.GetPurchaseDeliveryAddresses().Select(a => $"{a.AccountRef}:{a.AddressRef}"));

            Assert.Equal(new[] { (0, "ABS001"), (2, "DESK-120"), (2, "LAMP-LED") }, sdo.GetCustomAlerts().Select(a => (a.Type, a.Reference)));
        }
        finally
        {
            _company.Sql("DELETE FROM AUDIT_USAGE WHERE USAGE_NUMBER > 9000;");
        }
    }

    [Fact]
    public void Discounts_ReadTheTables_FingerprintStably_AndSettingsAreDueOncePerSession()
    {
        using var sdo = Service();
        // The null-forgiving mark is there because a failed read returns null, as the last test
        // shows.
        var set = sdo.GetProductDiscounts()!;
        Assert.Equal(new[] { ("BOLT-M6", 2), ("LAMP-LED", 1) }, set.Select(p => (p.StockCode, p.Levels.Count)));
        Assert.Equal((2, 50m, 10m), (set[0].Levels[1].Level, set[0].Levels[1].Quantity, set[0].Levels[1].DiscountRate));

        var fingerprint = SageSdoService.DiscountFingerprint(set);
        // Reversing the product order and writing a quantity as 10.00m leave the fingerprint
        // unchanged, but a different discount rate changes it.
        var reordered = set.AsEnumerable().Reverse().ToList();
        reordered[1].Levels[0].Quantity = 10.00m;
        Assert.Equal(fingerprint, SageSdoService.DiscountFingerprint(reordered));
        reordered[1].Levels[0].DiscountRate = 6m;
        Assert.NotEqual(fingerprint, SageSdoService.DiscountFingerprint(reordered));

        // The discount settings are due once per session: true before the read, false after it,
        // and true again once Connect starts a new session.
        Assert.True(sdo.DiscountSettingsDueForSession);
        var settings = sdo.GetDiscountSettings()!;
        Assert.Equal((true, false, 2), (settings.QuantityDiscounts, settings.InvoiceDiscounts, settings.DiscountDecimals));
        Assert.False(sdo.DiscountSettingsDueForSession);
        Assert.True(sdo.Connect(), sdo.LastError);
        Assert.True(sdo.DiscountSettingsDueForSession);
    }

    [Fact]
    public void FailedReads_ReportAsTheirCallersExpect()
    {
        var config = _company.Config();
        // A DSN that does not exist makes every read below fail.
        config.SageOdbcDsn = "NoSuchDsn";
        using var sdo = new SageSdoService(config);

        // Each kind of read fails its own way: lists come back empty with LastError set,
        // ProductExists gives false with an error, and discounts give null.
        Assert.Empty(sdo.GetTransactions(Cut, 3));
        Assert.StartsWith("Failed to get transactions", sdo.LastError);
        Assert.Empty(sdo.GetInvoiceKeys());
        Assert.False(sdo.ProductExists("BOLT-M6", out var error));
        Assert.NotNull(error);
        Assert.Null(sdo.GetProductDiscounts());
        Assert.Empty(sdo.GetInvoiceLineTexts());
        // After these calls the counter stands at 1, so not every failed read adds to it.
        Assert.Equal(1, sdo.ReferenceReadFailures);
        // The bill-of-materials read throws rather than returning empty, and it still sets
        // LastError first.
        Assert.ThrowsAny<Exception>(() => sdo.GetBillsOfMaterials());
        Assert.StartsWith("Failed to get bills of materials", sdo.LastError);
    }
}
