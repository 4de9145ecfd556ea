using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The audit ledgers of ISageService: table and band fingerprints, the banded audit reads and
// the growing ledgers read since a date, from the company data over the ODBC DSN.
public partial class SageSdoService
{
    // The banded tables (AUDIT_VAT, STOCK_TRAN, AUDIT_JOURNAL) are keyed and banded by TRAN_NUMBER,
    // as the server keys and bands their rows by tran_number. A band is the half-open key range
    // lo <= TRAN_NUMBER < hi, so with hi = lo + 10000 each key falls in exactly one band, the one
    // the server files it under (lo = key / 10000 * 10000).
    private const string AuditBandKey = "TRAN_NUMBER";
    private const string AuditModifyColumn = "RECORD_MODIFY_DATE";

    // The live-row filters the sync passes with each banded table (SyncWorker's deletedFilter).
    // A band read keeps the same rows its fingerprint counts.
    private const string AuditVatLive = "RECORD_DELETED = 0";
    private const string StockTranLive = "RECORD_DELETED = 0";
    private const string AuditJournalLive = "DELETED_FLAG = 0";

    // The text a row's modify date travels in as sage_modified_at, and the text the fingerprints
    // report, so the sync can compare them with the server's max_modified ordinally.
    private const string AuditStampFormat = "yyyy-MM-ddTHH:mm:ss";

    public (int count, int signature, string maxVersion) GetTableFingerprint(string table, string deletedFilter)
    {
        // signature is the highest key (the server's max_key), maxVersion the newest modify date
        // (its max_modified). A failed read is counted in ReferenceReadFailures and gives -1 rows.
        var sql = $"SELECT COUNT(*) AS cnt, MAX({AuditBandKey}) AS max_key, MAX({AuditModifyColumn}) AS max_modify FROM {table}"
                  + (string.IsNullOrWhiteSpace(deletedFilter) ? "" : $" WHERE {deletedFilter}");
        var rows = ReadReference($"the fingerprint of {table}", sql,
            r => (r.GetInt32Safe("cnt"), r.GetInt32Safe("max_key"), AuditStamp(r["max_modify"])));
        if (rows.Count == 0) return (-1, 0, null);
        return rows[0];
    }

    public (int count, string signature) GetBandFingerprint(string table, string deletedFilter, int lo, int hi)
    {
        // The band's row count and newest modify date, for the server band of the same lo.
        var sql = $"SELECT COUNT(*) AS cnt, MAX({AuditModifyColumn}) AS max_modify FROM {table} WHERE "
                  + (string.IsNullOrWhiteSpace(deletedFilter) ? "" : $"({deletedFilter}) AND ")
                  + $"{AuditBandKey} >= ? AND {AuditBandKey} < ?";
        var rows = ReadReference($"band {lo}..{hi} of {table}", sql,
            r => (r.GetInt32Safe("cnt"), AuditStamp(r["max_modify"])), lo, hi);
        if (rows.Count == 0) return (-1, null);
        return rows[0];
    }

    public List<SageAuditVat> GetAuditVat(int? bandLo, int? bandHi)
        => ReadAuditBand("AUDIT_VAT",
            "SELECT TRAN_NUMBER, TYPE, ACCOUNT_REF, DATE, NOMINAL_CODE, DETAILS, INV_REF, TAX_CODE, VAT_BOX_NAME, "
            + "AMOUNT, AMOUNT_INVOICE, AMOUNT_CREDIT, AMOUNT_BANK, AMOUNT_JOURNAL, FUND_ID, VAT_BOX, VAT_FLAG_CODE, "
            + "VAT_FLAG, VAT_TRAN, VAT_TRAN_NAME, HEADER_NUMBER, SPLIT_NUMBER, DEPT_NUMBER, RECORD_MODIFY_DATE "
            + "FROM AUDIT_VAT",
            AuditVatLive, bandLo, bandHi,
            r => new SageAuditVat
            {
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                Type = r.GetStringSafe("TYPE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Date = ReferenceDate(r, "DATE"),
                NominalCode = r.GetStringSafe("NOMINAL_CODE"),
                Details = r.GetStringSafe("DETAILS"),
                InvRef = r.GetStringSafe("INV_REF"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
                Amount = r.GetDoubleSafe("AMOUNT"),
                AmountInvoice = r.GetDoubleSafe("AMOUNT_INVOICE"),
                AmountCredit = r.GetDoubleSafe("AMOUNT_CREDIT"),
                AmountBank = r.GetDoubleSafe("AMOUNT_BANK"),
                AmountJournal = r.GetDoubleSafe("AMOUNT_JOURNAL"),
                FundId = r.GetInt32Safe("FUND_ID"),
                VatBox = r.GetInt32Safe("VAT_BOX"),
                VatFlagCode = r.GetInt32Safe("VAT_FLAG_CODE"),
                VatFlag = r.GetStringSafe("VAT_FLAG"),
                VatTran = r.GetInt32Safe("VAT_TRAN"),
                VatTranName = r.GetStringSafe("VAT_TRAN_NAME"),
                HeaderNumber = r.GetInt32Safe("HEADER_NUMBER"),
                SplitNumber = r.GetInt32Safe("SPLIT_NUMBER"),
                DeptNumber = r.GetInt32Safe("DEPT_NUMBER"),
                SageModifiedAt = AuditStamp(r.GetDateTimeSafe("RECORD_MODIFY_DATE")),
            });

    public List<SageStockTran> GetStockTrans(int? bandLo, int? bandHi)
        => ReadAuditBand("STOCK_TRAN",
            "SELECT TRAN_NUMBER, STOCK_CODE, TYPE, DATE, REFERENCE, REFERENCE_NUMERIC, DETAILS, QUANTITY, "
            + "COST_PRICE, SALES_PRICE, QTY_USED, ARTEFACT_TYPE, GDN_NUMBER, GRN_NUMBER, RECORD_MODIFY_DATE "
            + "FROM STOCK_TRAN",
            StockTranLive, bandLo, bandHi,
            r => new SageStockTran
            {
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                StockCode = r.GetStringSafe("STOCK_CODE"),
                Type = r.GetStringSafe("TYPE"),
                Date = ReferenceDate(r, "DATE"),
                Reference = r.GetStringSafe("REFERENCE"),
                ReferenceNumeric = r.GetInt32Safe("REFERENCE_NUMERIC"),
                Details = r.GetStringSafe("DETAILS"),
                Quantity = r.GetDoubleSafe("QUANTITY"),
                CostPrice = r.GetDoubleSafe("COST_PRICE"),
                SalesPrice = r.GetDoubleSafe("SALES_PRICE"),
                QtyUsed = r.GetDoubleSafe("QTY_USED"),
                ArtefactType = r.GetInt32Safe("ARTEFACT_TYPE"),
                GdnNumber = r.GetInt32Safe("GDN_NUMBER"),
                GrnNumber = r.GetInt32Safe("GRN_NUMBER"),
                SageModifiedAt = AuditStamp(r.GetDateTimeSafe("RECORD_MODIFY_DATE")),
            });

    public List<SageAuditJournal> GetAuditJournals(int? bandLo, int? bandHi)
        => ReadAuditBand("AUDIT_JOURNAL",
            "SELECT TRAN_NUMBER, HEADER_NUMBER, SPLIT_NUMBER, TYPE, ACCOUNT_REF, NOMINAL_CODE, BANK_CODE, DATE, "
            + "DATE_ENTERED, DETAILS, INV_REF, TAX_CODE, AMOUNT, FOREIGN_AMOUNT, DEPT_NUMBER, DEPT_NAME, FUND_ID, "
            + "USER_NAME, RECORD_MODIFY_DATE, DELETED_FLAG FROM AUDIT_JOURNAL",
            AuditJournalLive, bandLo, bandHi,
            r => new SageAuditJournal
            {
                Amount = r.GetDoubleSafe("AMOUNT"),
                ForeignAmount = r.GetDoubleSafe("FOREIGN_AMOUNT"),
                Date = ReferenceDate(r, "DATE"),
                DateEntered = ReferenceDate(r, "DATE_ENTERED"),
                DeptNumber = r.GetInt32Safe("DEPT_NUMBER"),
                FundId = r.GetInt32Safe("FUND_ID"),
                HeaderNumber = r.GetInt32Safe("HEADER_NUMBER"),
                DeletedFlag = r.GetInt32Safe("DELETED_FLAG"),
                SplitNumber = r.GetInt32Safe("SPLIT_NUMBER"),
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                SageModifiedAt = AuditStamp(r.GetDateTimeSafe("RECORD_MODIFY_DATE")),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                BankCode = r.GetStringSafe("BANK_CODE"),
                DeptName = r.GetStringSafe("DEPT_NAME"),
                Details = r.GetStringSafe("DETAILS"),
                InvRef = r.GetStringSafe("INV_REF"),
                NominalCode = r.GetStringSafe("NOMINAL_CODE"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                Type = r.GetStringSafe("TYPE"),
                UserName = r.GetStringSafe("USER_NAME"),
            });

    public List<SageAuditVat> GetAuditVat() => GetAuditVat(null, null);

    public List<SageAuditJournal> GetAuditJournals() => GetAuditJournals(null, null);

    public List<SageVatAudit> GetVatAudit(DateTime? modifiedSince = null)
    {
        // Every VAT audit row, deleted ones included (deleted_flag / record_deleted tell the site),
        // or those modified at or after modifiedSince. The header details and the VAT box,
        // transaction and flag names are the row's own columns; uuid comes out of RAW_DATA.
        var sql = "SELECT TRAN_NUMBER, HEADER_NUMBER, SPLIT_NUMBER, DATE, DATE_ENTERED, DEPT_NUMBER, AMOUNT, "
                  + "AMOUNT_INVOICE, AMOUNT_CREDIT, AMOUNT_BANK, AMOUNT_JOURNAL, VAT_BOX, VAT_TRAN, VAT_INCLUDE, "
                  + "VAT_FLAG_CODE, VAT_RECONCILED_DATE, VAT_LEDGER_RETURN_ID, DELETED_FLAG, DELETED_DATE, "
                  + "RECORD_DELETED, OSS_REPORTING_TYPE, RECORD_MODIFY_DATE, TYPE, ACCOUNT_REF, NOMINAL_CODE, "
                  + "BANK_CODE, INV_REF, EXTRA_REF, DETAILS, USER_NAME, DEPT_NAME, TAX_CODE, VAT_BOX_NAME, "
                  + "VAT_TRAN_NAME, VAT_FLAG, RTD_FLAG, OSS_COUNTRY_OF_VAT, RAW_DATA FROM AUDIT_VAT";
        return ReadAuditSince("AUDIT_VAT", sql, modifiedSince, r => new SageVatAudit
        {
            TranNumber = r.GetInt64Safe("TRAN_NUMBER"),
            HeaderNumber = r.GetInt64Safe("HEADER_NUMBER"),
            SplitNumber = r.GetInt64Safe("SPLIT_NUMBER"),
            TransactionDate = r.GetDateTimeSafe("DATE"),
            DateEntered = r.GetDateTimeSafe("DATE_ENTERED"),
            DeptNumber = r.GetInt32Safe("DEPT_NUMBER"),
            Amount = AuditMoney(r, "AMOUNT"),
            AmountInvoice = AuditMoney(r, "AMOUNT_INVOICE"),
            AmountCredit = AuditMoney(r, "AMOUNT_CREDIT"),
            AmountBank = AuditMoney(r, "AMOUNT_BANK"),
            AmountJournal = AuditMoney(r, "AMOUNT_JOURNAL"),
            VatBox = r.GetInt32Safe("VAT_BOX"),
            VatTran = r.GetInt32Safe("VAT_TRAN"),
            VatInclude = r.GetInt32Safe("VAT_INCLUDE") != 0,
            VatFlagCode = r.GetInt32Safe("VAT_FLAG_CODE"),
            VatReconciledDate = r.GetDateTimeSafe("VAT_RECONCILED_DATE"),
            VatLedgerReturnId = r.GetInt32Safe("VAT_LEDGER_RETURN_ID"),
            DeletedFlag = r.GetInt32Safe("DELETED_FLAG") != 0,
            DeletedDate = r.GetDateTimeSafe("DELETED_DATE"),
            RecordDeleted = r.GetInt32Safe("RECORD_DELETED") != 0,
            OssReportingType = r.GetInt32Safe("OSS_REPORTING_TYPE"),
            SageModifiedAt = r.GetDateTimeSafe("RECORD_MODIFY_DATE"),
            TransactionType = r.GetStringSafe("TYPE"),
            AccountRef = r.GetStringSafe("ACCOUNT_REF"),
            NominalCode = r.GetStringSafe("NOMINAL_CODE"),
            BankCode = r.GetStringSafe("BANK_CODE"),
            InvRef = r.GetStringSafe("INV_REF"),
            ExtraRef = r.GetStringSafe("EXTRA_REF"),
            Details = r.GetStringSafe("DETAILS"),
            UserName = r.GetStringSafe("USER_NAME"),
            DeptName = r.GetStringSafe("DEPT_NAME"),
            TaxCode = r.GetStringSafe("TAX_CODE"),
            VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
            VatTranName = r.GetStringSafe("VAT_TRAN_NAME"),
            VatFlag = r.GetStringSafe("VAT_FLAG"),
            RtdFlag = r.GetStringSafe("RTD_FLAG"),
            OssCountryOfVat = r.GetStringSafe("OSS_COUNTRY_OF_VAT"),
            Uuid = AuditUuid(r.GetStringSafe("RAW_DATA")),
        });
    }

    public List<SageAllocation> GetSageAllocations(DateTime? modifiedSince = null)
        => ReadAuditSince("AUDIT_USAGE",
            "SELECT USAGE_NUMBER, TRAN_NUMBER, CROSS_REF, TYPE, ACCOUNT_REF, DATE, REFERENCE, AMOUNT, "
            + "RECORD_MODIFY_DATE FROM AUDIT_USAGE",
            modifiedSince,
            r => new SageAllocation
            {
                UsageNumber = r.GetInt32Safe("USAGE_NUMBER"),
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                CrossRef = r.GetInt32Safe("CROSS_REF"),
                Type = r.GetStringSafe("TYPE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Date = r.GetDateTimeSafe("DATE"),
                Reference = r.GetStringSafe("REFERENCE"),
                Amount = AuditMoney(r, "AMOUNT"),
                RecordModifyDate = r.GetDateTimeSafe("RECORD_MODIFY_DATE"),
            });

    /// <summary>
    /// One banded table's live rows, in key order: all of them, or those of the band
    /// bandLo &lt;= TRAN_NUMBER &lt; bandHi (either bound may be left out).
    /// </summary>
    private List<T> ReadAuditBand<T>(string table, string select, string liveFilter, int? bandLo, int? bandHi,
        Func<OdbcDataReader, T> map)
    {
        var where = liveFilter;
        var args = new List<object?>();
        if (bandLo.HasValue) { where += $" AND {AuditBandKey} >= ?"; args.Add(bandLo.Value); }
        if (bandHi.HasValue) { where += $" AND {AuditBandKey} < ?"; args.Add(bandHi.Value); }
        var what = bandLo.HasValue || bandHi.HasValue ? $"{table} band {bandLo}..{bandHi}" : table;
        return ReadReference(what, $"{select} WHERE {where} ORDER BY {AuditBandKey}", map, args.ToArray());
    }

    /// <summary>
    /// A growing ledger's rows: all of them, or those whose RECORD_MODIFY_DATE is at or after
    /// modifiedSince. The bound goes in as 'yyyy-MM-dd HH:mm:ss' text, the form the company keeps
    /// its stamps in, so a row stamped exactly at the bound is kept.
    /// </summary>
    private List<T> ReadAuditSince<T>(string table, string select, DateTime? modifiedSince, Func<OdbcDataReader, T> map)
    {
        if (modifiedSince == null)
            return ReadReference(table, select, map);
        return ReadReference($"{table} since {modifiedSince:yyyy-MM-dd HH:mm:ss}",
            $"{select} WHERE RECORD_MODIFY_DATE >= ?", map,
            modifiedSince.Value.ToString(StampFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// A modify date as sage_modified_at text. Takes what the driver hands back: a DateTime for a
    /// column, a string for an aggregate such as MAX(); null (or DBNull) stays null.
    /// </summary>
    private static string? AuditStamp(object? value)
    {
        switch (value)
        {
            case DateTime d:
                return d.ToString(AuditStampFormat, CultureInfo.InvariantCulture);
            case string s when !string.IsNullOrWhiteSpace(s):
                // Text that is not a date is passed on as it is, so a change in it still shows.
                return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                    ? parsed.ToString(AuditStampFormat, CultureInfo.InvariantCulture)
                    : s;
            default:
                return null;
        }
    }

    /// <summary>
    /// An amount column as decimal. The amounts are DOUBLE columns, which OdbcDataReader.GetDecimal
    /// refuses (so GetDecimalSafe would give 0); the double is converted instead.
    /// </summary>
    private static decimal AuditMoney(OdbcDataReader reader, string column)
        => Convert.ToDecimal(reader.GetDoubleSafe(column));

    /// <summary>The "uuid" of a row's RAW_DATA JSON blob; "" when there is none or it is not JSON.</summary>
    private static string AuditUuid(string rawData)
    {
        if (string.IsNullOrWhiteSpace(rawData)) return "";
        try
        {
            return JObject.Parse(rawData)["uuid"]?.ToString() ?? "";
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return "";
        }
    }
}
