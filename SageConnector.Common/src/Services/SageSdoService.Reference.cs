/*
 * Reads the company's reference, VAT, project, audit and ledger-setup tables and maps each row
 * into the matching model. Almost every public method is one call to ReadReference with a label
 * for the log, a fixed SELECT and a row mapper built from the reader's safe getters and the
 * private helpers at the end. The helpers give one convention across all mappers: flags are
 * nonzero integers, dates are yyyy-MM-dd text and stamps go through AuditStamp. GetFixedAssets
 * adds a second read to join department names. GetLedgerState keeps the only state here, a
 * short-lived cached company row shared with GetLockDate through LedgerStateSql and
 * MapLedgerState.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The reference and enquiry tables of ISageService, from the company data over the ODBC DSN.
// Each read is a whole-table read through ReadReference: a read that throws counts in
// ReferenceReadFailures and gives an empty list, so the sync engine tells a failed read from an
// empty table. Rows the package has flagged deleted (RECORD_DELETED, or DELETED_FLAG on the audit
// history) are left out where the table has the flag.
public partial class SageSdoService
{
    /// <summary>
    /// How long GetLedgerState(false) answers from the last good read. The write paths read it for
    /// every dated item, so a burst of writes costs one read; a lock date changed in the package
    /// is seen within this long, or at once by GetLedgerState(true).
    /// </summary>
    private static readonly TimeSpan LedgerStateFresh = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Shared by GetLockDate and GetLedgerState so both map the same five columns through
    /// MapLedgerState. Every column MapLedgerState asks for must stay in this list, because
    /// ReferenceNullableInt looks columns up by name and the lookup throws for a name the result
    /// set lacks. The query has no WHERE clause, so both callers take only the first row returned.
    /// </summary>
    private const string LedgerStateSql =
        "SELECT FINANCIAL_YEAR, START_MONTH, LOCK_DATE, CLOSED_LEDGER_ENABLED, RETAINED_EARNINGS_NOMINAL FROM COMPANY";

    /// <summary>
    /// Guards _ledgerState and _ledgerStateReadUtc as one pair. Both fields are read and written
    /// only inside GetLedgerState under this lock, so a caller never sees a state paired with
    /// another read's time.
    /// </summary>
    private readonly object _ledgerStateLock = new();
    /// <summary>
    /// Null means no good read is held. GetLedgerState sets it to null before each fresh read, so a
    /// failed read never leaves an older state behind to be served later.
    /// </summary>
    private LedgerState? _ledgerState;
    /// <summary>
    /// UTC time of the read that filled _ledgerState. It only matters while that field is non-null.
    /// Using UTC keeps the freshness test unaffected by local clock or daylight-saving changes.
    /// </summary>
    private DateTime _ledgerStateReadUtc;

    /// <summary>
    /// Ordered by TAX_CODE_ID so repeated reads list the codes in the same order. The four flag
    /// columns go through ReferenceFlag, so a null flag reads as false and any nonzero value, such
    /// as 2, reads as true. TAX_RATE comes back as a double, and a null rate falls to the getter's
    /// default.
    /// </summary>
    public List<SageTaxCode> GetTaxCodes()
        => ReadReference("tax codes",
            "SELECT TAX_CODE_ID, TAX_CODE, DESCRIPTION, TAX_RATE, VAT_INCLUDE, EURO_SALES, EURO_PURCHASE, IS_REVERSE_CHARGE " +
            "FROM TAX_CODE ORDER BY TAX_CODE_ID",
            r => new SageTaxCode
            {
                TaxCodeId = r.GetInt32Safe("TAX_CODE_ID"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                Description = r.GetStringSafe("DESCRIPTION"),
                TaxRate = r.GetDoubleSafe("TAX_RATE"),
                VatInclude = ReferenceFlag(r, "VAT_INCLUDE"),
                EuroSales = ReferenceFlag(r, "EURO_SALES"),
                EuroPurchase = ReferenceFlag(r, "EURO_PURCHASE"),
                IsReverseCharge = ReferenceFlag(r, "IS_REVERSE_CHARGE"),
            });

    /// <summary>
    /// Whole CURRENCY table ordered by NUMBER. BASE_CURRENCY and EMU_MEMBER are read as flags, so a
    /// null in either reads as false rather than failing the row.
    /// </summary>
    public List<SageCurrency> GetCurrencies()
        => ReadReference("currencies",
            "SELECT NUMBER, CODE, SYMBOL, NAME, RATE, BASE_CURRENCY, EMU_MEMBER FROM CURRENCY ORDER BY NUMBER",
            r => new SageCurrency
            {
                Number = r.GetInt32Safe("NUMBER"),
                Code = r.GetStringSafe("CODE"),
                Symbol = r.GetStringSafe("SYMBOL"),
                Name = r.GetStringSafe("NAME"),
                // A currency with no rate reads as one to one, as the model's default says.
                Rate = r.GetDoubleSafe("RATE", 1),
                BaseCurrency = ReferenceFlag(r, "BASE_CURRENCY"),
                EmuMember = ReferenceFlag(r, "EMU_MEMBER"),
            });

    /// <summary>
    /// Also called by GetFixedAssets to fill department names. A failure here therefore counts
    /// twice in effect: once for this read, and once as the reason GetFixedAssets gives up its own
    /// rows.
    /// </summary>
    public List<SageDepartment> GetDepartments()
        => ReadReference("departments",
            "SELECT NUMBER, NAME, REFERENCE FROM DEPARTMENT ORDER BY NUMBER",
            r => new SageDepartment
            {
                Number = r.GetInt32Safe("NUMBER"),
                Name = r.GetStringSafe("NAME"),
                Reference = r.GetStringSafe("REFERENCE"),
            });

    /// <summary>
    /// Keyed by the text CODE rather than a number, and ordered by it. EU_MEMBER is a flag, so a
    /// null reads as not a member, and the two code variants are kept as plain text.
    /// </summary>
    public List<SageCountryCode> GetCountryCodes()
        => ReadReference("country codes",
            "SELECT CODE, NAME, EU_MEMBER, CODE_COMBINED, CODE_CONVERTED FROM COUNTRY_CODE ORDER BY CODE",
            r => new SageCountryCode
            {
                Code = r.GetStringSafe("CODE"),
                Name = r.GetStringSafe("NAME"),
                EuMember = ReferenceFlag(r, "EU_MEMBER"),
                CodeCombined = r.GetStringSafe("CODE_COMBINED"),
                CodeConverted = r.GetStringSafe("CODE_CONVERTED"),
            });

    /// <summary>
    /// Two-column list of charts, ordered by CHART. A null CHART maps to 0 through GetInt32Safe.
    /// </summary>
    public List<SageChartList> GetChartLists()
        => ReadReference("chart lists",
            "SELECT CHART, NAME FROM CHART_LIST ORDER BY CHART",
            r => new SageChartList
            {
                Chart = r.GetInt32Safe("CHART"),
                Name = r.GetStringSafe("NAME"),
            });

    /// <summary>
    /// Ordered by chart and then category, so the titles of one chart arrive together and in
    /// category order.
    /// </summary>
    public List<SageChartTitle> GetChartTitles()
        => ReadReference("chart titles",
            "SELECT CHART, CATEGORY, TITLE FROM CHART_TITLE ORDER BY CHART, CATEGORY",
            r => new SageChartTitle
            {
                Chart = r.GetInt32Safe("CHART"),
                Category = r.GetInt32Safe("CATEGORY"),
                Title = r.GetStringSafe("TITLE"),
            });

    /// <summary>
    /// LOW and HIGH are read as text, not numbers, so a range bound keeps any leading zeros the
    /// column holds. Rows come in the same chart-then-category order as GetChartTitles, so the two
    /// lists line up row for row when both tables hold the same keys.
    /// </summary>
    public List<SageChartCategory> GetChartCategories()
        => ReadReference("chart categories",
            "SELECT CHART, CATEGORY, NAME, SORT_ORDER, FLAG_ASSET_LIABILITY, LOW, HIGH FROM CATEGORY ORDER BY CHART, CATEGORY",
            r => new SageChartCategory
            {
                Chart = r.GetInt32Safe("CHART"),
                Category = r.GetInt32Safe("CATEGORY"),
                Name = r.GetStringSafe("NAME"),
                SortOrder = r.GetInt32Safe("SORT_ORDER"),
                FlagAssetLiability = ReferenceFlag(r, "FLAG_ASSET_LIABILITY"),
                Low = r.GetStringSafe("LOW"),
                High = r.GetStringSafe("HIGH"),
            });

    /// <summary>
    /// Only live projects are returned: the RECORD_DELETED = 0 filter drops flagged rows in the
    /// query itself. The four dates become yyyy-MM-dd text or null through ReferenceDate. A null
    /// PARENT_PROJECT_NO reads as 0, so 0 is what a project with no parent carries.
    /// </summary>
    public List<SageProject> GetProjects()
        => ReadReference("projects",
            "SELECT PROJECT_ID, REFERENCE, NAME, DESCRIPTION, CUSTOMER_REF, ORDER_NUMBER, STATUS_ID, CONTACT_NAME, " +
            "TELEPHONE, EMAIL, FAX, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, COUNTRY_CODE, START_DATE, " +
            "END_DATE, TOTAL_BUDGET, TOTAL_COST, TOTAL_BILLED, BILLED_NET, BILLED_TAX, COMMITTED_COST, PRICE_QUOTED, " +
            "PROFIT_TO_DATE, VARIANCE, OUTSTANDING_TO_BILL, PARENT_PROJECT_NO, ANALYSIS_1, ANALYSIS_2, ANALYSIS_3, " +
            "LAST_BILLED_DATE, LAST_COST_DATE FROM PROJECT WHERE RECORD_DELETED = 0 ORDER BY PROJECT_ID",
            r => new SageProject
            {
                ProjectId = r.GetInt32Safe("PROJECT_ID"),
                Reference = r.GetStringSafe("REFERENCE"),
                Name = r.GetStringSafe("NAME"),
                Description = r.GetStringSafe("DESCRIPTION"),
                CustomerRef = r.GetStringSafe("CUSTOMER_REF"),
                OrderNumber = r.GetStringSafe("ORDER_NUMBER"),
                StatusId = r.GetInt32Safe("STATUS_ID"),
                ContactName = r.GetStringSafe("CONTACT_NAME"),
                Telephone = r.GetStringSafe("TELEPHONE"),
                Email = r.GetStringSafe("EMAIL"),
                Fax = r.GetStringSafe("FAX"),
                Address1 = r.GetStringSafe("ADDRESS_1"),
                Address2 = r.GetStringSafe("ADDRESS_2"),
                Address3 = r.GetStringSafe("ADDRESS_3"),
                Address4 = r.GetStringSafe("ADDRESS_4"),
                Address5 = r.GetStringSafe("ADDRESS_5"),
                CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                StartDate = ReferenceDate(r, "START_DATE"),
                EndDate = ReferenceDate(r, "END_DATE"),
                TotalBudget = r.GetDoubleSafe("TOTAL_BUDGET"),
                TotalCost = r.GetDoubleSafe("TOTAL_COST"),
                TotalBilled = r.GetDoubleSafe("TOTAL_BILLED"),
                BilledNet = r.GetDoubleSafe("BILLED_NET"),
                BilledTax = r.GetDoubleSafe("BILLED_TAX"),
                CommittedCost = r.GetDoubleSafe("COMMITTED_COST"),
                PriceQuoted = r.GetDoubleSafe("PRICE_QUOTED"),
                ProfitToDate = r.GetDoubleSafe("PROFIT_TO_DATE"),
                Variance = r.GetDoubleSafe("VARIANCE"),
                OutstandingToBill = r.GetDoubleSafe("OUTSTANDING_TO_BILL"),
                ParentProjectNo = r.GetInt32Safe("PARENT_PROJECT_NO"),
                Analysis1 = r.GetStringSafe("ANALYSIS_1"),
                Analysis2 = r.GetStringSafe("ANALYSIS_2"),
                Analysis3 = r.GetStringSafe("ANALYSIS_3"),
                LastBilledDate = ReferenceDate(r, "LAST_BILLED_DATE"),
                LastCostDate = ReferenceDate(r, "LAST_COST_DATE"),
            });

    /// <summary>
    /// Whole cost-code table ordered by id. COST_TYPE_ID is a plain integer here, with 0 for null.
    /// </summary>
    public List<SageProjectCostCode> GetProjectCostCodes()
        => ReadReference("project cost codes",
            "SELECT COST_CODE_ID, REFERENCE, DESCRIPTION, COST_TYPE_ID FROM PROJECT_COST_CODE ORDER BY COST_CODE_ID",
            r => new SageProjectCostCode
            {
                CostCodeId = r.GetInt32Safe("COST_CODE_ID"),
                Reference = r.GetStringSafe("REFERENCE"),
                Description = r.GetStringSafe("DESCRIPTION"),
                CostTypeId = r.GetInt32Safe("COST_TYPE_ID"),
            });

    /// <summary>
    /// Fixed assets joined to department names from a second read, so one asset list depends on two
    /// table reads succeeding.
    /// </summary>
    public List<SageFixedAsset> GetFixedAssets()
    {
        // Deleted assets are filtered in the query. A failed read here comes back empty and is
        // already counted by ReadReference, which the next line relies on.
        var assets = ReadReference("fixed assets",
            "SELECT ASSET_REF, ASSET_CAT, COST_PRICE, NET_BOOK, DEP_RATE, DEP_METHOD_CODE, DEP_METHOD, DEP_TO_DATE, " +
            "DEP_LAST, DEP_NEXT, PURCHASE_DATE, PURCHASE_REF, DEPT_NUMBER, POST_DATE, SERIAL_NUMBER, DETAILS_1, " +
            "DETAILS_2, DETAILS_3, EMPLOYEE, BAL_SHEET_NOM_CODE, PROFIT_LOSS_NOM_CODE " +
            "FROM FIXED_ASSET WHERE RECORD_DELETED = 0 ORDER BY ASSET_REF",
            r => new SageFixedAsset
            {
                AssetRef = r.GetStringSafe("ASSET_REF"),
                AssetCat = r.GetInt32Safe("ASSET_CAT"),
                CostPrice = r.GetDoubleSafe("COST_PRICE"),
                NetBook = r.GetDoubleSafe("NET_BOOK"),
                DepRate = r.GetDoubleSafe("DEP_RATE"),
                DepMethodCode = r.GetInt32Safe("DEP_METHOD_CODE"),
                DepMethod = r.GetStringSafe("DEP_METHOD"),
                DepToDate = r.GetDoubleSafe("DEP_TO_DATE"),
                DepLast = ReferenceDate(r, "DEP_LAST"),
                DepNext = ReferenceDate(r, "DEP_NEXT"),
                PurchaseDate = ReferenceDate(r, "PURCHASE_DATE"),
                PurchaseRef = r.GetStringSafe("PURCHASE_REF"),
                DeptNumber = r.GetInt32Safe("DEPT_NUMBER"),
                PostDate = ReferenceDate(r, "POST_DATE"),
                SerialNumber = r.GetStringSafe("SERIAL_NUMBER"),
                Details1 = r.GetStringSafe("DETAILS_1"),
                Details2 = r.GetStringSafe("DETAILS_2"),
                Details3 = r.GetStringSafe("DETAILS_3"),
                Employee = r.GetStringSafe("EMPLOYEE"),
                BalSheetNomCode = r.GetStringSafe("BAL_SHEET_NOM_CODE"),
                ProfitLossNomCode = r.GetStringSafe("PROFIT_LOSS_NOM_CODE"),
            });
        // An empty list means either no live assets or a failed asset read, and in both cases
        // there is nothing to name. Returning early also saves the department read.
        if (assets.Count == 0) return assets;

        // dept_name is the name of the asset's department; a failed department read fails the
        // whole read, as the names would be missing.
        var failures = ReferenceReadFailures;
        // GetDepartments raises ReferenceReadFailures itself when it throws. Comparing against the
        // count taken just before it is how this method learns of that failure, because the list
        // it returns would be empty either way.
        var departments = GetDepartments();
        // A moved counter means the department read failed. The assets are dropped so a list with
        // every DeptName empty is never passed off as complete. The failure has already been
        // counted once, so the caller sees a failed read, not an empty table.
        if (ReferenceReadFailures != failures) return new List<SageFixedAsset>();
        // Indexer assignment rather than Add, so a repeated department number cannot throw; the
        // later row in NUMBER order wins.
        var names = new Dictionary<int, string>();
        foreach (var d in departments) names[d.Number] = d.Name;
        // An asset whose department number has no row, including 0 from a null column, gets an
        // empty name rather than null. For example, DEPT_NUMBER 7 with no department 7 gives "".
        foreach (var a in assets)
            a.DeptName = names.TryGetValue(a.DeptNumber, out var name) ? name : "";
        // The same list instances returned by ReadReference, now with DeptName filled in.
        return assets;
    }

    /// <summary>
    /// Whole category table ordered by NUMBER. A category's Number is what an asset's AssetCat
    /// refers to.
    /// </summary>
    public List<SageFixedAssetCat> GetFixedAssetCats()
        => ReadReference("fixed asset categories",
            "SELECT NUMBER, NAME FROM FIXED_ASSET_CAT ORDER BY NUMBER",
            r => new SageFixedAssetCat
            {
                Number = r.GetInt32Safe("NUMBER"),
                Name = r.GetStringSafe("NAME"),
            });

    /// <summary>
    /// One row per VAT box, ordered by box number. The four counts are whole numbers, with 0 when
    /// null.
    /// </summary>
    public List<SageVatReturn> GetVatReturns()
        => ReadReference("VAT return",
            "SELECT VAT_BOX, VAT_BOX_NAME, AMOUNT, COUNT_ALL, COUNT_EARLIER, COUNT_RECON, COUNT_UNRECON " +
            "FROM VAT_RETURN ORDER BY VAT_BOX",
            r => new SageVatReturn
            {
                VatBox = r.GetInt32Safe("VAT_BOX"),
                VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
                Amount = r.GetDoubleSafe("AMOUNT"),
                CountAll = r.GetInt32Safe("COUNT_ALL"),
                CountEarlier = r.GetInt32Safe("COUNT_EARLIER"),
                CountRecon = r.GetInt32Safe("COUNT_RECON"),
                CountUnrecon = r.GetInt32Safe("COUNT_UNRECON"),
            });

    /// <summary>
    /// Ordered by box and then transaction, so the detail rows of one box come together. DATE
    /// becomes yyyy-MM-dd text, and TAX_CODE and TRANSACTION_TYPE stay text.
    /// </summary>
    public List<SageVatDetail> GetVatDetails()
        => ReadReference("VAT details",
            "SELECT TRANSACTION_ID, ACCOUNT, AMOUNT, DATE, DETAILS, NOMINAL, REF, TAX_CODE, TRANSACTION_TYPE, VAT_BOX, " +
            "VAT_BOX_NAME, VAT_FLAG_CODE, VAT_TRAN_NAME FROM VAT_DETAILS ORDER BY VAT_BOX, TRANSACTION_ID",
            r => new SageVatDetail
            {
                TransactionId = r.GetInt32Safe("TRANSACTION_ID"),
                Account = r.GetStringSafe("ACCOUNT"),
                Amount = r.GetDoubleSafe("AMOUNT"),
                Date = ReferenceDate(r, "DATE"),
                Details = r.GetStringSafe("DETAILS"),
                Nominal = r.GetStringSafe("NOMINAL"),
                Ref = r.GetStringSafe("REF"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                TransactionType = r.GetStringSafe("TRANSACTION_TYPE"),
                VatBox = r.GetInt32Safe("VAT_BOX"),
                VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
                VatFlagCode = r.GetInt32Safe("VAT_FLAG_CODE"),
                VatTranName = r.GetStringSafe("VAT_TRAN_NAME"),
            });

    /// <summary>
    /// Ordered by box and tax code. Each amount column is a separate double, so callers can sum the
    /// kinds of posting per box themselves.
    /// </summary>
    public List<SageVatSummary> GetVatSummaries()
        => ReadReference("VAT summary",
            "SELECT VAT_BOX, AMOUNT_BANK, AMOUNT_CREDIT, AMOUNT_DISCOUNT, AMOUNT_INVOICE, AMOUNT_JOURNAL, AMOUNT_REFUND, " +
            "AMOUNT_REVALUATION, TAX_CODE, VAT_BOX_NAME FROM VAT_SUMMARY ORDER BY VAT_BOX, TAX_CODE",
            r => new SageVatSummary
            {
                VatBox = r.GetInt32Safe("VAT_BOX"),
                AmountBank = r.GetDoubleSafe("AMOUNT_BANK"),
                AmountCredit = r.GetDoubleSafe("AMOUNT_CREDIT"),
                AmountDiscount = r.GetDoubleSafe("AMOUNT_DISCOUNT"),
                AmountInvoice = r.GetDoubleSafe("AMOUNT_INVOICE"),
                AmountJournal = r.GetDoubleSafe("AMOUNT_JOURNAL"),
                AmountRefund = r.GetDoubleSafe("AMOUNT_REFUND"),
                AmountRevaluation = r.GetDoubleSafe("AMOUNT_REVALUATION"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
            });

    /// <summary>
    /// Ordered by date, order number and stock code, so rows of one order on one day stay together.
    /// The quantities and mass are doubles, not integers, and keep any fraction the column holds.
    /// </summary>
    public List<SageIntrastat> GetIntrastat()
        => ReadReference("Intrastat",
            "SELECT STOCK_CODE, ACCOUNT_REF, COMMODITY_CODE, COUNTRY_CODE, COUNTRY_OF_ORIGIN, DESCRIPTION, ORDER_NUMBER, " +
            "VAT_NUMBER, TRANSPORT, UNIT, DATE, GOODS_VALUE, NET_MASS, NOTC, QUANTITY, DELIVERY_TERMS, QTY_ORDERED, " +
            "QTY_DELIVERED, QTY_TO_CONFIRM, DELIVERY_STATUS FROM INTRASTAT ORDER BY DATE, ORDER_NUMBER, STOCK_CODE",
            r => new SageIntrastat
            {
                StockCode = r.GetStringSafe("STOCK_CODE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                CommodityCode = r.GetStringSafe("COMMODITY_CODE"),
                CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                CountryOfOrigin = r.GetStringSafe("COUNTRY_OF_ORIGIN"),
                Description = r.GetStringSafe("DESCRIPTION"),
                OrderNumber = r.GetStringSafe("ORDER_NUMBER"),
                VatNumber = r.GetStringSafe("VAT_NUMBER"),
                Transport = r.GetStringSafe("TRANSPORT"),
                Unit = r.GetStringSafe("UNIT"),
                Date = ReferenceDate(r, "DATE"),
                GoodsValue = r.GetDoubleSafe("GOODS_VALUE"),
                NetMass = r.GetDoubleSafe("NET_MASS"),
                Notc = r.GetStringSafe("NOTC"),
                Quantity = r.GetDoubleSafe("QUANTITY"),
                DeliveryTerms = r.GetStringSafe("DELIVERY_TERMS"),
                QtyOrdered = r.GetDoubleSafe("QTY_ORDERED"),
                QtyDelivered = r.GetDoubleSafe("QTY_DELIVERED"),
                QtyToConfirm = r.GetDoubleSafe("QTY_TO_CONFIRM"),
                DeliveryStatus = r.GetStringSafe("DELIVERY_STATUS"),
            });

    /// <summary>
    /// Ordered by return and then supplier reference. UNMATCHED_RATE is read as a flag, so any
    /// nonzero value is true.
    /// </summary>
    public List<SageCisSubcontractorReturn> GetCisSubcontractorReturns()
        => ReadReference("subcontractor returns",
            "SELECT RETURN_ID, SUPPLIER_REFN, TRADING_NAME, FIRST_NAME, LAST_NAME, MIDDLE_NAME, UNIQUE_TAX_REFERENCE, " +
            "NATIONAL_INSURANCE_NUMBER, COMPANY_REGISTRATION_NUMBER, VERIFICATION_REFERENCE_NUMBER, TOTAL_PAYMENTS_MADE, " +
            "COST_OF_MATERIALS, AMOUNT_DEDUCTED, UNMATCHED_RATE FROM CIS_SUBCONTRACTOR_RETURN ORDER BY RETURN_ID, SUPPLIER_REFN",
            r => new SageCisSubcontractorReturn
            {
                ReturnId = r.GetInt32Safe("RETURN_ID"),
                SupplierRefn = r.GetStringSafe("SUPPLIER_REFN"),
                TradingName = r.GetStringSafe("TRADING_NAME"),
                FirstName = r.GetStringSafe("FIRST_NAME"),
                LastName = r.GetStringSafe("LAST_NAME"),
                MiddleName = r.GetStringSafe("MIDDLE_NAME"),
                UniqueTaxReference = r.GetStringSafe("UNIQUE_TAX_REFERENCE"),
                NationalInsuranceNumber = r.GetStringSafe("NATIONAL_INSURANCE_NUMBER"),
                CompanyRegistrationNumber = r.GetStringSafe("COMPANY_REGISTRATION_NUMBER"),
                VerificationReferenceNumber = r.GetStringSafe("VERIFICATION_REFERENCE_NUMBER"),
                TotalPaymentsMade = r.GetDoubleSafe("TOTAL_PAYMENTS_MADE"),
                CostOfMaterials = r.GetDoubleSafe("COST_OF_MATERIALS"),
                AmountDeducted = r.GetDoubleSafe("AMOUNT_DEDUCTED"),
                UnmatchedRate = ReferenceFlag(r, "UNMATCHED_RATE"),
            });

    /// <summary>
    /// This table marks removed rows with DELETED_FLAG rather than RECORD_DELETED; the filter keeps
    /// only rows where it is 0.
    /// </summary>
    public List<SageAuditHistoryHeader> GetAuditHistoryHeaders()
        => ReadReference("audit history headers",
            "SELECT TRAN_NUMBER, TYPE, ACCOUNT_REF, DATE, DETAILS, BANK_CODE, NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, " +
            "HEADER_NUMBER FROM AUDIT_HISTORY_HEADER WHERE DELETED_FLAG = 0 ORDER BY TRAN_NUMBER",
            r => new SageAuditHistoryHeader
            {
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                Type = r.GetStringSafe("TYPE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Date = ReferenceDate(r, "DATE"),
                Details = r.GetStringSafe("DETAILS"),
                BankCode = r.GetStringSafe("BANK_CODE"),
                NetAmount = r.GetDoubleSafe("NET_AMOUNT"),
                TaxAmount = r.GetDoubleSafe("TAX_AMOUNT"),
                GrossAmount = r.GetDoubleSafe("GROSS_AMOUNT"),
                HeaderNumber = r.GetInt32Safe("HEADER_NUMBER"),
            });

    /// <summary>
    /// Ordered by account reference. PAYEE_STATUS keeps its number, and its description text comes
    /// alongside it.
    /// </summary>
    public List<SageSupplierPaymentInfo> GetSupplierPaymentInfos()
        => ReadReference("supplier payment infos",
            "SELECT ACCOUNT_REF, PAYEE_STATUS, PAYEE_STATUS_DESCRIPTION FROM SUPPLIER_PAYMENT_INFO ORDER BY ACCOUNT_REF",
            r => new SageSupplierPaymentInfo
            {
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                PayeeStatus = r.GetInt32Safe("PAYEE_STATUS"),
                PayeeStatusDescription = r.GetStringSafe("PAYEE_STATUS_DESCRIPTION"),
            });

    /// <summary>
    /// Deleted entries are filtered in the query. CONTACT_TYPE, MAJOR_TYPE and OUTCOME are kept as
    /// numbers; the three lookup tables below give their descriptions by UNIQUE_ID.
    /// </summary>
    public List<SageContactHistory> GetContactHistories()
        => ReadReference("contact histories",
            "SELECT UNIQUE_ID, REFN, CONTACT, CONTACT_DATE, CONTACT_TYPE, MAJOR_TYPE, SUBJECT, OUTCOME, NOTES1, SAL_PUR, " +
            "USERNAME FROM CONTACT_HISTORY WHERE RECORD_DELETED = 0 ORDER BY UNIQUE_ID",
            r => new SageContactHistory
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                Refn = r.GetStringSafe("REFN"),
                Contact = r.GetStringSafe("CONTACT"),
                ContactDate = ReferenceDate(r, "CONTACT_DATE"),
                ContactType = r.GetInt32Safe("CONTACT_TYPE"),
                MajorType = r.GetInt32Safe("MAJOR_TYPE"),
                Subject = r.GetStringSafe("SUBJECT"),
                Outcome = r.GetInt32Safe("OUTCOME"),
                Notes1 = r.GetStringSafe("NOTES1"),
                SalPur = r.GetStringSafe("SAL_PUR"),
                Username = r.GetStringSafe("USERNAME"),
            });

    /// <summary>
    /// Lookup for ContactHistory.Outcome by UNIQUE_ID, ordered by that id.
    /// </summary>
    public List<SageContactHistoryOutcome> GetContactHistoryOutcomes()
        => ReadReference("contact history outcomes",
            "SELECT UNIQUE_ID, DESCRIPTION, OUTCOME_TYPE FROM CONTACT_HISTORY_OUTCOME ORDER BY UNIQUE_ID",
            r => new SageContactHistoryOutcome
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                Description = r.GetStringSafe("DESCRIPTION"),
                OutcomeType = r.GetInt32Safe("OUTCOME_TYPE"),
            });

    /// <summary>
    /// Lookup for ContactHistory.ContactType by UNIQUE_ID.
    /// </summary>
    public List<SageContactHistoryType> GetContactHistoryTypes()
        => ReadReference("contact history types",
            "SELECT UNIQUE_ID, DESCRIPTION FROM CONTACT_HISTORY_TYPE ORDER BY UNIQUE_ID",
            r => new SageContactHistoryType
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                Description = r.GetStringSafe("DESCRIPTION"),
            });

    /// <summary>
    /// Lookup for ContactHistory.MajorType by UNIQUE_ID.
    /// </summary>
    public List<SageContactHistoryMajorType> GetContactHistoryMajorTypes()
        => ReadReference("contact history major types",
            "SELECT UNIQUE_ID, DESCRIPTION FROM CONTACT_HISTORY_MAJOR_TYPE ORDER BY UNIQUE_ID",
            r => new SageContactHistoryMajorType
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                Description = r.GetStringSafe("DESCRIPTION"),
            });

    /// <summary>
    /// Uses a block-bodied mapper because the row key depends on two mapped fields and can only be
    /// set after the object exists.
    /// </summary>
    public List<SageEcsalesFill> GetEcsalesFills()
        => ReadReference("EC sales fills",
            "SELECT ACCOUNT_REF, COUNTRY_CODE, INDICATOR, NET, VAT_NUMBER FROM ECSALES_FILL ORDER BY ACCOUNT_REF, INDICATOR",
            r =>
            {
                // Built first so CollectionKey can be composed from the mapped, null-safe values
                // rather than from raw reader columns.
                var fill = new SageEcsalesFill
                {
                    AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                    CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                    Indicator = r.GetStringSafe("INDICATOR"),
                    Net = r.GetDoubleSafe("NET"),
                    VatNumber = r.GetStringSafe("VAT_NUMBER"),
                };
                // The report has one row per customer and indicator: that pair is the row's key.
                fill.CollectionKey = fill.AccountRef + ":" + fill.Indicator;
                // For example, account "ABC01" with indicator "2" gets the key "ABC01:2"; the
                // ORDER BY keeps rows of one account together by indicator.
                return fill;
            });

    /// <summary>
    /// SPLIT_NUMBER goes into SageId, so the split number itself is the row's identity in the
    /// model.
    /// </summary>
    public List<SageEcsalesSplit> GetEcsalesSplits()
        => ReadReference("EC sales splits",
            "SELECT SPLIT_NUMBER, ACCOUNT_REF, TYPE, COUNTRY_CODE, DATE, DETAILS, INDICATOR, NOMINAL_CODE, NET, REF, " +
            "VAT_NUMBER FROM ECSALES_SPLIT ORDER BY SPLIT_NUMBER",
            r => new SageEcsalesSplit
            {
                SageId = r.GetInt32Safe("SPLIT_NUMBER"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Type = r.GetStringSafe("TYPE"),
                CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                Date = ReferenceDate(r, "DATE"),
                Details = r.GetStringSafe("DETAILS"),
                Indicator = r.GetStringSafe("INDICATOR"),
                NominalCode = r.GetStringSafe("NOMINAL_CODE"),
                Net = r.GetDoubleSafe("NET"),
                Ref = r.GetStringSafe("REF"),
                VatNumber = r.GetStringSafe("VAT_NUMBER"),
            });

    /// <summary>
    /// The query keeps only rows with RECORD_DELETED = 0, so RecordDeleted is always false in what
    /// this returns. ReceiptTimestamp falls back to "" when null, while the created and modified
    /// stamps stay null.
    /// </summary>
    public List<SageVatReturnReceipt> GetVatReturnReceipts()
        => ReadReference("VAT return receipts",
            "SELECT UNIQUE_ID, RECEIPT_TYPE, CURRENCY_SYMBOL, VAT_AMOUNT, HMRC_REFERENCE, RECEIPT_TIMESTAMP, PERIOD_START, " +
            "PERIOD_END, DUE_DATE, DIRECTDEBIT_STATUS, PAYMENT_DATE, NARRATIVE, EXTRA_INFO, RECORD_CREATE_DATE, " +
            "RECORD_MODIFY_DATE, RECORD_DELETED FROM VAT_RETURN_RECEIPT WHERE RECORD_DELETED = 0 ORDER BY UNIQUE_ID",
            r => new SageVatReturnReceipt
            {
                SageUniqueId = r.GetInt32Safe("UNIQUE_ID"),
                ReceiptType = r.GetStringSafe("RECEIPT_TYPE"),
                CurrencySymbol = r.GetStringSafe("CURRENCY_SYMBOL"),
                VatAmount = r.GetDoubleSafe("VAT_AMOUNT"),
                HmrcReference = r.GetStringSafe("HMRC_REFERENCE"),
                ReceiptTimestamp = ReferenceStamp(r, "RECEIPT_TIMESTAMP") ?? "",
                PeriodStart = ReferenceDate(r, "PERIOD_START"),
                PeriodEnd = ReferenceDate(r, "PERIOD_END"),
                DueDate = ReferenceDate(r, "DUE_DATE"),
                DirectdebitStatus = r.GetStringSafe("DIRECTDEBIT_STATUS"),
                PaymentDate = ReferenceDate(r, "PAYMENT_DATE"),
                Narrative = r.GetStringSafe("NARRATIVE"),
                ExtraInfo = r.GetStringSafe("EXTRA_INFO"),
                SageCreatedAt = ReferenceStamp(r, "RECORD_CREATE_DATE"),
                SageModifiedAt = ReferenceStamp(r, "RECORD_MODIFY_DATE"),
                RecordDeleted = ReferenceFlag(r, "RECORD_DELETED"),
            });

    /// <summary>
    /// Same shape as GetVatSummaries plus AMOUNT_ADJUSTMENT, read from RTD_SUMMARY and ordered by
    /// box and tax code.
    /// </summary>
    public List<SageRtdSummary> GetRtdSummaries()
        => ReadReference("RTD summary",
            "SELECT VAT_BOX, TAX_CODE, VAT_BOX_NAME, AMOUNT_BANK, AMOUNT_CREDIT, AMOUNT_DISCOUNT, AMOUNT_INVOICE, " +
            "AMOUNT_JOURNAL, AMOUNT_REFUND, AMOUNT_REVALUATION, AMOUNT_ADJUSTMENT FROM RTD_SUMMARY ORDER BY VAT_BOX, TAX_CODE",
            r => new SageRtdSummary
            {
                VatBox = r.GetInt32Safe("VAT_BOX"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                VatBoxName = r.GetStringSafe("VAT_BOX_NAME"),
                AmountBank = r.GetDoubleSafe("AMOUNT_BANK"),
                AmountCredit = r.GetDoubleSafe("AMOUNT_CREDIT"),
                AmountDiscount = r.GetDoubleSafe("AMOUNT_DISCOUNT"),
                AmountInvoice = r.GetDoubleSafe("AMOUNT_INVOICE"),
                AmountJournal = r.GetDoubleSafe("AMOUNT_JOURNAL"),
                AmountRefund = r.GetDoubleSafe("AMOUNT_REFUND"),
                AmountRevaluation = r.GetDoubleSafe("AMOUNT_REVALUATION"),
                AmountAdjustment = r.GetDoubleSafe("AMOUNT_ADJUSTMENT"),
            });

    /// <summary>
    /// No ORDER BY: the rows come in the order the driver returns them. Callers that want a single
    /// company row take whichever comes first.
    /// </summary>
    public List<SageCompanyRow> GetSageCompanies()
        => ReadReference("company settings",
            "SELECT NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, ADDRESS_4, ADDRESS_5, C_ADDRESS_1, C_ADDRESS_2, C_ADDRESS_3, " +
            "C_ADDRESS_4, C_ADDRESS_5, L_NAME, L_ADDRESS_1, L_ADDRESS_2, L_ADDRESS_3, L_ADDRESS_4, L_ADDRESS_5, TELEPHONE, " +
            "FAX, EMAIL, WEB_ADDRESS, VAT_REG_NUMBER, COMPANY_REGISTRATION_NUMBER, COUNTRY_CODE, NOM_DEFAULT_SALES, " +
            "SOP_CARRIAGE_NOM_CODE, SALES_DEFAULT_TAX_CODE, UNIT_DECIMAL_PLACE, QTY_DECIMAL_PLACE FROM COMPANY_SETTINGS",
            r => new SageCompanyRow
            {
                Name = r.GetStringSafe("NAME"),
                Address1 = r.GetStringSafe("ADDRESS_1"),
                Address2 = r.GetStringSafe("ADDRESS_2"),
                Address3 = r.GetStringSafe("ADDRESS_3"),
                Address4 = r.GetStringSafe("ADDRESS_4"),
                Address5 = r.GetStringSafe("ADDRESS_5"),
                CAddress1 = r.GetStringSafe("C_ADDRESS_1"),
                CAddress2 = r.GetStringSafe("C_ADDRESS_2"),
                CAddress3 = r.GetStringSafe("C_ADDRESS_3"),
                CAddress4 = r.GetStringSafe("C_ADDRESS_4"),
                CAddress5 = r.GetStringSafe("C_ADDRESS_5"),
                LName = r.GetStringSafe("L_NAME"),
                LAddress1 = r.GetStringSafe("L_ADDRESS_1"),
                LAddress2 = r.GetStringSafe("L_ADDRESS_2"),
                LAddress3 = r.GetStringSafe("L_ADDRESS_3"),
                LAddress4 = r.GetStringSafe("L_ADDRESS_4"),
                LAddress5 = r.GetStringSafe("L_ADDRESS_5"),
                Telephone = r.GetStringSafe("TELEPHONE"),
                Fax = r.GetStringSafe("FAX"),
                Email = r.GetStringSafe("EMAIL"),
                WebAddress = r.GetStringSafe("WEB_ADDRESS"),
                VatRegNumber = r.GetStringSafe("VAT_REG_NUMBER"),
                CompanyRegistrationNumber = r.GetStringSafe("COMPANY_REGISTRATION_NUMBER"),
                CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                NomDefaultSales = r.GetStringSafe("NOM_DEFAULT_SALES"),
                SopCarriageNomCode = r.GetStringSafe("SOP_CARRIAGE_NOM_CODE"),
                SalesDefaultTaxCode = r.GetStringSafe("SALES_DEFAULT_TAX_CODE"),
                UnitDecimalPlace = r.GetInt32Safe("UNIT_DECIMAL_PLACE"),
                QtyDecimalPlace = r.GetInt32Safe("QTY_DECIMAL_PLACE"),
            });

    /// <summary>
    /// PRICE_ID is read as text, unlike most ids here, and the list is ordered by that text. The
    /// calculation and rounding fields keep their raw codes and values; no price is worked out in
    /// this method.
    /// </summary>
    public List<SagePriceRow> GetSagePrices()
        => ReadReference("prices",
            "SELECT PRICE_ID, TYPE, PRICING_REF, STOCK_CODE, CALC_METHOD, CALC_VALUE, ROUNDER_ADJUSTMENT, ROUNDER_DIRECTION, " +
            "ROUNDER_METHOD, ROUNDER_MULTIPLE_OF, STORED_PRICE FROM PRICE ORDER BY PRICE_ID",
            r => new SagePriceRow
            {
                PriceId = r.GetStringSafe("PRICE_ID"),
                Type = r.GetStringSafe("TYPE"),
                PricingRef = r.GetStringSafe("PRICING_REF"),
                StockCode = r.GetStringSafe("STOCK_CODE"),
                CalcMethod = r.GetInt32Safe("CALC_METHOD"),
                CalcValue = r.GetDoubleSafe("CALC_VALUE"),
                RounderAdjustment = r.GetDoubleSafe("ROUNDER_ADJUSTMENT"),
                RounderDirection = r.GetInt32Safe("ROUNDER_DIRECTION"),
                RounderMethod = r.GetInt32Safe("ROUNDER_METHOD"),
                RounderMultipleOf = r.GetDoubleSafe("ROUNDER_MULTIPLE_OF"),
                StoredPrice = r.GetDoubleSafe("STORED_PRICE"),
            });

    /// <summary>
    /// Ordered by account, then statement date, then reference, so one account's statements run in
    /// date order. The charge and interest dates become yyyy-MM-dd text or null.
    /// </summary>
    public List<SageBankStatement> GetBankStatements()
        => ReadReference("bank statements",
            "SELECT ACCOUNT_REF, STATEMENT_REF, STATEMENT_DATE, OPENING_BALANCE, CLOSING_BALANCE, AMOUNT_IN, AMOUNT_OUT, " +
            "CHARGES, CHARGES_DATE, CHARGES_ID, CHARGES_NOM_CODE, INTEREST, INTEREST_DATE, INTEREST_ID, INTEREST_NOM_CODE, " +
            "RECONCILIATION_DATE FROM BANK_STATEMENT ORDER BY ACCOUNT_REF, STATEMENT_DATE, STATEMENT_REF",
            r => new SageBankStatement
            {
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                StatementRef = r.GetStringSafe("STATEMENT_REF"),
                StatementDate = ReferenceDate(r, "STATEMENT_DATE"),
                OpeningBalance = r.GetDoubleSafe("OPENING_BALANCE"),
                ClosingBalance = r.GetDoubleSafe("CLOSING_BALANCE"),
                AmountIn = r.GetDoubleSafe("AMOUNT_IN"),
                AmountOut = r.GetDoubleSafe("AMOUNT_OUT"),
                Charges = r.GetDoubleSafe("CHARGES"),
                ChargesDate = ReferenceDate(r, "CHARGES_DATE"),
                ChargesId = r.GetInt32Safe("CHARGES_ID"),
                ChargesNomCode = r.GetStringSafe("CHARGES_NOM_CODE"),
                Interest = r.GetDoubleSafe("INTEREST"),
                InterestDate = ReferenceDate(r, "INTEREST_DATE"),
                InterestId = r.GetInt32Safe("INTEREST_ID"),
                InterestNomCode = r.GetStringSafe("INTEREST_NOM_CODE"),
                ReconciliationDate = ReferenceDate(r, "RECONCILIATION_DATE"),
            });

    /// <summary>
    /// Ordered by account and item number. TRAN_NUMBER links each line to a transaction, with 0
    /// where the column is null.
    /// </summary>
    public List<SageBankStatementLine> GetBankStatementLines()
        => ReadReference("bank statement lines",
            "SELECT ACCOUNT_REF, ITEM_NUMBER, TRAN_NUMBER, AMOUNT FROM BANK_STATEMENT_LINE ORDER BY ACCOUNT_REF, ITEM_NUMBER",
            r => new SageBankStatementLine
            {
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                ItemNumber = r.GetInt32Safe("ITEM_NUMBER"),
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                Amount = r.GetDoubleSafe("AMOUNT"),
            });

    /// <summary>
    /// Deleted addresses are filtered in the query. IS_DEFAULT is read as a flag, so null reads as
    /// not the default.
    /// </summary>
    public List<SageCompanyDelAddr> GetCompanyDelAddrs()
        => ReadReference("company delivery addresses",
            "SELECT ADDRESS_REF, UUID, ADDRESS_TYPE_NAME, IS_DEFAULT, NAME, DESCRIPTION, REFERENCE, ADDRESS_1, ADDRESS_2, " +
            "ADDRESS_3, ADDRESS_4, ADDRESS_5, COUNTRY_CODE, CONTACT_NAME, CONTACT_ROLE, TELEPHONE, TELEPHONE_2, FAX, EMAIL, " +
            "NOTES, TAX_CODE, VAT_REG_NUMBER FROM COMPANY_DEL_ADDR WHERE RECORD_DELETED = 0 ORDER BY ADDRESS_REF",
            r => new SageCompanyDelAddr
            {
                AddressRef = r.GetStringSafe("ADDRESS_REF"),
                Uuid = r.GetStringSafe("UUID"),
                AddressTypeName = r.GetStringSafe("ADDRESS_TYPE_NAME"),
                IsDefault = ReferenceFlag(r, "IS_DEFAULT"),
                Name = r.GetStringSafe("NAME"),
                Description = r.GetStringSafe("DESCRIPTION"),
                Reference = r.GetStringSafe("REFERENCE"),
                Address1 = r.GetStringSafe("ADDRESS_1"),
                Address2 = r.GetStringSafe("ADDRESS_2"),
                Address3 = r.GetStringSafe("ADDRESS_3"),
                Address4 = r.GetStringSafe("ADDRESS_4"),
                Address5 = r.GetStringSafe("ADDRESS_5"),
                CountryCode = r.GetStringSafe("COUNTRY_CODE"),
                ContactName = r.GetStringSafe("CONTACT_NAME"),
                ContactRole = r.GetStringSafe("CONTACT_ROLE"),
                Telephone = r.GetStringSafe("TELEPHONE"),
                Telephone2 = r.GetStringSafe("TELEPHONE_2"),
                Fax = r.GetStringSafe("FAX"),
                Email = r.GetStringSafe("EMAIL"),
                Notes = r.GetStringSafe("NOTES"),
                TaxCode = r.GetStringSafe("TAX_CODE"),
                VatRegNumber = r.GetStringSafe("VAT_REG_NUMBER"),
            });

    /// <summary>
    /// Ordered by invoice number. ERROR is read as text, with whatever the table holds for that
    /// row.
    /// </summary>
    public List<SageUpdateLedger> GetUpdateLedgers()
        => ReadReference("update ledgers",
            "SELECT INVOICE_NUMBER, TRAN_NUMBER, TYPE, ACCOUNT_REF, DATE, STOCK_CODE, DESCRIPTION, NOMINAL_CODE, QUANTITY, " +
            "NET_AMOUNT, TAX_AMOUNT, GROSS_AMOUNT, CARR_GROSS, ERROR FROM UPDATE_LEDGER ORDER BY INVOICE_NUMBER",
            r => new SageUpdateLedger
            {
                InvoiceNumber = r.GetInt32Safe("INVOICE_NUMBER"),
                TranNumber = r.GetInt32Safe("TRAN_NUMBER"),
                Type = r.GetStringSafe("TYPE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Date = ReferenceDate(r, "DATE"),
                StockCode = r.GetStringSafe("STOCK_CODE"),
                Description = r.GetStringSafe("DESCRIPTION"),
                NominalCode = r.GetStringSafe("NOMINAL_CODE"),
                Quantity = r.GetDoubleSafe("QUANTITY"),
                NetAmount = r.GetDoubleSafe("NET_AMOUNT"),
                TaxAmount = r.GetDoubleSafe("TAX_AMOUNT"),
                GrossAmount = r.GetDoubleSafe("GROSS_AMOUNT"),
                CarrGross = r.GetDoubleSafe("CARR_GROSS"),
                Error = r.GetStringSafe("ERROR"),
            });

    /// <summary>
    /// No ORDER BY, so the order is the driver's. DATE_FROM and DATE_TO become yyyy-MM-dd text.
    /// </summary>
    public List<SageVatRevChargeHeader> GetVatRevChargeHeaders()
        => ReadReference("reverse charge headers",
            "SELECT NAME, ADDRESS_1, ADDRESS_2, ADDRESS_3, VAT_NUMBER, DATE_FROM, DATE_TO FROM VAT_REV_CHARGE_HEADER",
            r => new SageVatRevChargeHeader
            {
                Name = r.GetStringSafe("NAME"),
                Address1 = r.GetStringSafe("ADDRESS_1"),
                Address2 = r.GetStringSafe("ADDRESS_2"),
                Address3 = r.GetStringSafe("ADDRESS_3"),
                VatNumber = r.GetStringSafe("VAT_NUMBER"),
                DateFrom = ReferenceDate(r, "DATE_FROM"),
                DateTo = ReferenceDate(r, "DATE_TO"),
            });

    /// <summary>
    /// Ordered by transaction number. AMOUNT is a double and DATE is yyyy-MM-dd text.
    /// </summary>
    public List<SageVatRevChargeDetail> GetVatRevChargeDetails()
        => ReadReference("reverse charge details",
            "SELECT TRANS_NO, TRAN_TYPE, CUSTOMER_REF, NOMINAL_REF, VAT_NUMBER, DATE, AMOUNT FROM VAT_REV_CHARGE_DETAIL " +
            "ORDER BY TRANS_NO",
            r => new SageVatRevChargeDetail
            {
                TransNo = r.GetInt32Safe("TRANS_NO"),
                TranType = r.GetStringSafe("TRAN_TYPE"),
                CustomerRef = r.GetStringSafe("CUSTOMER_REF"),
                NominalRef = r.GetStringSafe("NOMINAL_REF"),
                VatNumber = r.GetStringSafe("VAT_NUMBER"),
                Date = ReferenceDate(r, "DATE"),
                Amount = r.GetDoubleSafe("AMOUNT"),
            });

    /// <summary>
    /// One row per customer with twelve monthly amounts, each read as a separate double with the
    /// getter's default when null.
    /// </summary>
    public List<SageVatRevChargeReturn> GetVatRevChargeReturns()
        => ReadReference("reverse charge returns",
            "SELECT CUSTOMER_REF, VAT_NUMBER, MONTH_1, MONTH_2, MONTH_3, MONTH_4, MONTH_5, MONTH_6, MONTH_7, MONTH_8, " +
            "MONTH_9, MONTH_10, MONTH_11, MONTH_12 FROM VAT_REV_CHARGE_RETURN ORDER BY CUSTOMER_REF",
            r => new SageVatRevChargeReturn
            {
                CustomerRef = r.GetStringSafe("CUSTOMER_REF"),
                VatNumber = r.GetStringSafe("VAT_NUMBER"),
                Month1 = r.GetDoubleSafe("MONTH_1"),
                Month2 = r.GetDoubleSafe("MONTH_2"),
                Month3 = r.GetDoubleSafe("MONTH_3"),
                Month4 = r.GetDoubleSafe("MONTH_4"),
                Month5 = r.GetDoubleSafe("MONTH_5"),
                Month6 = r.GetDoubleSafe("MONTH_6"),
                Month7 = r.GetDoubleSafe("MONTH_7"),
                Month8 = r.GetDoubleSafe("MONTH_8"),
                Month9 = r.GetDoubleSafe("MONTH_9"),
                Month10 = r.GetDoubleSafe("MONTH_10"),
                Month11 = r.GetDoubleSafe("MONTH_11"),
                Month12 = r.GetDoubleSafe("MONTH_12"),
            });

    /// <summary>
    /// Ordered by UNIQUE_ID. STATUS is kept as text.
    /// </summary>
    public List<SageDirectDebitPaymentRequest> GetDirectDebitPaymentRequests()
        => ReadReference("direct debit payment requests",
            "SELECT UNIQUE_ID, ACCOUNT_REF, REFERENCE, AMOUNT, REQUEST_DATE, STATUS FROM DIRECT_DEBIT_PAYMENT_REQUEST " +
            "ORDER BY UNIQUE_ID",
            r => new SageDirectDebitPaymentRequest
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Reference = r.GetStringSafe("REFERENCE"),
                Amount = r.GetDoubleSafe("AMOUNT"),
                RequestDate = ReferenceDate(r, "REQUEST_DATE"),
                Status = r.GetStringSafe("STATUS"),
            });

    /// <summary>
    /// CLEAR_DATE is a date and becomes yyyy-MM-dd text, while RUN_DATE is read as a stamp through
    /// ReferenceStamp, so the run keeps its time of day.
    /// </summary>
    public List<SageClearAuditTrailEvent> GetClearAuditTrailEvents()
        => ReadReference("audit trail clears",
            "SELECT UNIQUE_ID, CLEAR_DATE, RUN_DATE, USERNAME FROM CLEAR_AUDIT_TRAIL_EVENT ORDER BY UNIQUE_ID",
            r => new SageClearAuditTrailEvent
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                ClearDate = ReferenceDate(r, "CLEAR_DATE"),
                RunDate = ReferenceStamp(r, "RUN_DATE"),
                Username = r.GetStringSafe("USERNAME"),
            });

    /// <summary>
    /// Each row gives the first and last transaction numbers of a cleared range. EVENT_ID ties the
    /// range to a row of GetClearAuditTrailEvents by its UniqueId.
    /// </summary>
    public List<SageClearedTranRange> GetClearedTranRanges()
        => ReadReference("cleared transaction ranges",
            "SELECT UNIQUE_ID, EVENT_ID, FIRST_TRAN_NUMBER, LAST_TRAN_NUMBER FROM CLEARED_TRAN_RANGE ORDER BY UNIQUE_ID",
            r => new SageClearedTranRange
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                EventId = r.GetInt32Safe("EVENT_ID"),
                FirstTranNumber = r.GetInt32Safe("FIRST_TRAN_NUMBER"),
                LastTranNumber = r.GetInt32Safe("LAST_TRAN_NUMBER"),
            });

    /// <summary>
    /// Number and name pairs ordered by NUMBER, like the other small lookups that follow.
    /// </summary>
    public List<SageFund> GetFunds()
        => ReadReference("funds",
            "SELECT NUMBER, NAME FROM FUND ORDER BY NUMBER",
            r => new SageFund { Number = r.GetInt32Safe("NUMBER"), Name = r.GetStringSafe("NAME") });

    /// <summary>
    /// Keyed by ACCOUNT_REF text rather than a number.
    /// </summary>
    public List<SageBank> GetSageBanks()
        => ReadReference("banks",
            "SELECT ACCOUNT_REF, NAME FROM BANK ORDER BY ACCOUNT_REF",
            r => new SageBank { AccountRef = r.GetStringSafe("ACCOUNT_REF"), Name = r.GetStringSafe("NAME") });

    /// <summary>
    /// Number and name pairs from SOFA_CATEGORY, ordered by NUMBER.
    /// </summary>
    public List<SageSofaCategory> GetSofaCategories()
        => ReadReference("SOFA categories",
            "SELECT NUMBER, NAME FROM SOFA_CATEGORY ORDER BY NUMBER",
            r => new SageSofaCategory { Number = r.GetInt32Safe("NUMBER"), Name = r.GetStringSafe("NAME") });

    /// <summary>
    /// Number and name pairs from STOCK_CAT, ordered by NUMBER.
    /// </summary>
    public List<SageStockCategory> GetSageStockCategories()
        => ReadReference("stock categories",
            "SELECT NUMBER, NAME FROM STOCK_CAT ORDER BY NUMBER",
            r => new SageStockCategory { Number = r.GetInt32Safe("NUMBER"), Name = r.GetStringSafe("NAME") });

    /// <summary>
    /// Ordered by UNIQUE_ID. TRAN_DATE becomes yyyy-MM-dd text, and STATUS stays as text.
    /// </summary>
    public List<SageProtxPayment> GetProtxPayments()
        => ReadReference("card payments",
            "SELECT UNIQUE_ID, VENDOR_TX_CODE, ACCOUNT_REF, AMOUNT, TRAN_DATE, STATUS FROM PROTX_PAYMENT ORDER BY UNIQUE_ID",
            r => new SageProtxPayment
            {
                UniqueId = r.GetInt32Safe("UNIQUE_ID"),
                VendorTxCode = r.GetStringSafe("VENDOR_TX_CODE"),
                AccountRef = r.GetStringSafe("ACCOUNT_REF"),
                Amount = r.GetDoubleSafe("AMOUNT"),
                TranDate = ReferenceDate(r, "TRAN_DATE"),
                Status = r.GetStringSafe("STATUS"),
            });

    /// <summary>
    /// Control account references keyed by their NAME.
    /// </summary>
    public Dictionary<string, string> GetControlAccounts()
    {
        // Empty, never null, when the table cannot be read; the failure counts like any other
        // reference read.
        var rows = ReadReference("control accounts",
            "SELECT NAME, ACCOUNT_REF FROM CONTROL_DATA ORDER BY NAME",
            r => (name: r.GetStringSafe("NAME"), accountRef: r.GetStringSafe("ACCOUNT_REF")));
        // The keys ignore case, so a lookup of "debtors" finds a row named "Debtors".
        var controls = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment, so names equal apart from case collapse to one entry and the later
        // row in NAME order wins, without throwing.
        foreach (var (name, accountRef) in rows)
            controls[name] = accountRef;
        // Lookups on a missing name need TryGetValue; the indexer throws for an absent key.
        return controls;
    }

    /// <summary>
    /// Goes through ReadReference, not the GetLedgerState cache, so every call reads the table and
    /// a failure counts in ReferenceReadFailures. It gives at most one entry, from the first row.
    /// An empty or failed read gives an empty list, and a null LOCK_DATE gives an entry whose
    /// lock_date value is null.
    /// </summary>
    public List<Dictionary<string, object?>> GetLockDate()
        => ReadReference("lock date", LedgerStateSql, MapLedgerState)
            .Take(1)
            .Select(s => new Dictionary<string, object?>
            {
                ["lock_date"] = s.ClosedLedgerDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            })
            .ToList();

    /// <summary>
    /// Period numbers with their descriptions, ordered by PERIOD.
    /// </summary>
    public List<SageFinancialPeriod> GetFinancialPeriods()
        => ReadReference("financial periods",
            "SELECT PERIOD, DESCRIPTION FROM PERIOD ORDER BY PERIOD",
            r => new SageFinancialPeriod
            {
                Period = r.GetInt32Safe("PERIOD"),
                Description = r.GetStringSafe("DESCRIPTION"),
            });

    /// <summary>
    /// Only live rows are read, so RecordDeleted is always false here. Unlike most reads in this
    /// class, the period dates and record stamps stay DateTime values rather than being turned into
    /// text.
    /// </summary>
    public List<SageVatLedgerRecord> GetVatLedgerRecords()
        => ReadReference("VAT ledger records",
            "SELECT UNIQUE_ID, AMOUNT, PERIOD_START, PERIOD_END, RETURN_TYPE, STATUS, RECORD_CREATE_DATE, " +
            "RECORD_MODIFY_DATE, RECORD_DELETED FROM VAT_LEDGER_RECORD WHERE RECORD_DELETED = 0 ORDER BY UNIQUE_ID",
            r => new SageVatLedgerRecord
            {
                SageUniqueId = r.GetInt32Safe("UNIQUE_ID"),
                // The driver hands DOUBLE columns back as double, which GetDecimalSafe would read as 0;
                // the cast keeps the 15 significant digits a double carries.
                Amount = (decimal)r.GetDoubleSafe("AMOUNT"),
                PeriodStart = r.GetDateTimeSafe("PERIOD_START"),
                PeriodEnd = r.GetDateTimeSafe("PERIOD_END"),
                ReturnType = r.GetStringSafe("RETURN_TYPE"),
                Status = r.GetStringSafe("STATUS"),
                SageCreatedAt = r.GetDateTimeSafe("RECORD_CREATE_DATE"),
                SageModifiedAt = r.GetDateTimeSafe("RECORD_MODIFY_DATE"),
                RecordDeleted = ReferenceFlag(r, "RECORD_DELETED"),
            });

    /// <summary>
    /// The ledger position from the company setup row. A good read is kept for LedgerStateFresh
    /// and forceRefresh reads afresh; a failed read is never kept, and comes back not Ok with the
    /// reason in Note, so LedgerDateCheck reports sage_lock_unread rather than passing the date.
    /// </summary>
    public LedgerState GetLedgerState(bool forceRefresh = false)
    {
        // The lock is held across the database read, so callers arriving during a refresh wait and
        // then get that read's result rather than each issuing their own.
        lock (_ledgerStateLock)
        {
            // Worked case: after a good read at t, a call at t plus 29 seconds returns the held
            // state, while a call at t plus 30 seconds reads again, because the test is strictly
            // less than LedgerStateFresh.
            if (!forceRefresh && _ledgerState != null && DateTime.UtcNow - _ledgerStateReadUtc < LedgerStateFresh)
                return _ledgerState;

            // Cleared before reading, so if the read throws or finds no row nothing older is left
            // to serve; the next call reads again.
            _ledgerState = null;
            try
            {
                // Read rather than ReadReference, so an exception reaches the catch below instead
                // of being turned into an empty list and counted as a reference-read failure.
                var rows = Read(LedgerStateSql, MapLedgerState);
                // A missing row is reported, not cached, and keeps the default Ok. The next call
                // tries the read again instead of serving this answer.
                if (rows.Count == 0)
                    return new LedgerState { Note = "Sage lock unavailable: the company setup row is missing" };
                // Only the first row is used. Being non-null, it now answers later calls until it
                // ages past LedgerStateFresh.
                _ledgerState = rows[0];
                // Stamped after the read returns, so the freshness window starts when the data
                // arrived, not when the query began.
                _ledgerStateReadUtc = DateTime.UtcNow;
                return _ledgerState;
            }
            catch (Exception ex)
            {
                // The null-conditional call means a service built without a logger still returns
                // the failure state, just without a log line.
                _logger?.LogWarning("Sage ledger state not read: {Error}", ex.Message);
                // Ok is not set here, unlike in MapLedgerState, so the result does not claim a
                // good read; Note carries the exception text for the caller to report.
                return new LedgerState { Note = "Sage lock unavailable: " + ex.Message };
            }
        }
    }

    /// <summary>
    /// Maps the company setup row for both GetLockDate and GetLedgerState. Every state it builds is
    /// marked Ok, so a state without Ok can only come from GetLedgerState's failure paths.
    /// </summary>
    private static LedgerState MapLedgerState(OdbcDataReader r)
    {
        // Read as nullable so a null column gives an unknown setting rather than reading as
        // disabled.
        var enabled = ReferenceNullableInt(r, "CLOSED_LEDGER_ENABLED");
        // GetStringSafe yields "" for a null column, which the initializer below turns into null
        // so that no nominal and an empty nominal look the same.
        var retained = r.GetStringSafe("RETAINED_EARNINGS_NOMINAL");
        // Worked case: CLOSED_LEDGER_ENABLED 1 gives true, 0 gives false and null gives null.
        // ReadVia records that this state came over the ODBC path.
        return new LedgerState
        {
            Ok = true,
            FinancialYear = ReferenceNullableInt(r, "FINANCIAL_YEAR"),
            StartMonth = ReferenceNullableInt(r, "START_MONTH"),
            ClosedLedgerDate = r.GetDateTimeSafe("LOCK_DATE"),
            ClosedLedgerEnabled = enabled == null ? null : enabled != 0,
            RetainedEarningsNominal = retained.Length == 0 ? null : retained,
            ReadVia = "odbc",
        };
    }

    /// <summary>An INTEGER 0/1 flag column; null reads as false.</summary>
    private static bool ReferenceFlag(OdbcDataReader r, string column) => r.GetInt32Safe(column) != 0;

    /// <summary>A whole-number column, null when the column is null (GetInt32Safe gives 0 there).</summary>
    private static int? ReferenceNullableInt(OdbcDataReader r, string column)
    {
        // Looked up once so IsDBNull can test the column before GetInt32Safe reads it. A column
        // name missing from the result set throws here.
        var ordinal = r.GetOrdinal(column);
        // A null column gives null; 0 gives 0, which GetInt32Safe alone could not tell apart from
        // null.
        return r.IsDBNull(ordinal) ? null : r.GetInt32Safe(column);
    }

    /// <summary>A DATE column as yyyy-MM-dd text, the form the backend takes; null when empty.</summary>
    private static string? ReferenceDate(OdbcDataReader r, string column)
        => r.GetDateTimeSafe(column)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A TIMESTAMP column as yyyy-MM-ddTHH:mm:ss text, as the bulk sender writes stamps.</summary>
    private static string? ReferenceStamp(OdbcDataReader r, string column)
        => AuditStamp(r.GetDateTimeSafe(column));
}
