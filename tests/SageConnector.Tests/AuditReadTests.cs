/*
 * Runs the audit-table reads of SageSdoService against the shared demo company fixture and checks
 * the fingerprints, band reads and marked reads that banded sync relies on. Each test opens its
 * own service from the fixture's config and ends by asserting ReferenceReadFailures is zero, so a
 * lookup that failed quietly during a read still fails the test. The fingerprint test edits rows
 * with plain SQL and restores them in a finally block, because every class in the same collection
 * reads these seeded tables and expects the seeded values.
 */
using Newtonsoft.Json;
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>
/// The audit ledgers read from the demo company (stubs/sage/tables/audit.sql): the table and band
/// fingerprints the banded sync compares with the server, the band reads, and the reads since a
/// modify date.
/// </summary>
[Collection("Demo company")]
public class AuditReadTests
{
    /// <summary>
    /// Shared with every class in the collection, so the rows it seeds are common state that a test
    /// must leave as it found it.
    /// </summary>
    private readonly DemoCompany _company;

    public AuditReadTests(DemoCompany company) => _company = company;

    /// <summary>
    /// Orders stamps by character, which is time order only because every stamp shown uses one
    /// fixed-width text format.
    /// </summary>
    private static string Newest(IEnumerable<string?> stamps) => stamps.Max(StringComparer.Ordinal)!;

    [Fact]
    public void Fingerprints_CountLiveRows_AndFollowTheKeyAndTheNewestStamp()
    {
        using var sdo = new SageSdoService(_company.Config());
        // Passed to the reads as SQL text; the journal table has its own deletion column, so its
        // call passes its own filter.
        const string live = "RECORD_DELETED = 0";

        // The deleted row 5 (stamped 2025-06-11) is in neither the count nor band 0's newest stamp.
        Assert.Equal((6, 10002, "2025-06-25T09:00:00"), sdo.GetTableFingerprint("AUDIT_VAT", live));
        // A table fingerprint is (live count, highest key, newest stamp) and a band fingerprint is
        // (live count, newest stamp) for its key range; the bands here hold 4 and 2 rows, adding
        // up to the table's 6.
        Assert.Equal((4, "2025-05-05T08:00:00"), sdo.GetBandFingerprint("AUDIT_VAT", live, 0, 10000));
        Assert.Equal((2, "2025-06-25T09:00:00"), sdo.GetBandFingerprint("AUDIT_VAT", live, 10000, 20000));
        Assert.Equal((6, 10001, "2025-06-21T07:45:00"), sdo.GetTableFingerprint("STOCK_TRAN", live));
        Assert.Equal((4, 10000, "2025-07-01T08:00:00"), sdo.GetTableFingerprint("AUDIT_JOURNAL", "DELETED_FLAG = 0"));
        // The stamps are in the text the rows carry as sage_modified_at.
        Assert.Equal("2025-06-25T09:00:00", Newest(sdo.GetAuditVat().Select(r => r.SageModifiedAt)));

        // Three edits each move one part: a newer stamp on row 2, a deletion of row 3, and an
        // insert above the old highest key.
        try
        {
            _company.Sql("UPDATE AUDIT_VAT SET RECORD_MODIFY_DATE = '2025-07-02 10:00:00' WHERE TRAN_NUMBER = 2;"
                         + "UPDATE AUDIT_VAT SET RECORD_DELETED = 1 WHERE TRAN_NUMBER = 3;"
                         + "INSERT INTO AUDIT_VAT (TRAN_NUMBER, HEADER_NUMBER, TYPE, RECORD_MODIFY_DATE) VALUES (20001, 20, 'JD', '2025-07-01 09:00:00');");
            // The count stays 6 because one deletion and one insert cancel out; the highest key
            // becomes 20001 and the newest stamp is the one just set on row 2.
            Assert.Equal((6, 20001, "2025-07-02T10:00:00"), sdo.GetTableFingerprint("AUDIT_VAT", live));
            // The low band loses row 3 (4 becomes 3) and takes row 2's new stamp as its newest.
            Assert.Equal((3, "2025-07-02T10:00:00"), sdo.GetBandFingerprint("AUDIT_VAT", live, 0, 10000));
            // Unchanged, since 20001 lies beyond this band's upper bound and the other edits fall
            // in the low band.
            Assert.Equal((2, "2025-06-25T09:00:00"), sdo.GetBandFingerprint("AUDIT_VAT", live, 10000, 20000));
        }
        finally
        {
            // Puts back row 2's seeded stamp, revives row 3 and removes the inserted row, even
            // when an assertion above has failed.
            _company.Sql("UPDATE AUDIT_VAT SET RECORD_MODIFY_DATE = '2025-02-27 12:00:00' WHERE TRAN_NUMBER = 2;"
                         + "UPDATE AUDIT_VAT SET RECORD_DELETED = 0 WHERE TRAN_NUMBER = 3;"
                         + "DELETE FROM AUDIT_VAT WHERE TRAN_NUMBER = 20001;");
        }
        Assert.Equal(0, sdo.ReferenceReadFailures);
    }

    [Fact]
    public void BandReads_ReturnTheBandsLiveRows_WithTheEdgeKeyInTheUpperBandOnly()
    {
        using var sdo = new SageSdoService(_company.Config());

        var vatLow = sdo.GetAuditVat(0, 10000);
        var vatHigh = sdo.GetAuditVat(10000, 20000);
        // The lower bound is inclusive and the upper one exclusive: 9999 is in the low band, and
        // 10000 is only in the high one.
        Assert.Equal(new[] { 1, 2, 3, 9999 }, vatLow.Select(r => r.TranNumber));
        Assert.Equal(new[] { 10000, 10002 }, vatHigh.Select(r => r.TranNumber));
        // The two bands together equal the full read in the same key order, so adjacent bands
        // cover the table with no gap or overlap.
        Assert.Equal(sdo.GetAuditVat().Select(r => r.TranNumber), vatLow.Concat(vatHigh).Select(r => r.TranNumber));
        // Comparing the serialized text pins the snake_case names, their order and number formats
        // as Newtonsoft writes them, so renaming or reordering a model property breaks this.
        Assert.Equal("""{"tran_number":10000,"type":"SC","account_ref":"ABS001","date":"2025-06-20","nominal_code":"4000","details":"Credit 1001A","inv_ref":"1001A","tax_code":"T1","vat_box_name":"VAT due on sales","amount":-20.0,"amount_invoice":0.0,"amount_credit":-20.0,"amount_bank":0.0,"amount_journal":0.0,"fund_id":0,"vat_box":1,"vat_flag_code":0,"vat_flag":"Unreconciled","vat_tran":2,"vat_tran_name":"Sales credit","header_number":8,"split_number":8,"dept_number":1,"sage_modified_at":"2025-06-20T14:30:00"}""",
            JsonConvert.SerializeObject(vatHigh[0]));

        Assert.Equal(new[] { 1, 2, 3, 9998 }, sdo.GetStockTrans(0, 10000).Select(r => r.TranNumber));
        var stock = sdo.GetStockTrans(10000, 20000);
        Assert.Equal(new[] { 10000, 10001 }, stock.Select(r => r.TranNumber));
        Assert.Equal("""{"tran_number":10000,"stock_code":"DESK-120","type":"GO","date":"2025-06-20","reference":"1004","reference_numeric":1004,"details":"Invoice 1004","quantity":-1.0,"cost_price":95.0,"sales_price":179.99,"qty_used":1.0,"artefact_type":1,"gdn_number":18,"grn_number":0,"sage_modified_at":"2025-06-20T14:30:00"}""",
            JsonConvert.SerializeObject(stock[0]));

        Assert.Equal(new[] { 1, 2, 3 }, sdo.GetAuditJournals(0, 10000).Select(r => r.TranNumber));
        // Three journal rows in the low band and one in the high band give the table fingerprint's
        // count of 4.
        var journal = Assert.Single(sdo.GetAuditJournals(10000, 20000));
        Assert.Equal("""{"amount":75.25,"foreign_amount":64.1,"date":"2025-06-30","date_entered":"2025-07-01","dept_number":1,"fund_id":2,"header_number":12,"deleted_flag":0,"split_number":10000,"tran_number":10000,"sage_modified_at":"2025-07-01T08:00:00","account_ref":"0030","bank_code":"1200","dept_name":"Sales","details":"Depreciation June","inv_ref":"DEP6","nominal_code":"0030","tax_code":"T9","type":"JD","user_name":"MANAGER"}""",
            JsonConvert.SerializeObject(journal));
        Assert.Equal(4, sdo.GetAuditJournals().Count);
        Assert.Equal(0, sdo.ReferenceReadFailures);
    }

    [Fact]
    public void VatAuditAndAllocations_ReadEverything_OrWhatChangedAtOrAfterTheMark()
    {
        using var sdo = new SageSdoService(_company.Config());

        // Deleted VAT rows are sent too, flagged; the row stamped exactly at the mark is kept.
        Assert.Equal(7, sdo.GetVatAudit().Count);
        // GetVatAudit reads 7 rows, one more than the live count of 6, because the deleted row 5
        // comes back too, with RecordDeleted set.
        var changed = sdo.GetVatAudit(new DateTime(2025, 6, 11, 8, 0, 0));
        Assert.Equal(new long[] { 5, 10000, 10002 }, changed.Select(r => r.TranNumber).OrderBy(n => n));
        Assert.True(changed.Single(r => r.TranNumber == 5).RecordDeleted);
        // The VAT audit model is a wider shape than the band rows, with its own names such as
        // transaction_type and deleted_flag.
        Assert.Equal("""{"tran_number":1,"header_number":1,"split_number":1,"transaction_date":"2025-03-12T00:00:00","date_entered":"2025-03-12T00:00:00","dept_number":1,"amount":208.4,"amount_invoice":208.4,"amount_credit":0.0,"amount_bank":0.0,"amount_journal":0.0,"vat_box":1,"vat_tran":1,"vat_include":true,"vat_flag_code":1,"vat_reconciled_date":"2025-04-30T00:00:00","vat_ledger_return_id":3,"deleted_flag":false,"deleted_date":null,"record_deleted":false,"oss_reporting_type":0,"sage_modified_at":"2025-03-12T10:00:00","transaction_type":"SI","account_ref":"ABS001","nominal_code":"4000","bank_code":"1200","inv_ref":"1001","extra_ref":"","details":"Invoice 1001","user_name":"MANAGER","dept_name":"Sales","tax_code":"T1","vat_box_name":"VAT due on sales","vat_tran_name":"Sales invoice","vat_flag":"Reconciled","rtd_flag":"R","oss_country_of_vat":"","uuid":"6f1c2a10-0001-4d2e-9a11-000000000001"}""",
            JsonConvert.SerializeObject(sdo.GetVatAudit().Single(r => r.TranNumber == 1)));

        Assert.Equal(4, sdo.GetSageAllocations().Count);
        // With a mark, only allocations with usage numbers 1 and 3 of the 4 are returned.
        var allocations = sdo.GetSageAllocations(new DateTime(2025, 6, 1, 9, 15, 30));
        Assert.Equal(new[] { 1, 3 }, allocations.Select(r => r.UsageNumber).OrderBy(n => n));
        Assert.Equal("""{"usage_number":3,"tran_number":1,"cross_ref":10000,"type":"SC","account_ref":"ABS001","date":"2025-06-20T00:00:00","reference":"Credit 1001A","amount":24.0,"record_modify_date":"2025-06-20T14:30:00"}""",
            JsonConvert.SerializeObject(allocations.Single(r => r.UsageNumber == 3)));
        Assert.Equal(0, sdo.ReferenceReadFailures);
    }
}
