using System;
using System.Collections.Generic;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>
/// Ledger access for the connector. Reads return lists, and writes report success as a bool,
/// several with an outcome and an out error text.
/// </summary>
public interface ISageService : IDisposable
{
    /// <summary>
    /// Members that return only a bool or a list have no error text of their own; LastError is
    /// where this interface exposes it.
    /// </summary>
    bool IsConnected { get; }
    string LastError { get; }

    // Reference-data reads that THREW during the last GetAllDataAsync (simple
    // failure shape: each caller keeps its own "return null / empty list" error
    // handling). Zero for tiers that don't read reference data. SyncService
    // compares it with the row total to tell "Sage has none" from "registry
    // flipped / read broken" — empty data must never degrade to success.
    int ReferenceReadFailures { get; }

    // Content fingerprint of a change-detectable table. Returns (count,
    // distinct-version signature, max version text). One aggregate query —
    // never loads rows. The signature detects UPDATEs that keep count and
    // max id constant.
    (int count, int signature, string maxVersion) GetTableFingerprint(string table, string deletedFilter);

    // Fingerprint of one key band. We read Sage wholesale; this tells the
    // connector which bands changed, so only those bands are re-sent.
    (int count, string signature) GetBandFingerprint(string table, string deletedFilter, int lo, int hi);

    // The full-row read for fs_audit_vat, restricted (when given) to the key
    // band [bandLo, bandHi] — the rows of the bands whose signatures changed.
    // The service's own highest-ID fast path is bypassed for a band, since it
    // always reads the top of the id range rather than the band.
    List<SageAuditVat> GetAuditVat(int? bandLo, int? bandHi);

    // Band-restricted reads for the the remaining date-less stock/journal tables.
    // t_stock_tran / t_nl_audit have no reliable date column, and
    // fs_audit_journal isn't keyed by its id band, so we read the whole table
    // and filter to the changed bands with the SAME BandOf the server uses —
    // a re-read of an identifiable slice, never a tailored "recent" query.
    // Bounds are key bands when t_stock_tran / t_nl_audit uses fallback IDENTITY
    // keys, or StockTran.Tran_ID / NLAudit.Audit_ID when those values are Sage's
    // actual primary keys (see SageUtils.CalculateSecondaryIds).
    List<SageStockTran> GetStockTrans(int? bandLo, int? bandHi);
    List<SageAuditJournal> GetAuditJournals(int? bandLo, int? bandHi);

    /// <summary>
    /// Connect and TestConnection report failure through the bool; TestConnection also backs the
    /// default Probe below.
    /// </summary>
    bool Connect();
    void Disconnect();
    bool TestConnection();

    // Entity reads. modifiedSince (Sage audit fields) lets the sync tier pull only
    // what changed since the last successful chunk; null = full pull (reconciliation,
    // key tables, tiny control tables). Services without reliable audit fields
    // ignore it and always do a full read.
    List<SageProduct> GetProducts(DateTime? modifiedSince = null);
    /// <summary>
    /// Same delta contract as GetProducts, though the parameter is named since: null is a full
    /// pull.
    /// </summary>
    List<SagePurchaseOrder> GetPurchaseOrders(DateTime? since = null);
    List<SageSalesOrder> GetSalesOrders(DateTime? since = null);
    // Activeness key sets for orders (docs/api.md#synthetic-completion)
    List<string> GetSalesOrderKeys();
    /// <summary>
    /// Key-only reads with no modifiedSince, so each returns the whole current key set, never a
    /// delta.
    /// </summary>
    List<string> GetPurchaseOrderKeys();
    List<string> GetProductKeys();      // t_stock keys, for the same sweep

    /// <summary>
    /// Delta-capable master reads: null modifiedSince is a full pull, otherwise only rows changed
    /// since then.
    /// </summary>
    List<SageSupplier> GetSuppliers(DateTime? modifiedSince = null);
    List<SageCustomer> GetCustomers(DateTime? modifiedSince = null);
    List<SageCustomAlert> GetCustomAlerts();
    List<SageBillOfMaterials> GetBillsOfMaterials(DateTime? modifiedSince = null);
    List<SageInvoice> GetInvoices(DateTime? modifiedSince = null);
    // Activeness key set for invoices (docs/api.md#synthetic-completion)
    List<string> GetInvoiceKeys();
    List<SageNominalAccount> GetNominalAccounts(DateTime? modifiedSince = null);
    /// <summary>
    /// aboveTranNumber is a second cursor alongside modifiedSince; both default to null, and a null
    /// modifiedSince means a full pull.
    /// </summary>
    List<SageTransaction> GetTransactions(DateTime? modifiedSince = null, long? aboveTranNumber = null);
    // Transactions of the given account references only.
    List<SageTransaction> GetTransactionsForAccounts(IReadOnlyCollection<string> accountRefs);
    List<SageInvoiceAllocation> GetInvoiceAllocations(DateTime? modifiedSince = null);
    List<SageCustomerPrice> GetCustomerPrices(DateTime? modifiedSince = null);
    List<SageDeliveryAddress> GetSalesDeliveryAddresses(DateTime? modifiedSince = null);
    List<SageDeliveryAddress> GetPurchaseDeliveryAddresses(DateTime? modifiedSince = null);
    /// <summary>
    /// None of these reads takes a modifiedSince, so every call is a full read of its table.
    /// </summary>
    List<SageTaxCode> GetTaxCodes();
    List<SageCurrency> GetCurrencies();
    List<SageDepartment> GetDepartments();
    List<SageCountryCode> GetCountryCodes();
    List<SageChartList> GetChartLists();
    List<SageChartTitle> GetChartTitles();
    List<SageChartCategory> GetChartCategories();
    List<SageProject> GetProjects();
    List<SageProjectCostCode> GetProjectCostCodes();
    List<SageFixedAsset> GetFixedAssets();
    List<SageFixedAssetCat> GetFixedAssetCats();
    List<SageVatReturn> GetVatReturns();
    List<SageVatDetail> GetVatDetails();
    List<SageVatSummary> GetVatSummaries();
    /// <summary>
    /// Unbanded overload. GetAuditVat() and GetAuditJournals() sit beside the (int?, int?)
    /// band-restricted versions declared above, which skip the highest-ID fast path.
    /// </summary>
    List<SageAuditVat> GetAuditVat();
    List<SageIntrastat> GetIntrastat();
    List<SageCisSubcontractorReturn> GetCisSubcontractorReturns();
    List<SageAuditHistoryHeader> GetAuditHistoryHeaders();
    List<SageSupplierPaymentInfo> GetSupplierPaymentInfos();
    List<SageContactHistory> GetContactHistories();
    List<SageContactHistoryOutcome> GetContactHistoryOutcomes();
    List<SageContactHistoryType> GetContactHistoryTypes();
    List<SageContactHistoryMajorType> GetContactHistoryMajorTypes();
    List<SageEcsalesFill> GetEcsalesFills();
    List<SageEcsalesSplit> GetEcsalesSplits();
    List<SageVatReturnReceipt> GetVatReturnReceipts();
    List<SageRtdSummary> GetRtdSummaries();
    List<SageCompanyRow> GetSageCompanies();
    List<SagePriceRow> GetSagePrices();
    List<SageBankStatement> GetBankStatements();
    List<SageBankStatementLine> GetBankStatementLines();
    List<SageCompanyDelAddr> GetCompanyDelAddrs();
    List<SageUpdateLedger> GetUpdateLedgers();
    List<SageAuditJournal> GetAuditJournals();
    List<SageVatRevChargeHeader> GetVatRevChargeHeaders();
    List<SageVatRevChargeDetail> GetVatRevChargeDetails();
    List<SageVatRevChargeReturn> GetVatRevChargeReturns();
    List<SageDirectDebitPaymentRequest> GetDirectDebitPaymentRequests();
    List<SageClearAuditTrailEvent> GetClearAuditTrailEvents();
    List<SageClearedTranRange> GetClearedTranRanges();
    List<SageFund> GetFunds();
    List<SageBank> GetSageBanks();
    List<SageSofaCategory> GetSofaCategories();
    List<SageStockCategory> GetSageStockCategories();
    List<SageProtxPayment> GetProtxPayments();

    // name_code -> sys_nl_account_ref, read at event time from nl_control.
    // Empty (not null) when the file is absent or unreadable.
    Dictionary<string, string> GetControlAccounts();

    // The ledger's lock date (LedgerState.ClosedLedgerDate) as a one-row table: lock_date.
    List<Dictionary<string, object?>> GetLockDate();

    // All FS_Year rows (StartYear / LaterYear / CurrentPeriodCode) for the
    // financial-year upload — every row Sage holds, not just the current year.
    List<SageFinancialPeriod> GetFinancialPeriods();

    // VAT-audit rows (fs_vat_account_audit joined to the source transaction), or
    // since fs_audit_vat_modified_on when given.
    List<SageVatAudit> GetVatAudit(DateTime? modifiedSince = null);

    // t_vat all-period ledger (time-boxed, see SageVatLedger) — detects
    // journal-created / re-dated VAT rows the audit trail misses.
    List<SageVatLedgerRecord> GetVatLedgerRecords();

    // Write paths
    string CreateSalesOrder(SageSalesOrder order);
    // Full-mask sales-order row update (del_addr_rn + del_memo + del_date +
    // invoice_folio in one row). True when a row changed; false when no row
    // matched OR Sage refused the write.
    bool UpdateSalesOrderFull(SageSalesOrder order);
    // Transactional sales-order delete: detail + addend/addnd00x child rows
    // first, then the header. True = header row affected; the
    // 0-rows-affected path is the caller's "not present → succeeded"
    // signal. Driven by the order_deletes drain.
    bool DeleteSalesOrder(string orderNumber);
    /// <summary>
    /// Order and invoice creates return a string rather than the bool used by the product and
    /// master writes.
    /// </summary>
    string CreatePurchaseOrder(SagePurchaseOrder order);
    string CreateInvoice(SageInvoice invoice);
    bool UpdateProduct(SageProduct product);
    bool CreateProduct(SageProduct product);
    // t_stock existence for the push ledger's reconciliation sweep: the sweep's product set
    // is the server's target set, not Sage's — a product Sage rejected once
    // must still be checkable for deletion. False (out error) = database
    // unreadable, which keeps the ledger row; a true "no" must be observed,
    // not defaulted, or a failed read would drain an accepted deletion.
    bool ProductExists(string stockCode, out string error);
    /// <summary>
    /// quantityChange is a delta against current stock, not a target level; reason is optional.
    /// </summary>
    bool AdjustStock(string stockCode, decimal quantityChange, string reason = null);

    // Post a stock (de)allocation to Sage: ODBC INSERTs into t_stock_tran +
    // t_nl_audit + t_stock autoit fields, one transaction (same AbortTransaction
    // contract as PostBankEntry). `reference` is the TranRef/AuditMemo tag —
    // callers use "SC-DEALLOC-*" which AllocationDelta reserves to exclude.
    // `costPrice` drives the Purchase value column; null = the item's Cost.
    bool PostStockAdjustment(string stockCode, decimal quantity, string reference,
                             decimal? costPrice = null);

    // Post a journal entry (nl_journal / nl_ntran) for one transaction identified
    // by tran_number: success = tran_number returned + out error null.
    bool PostJournal(PostJournalRequest request, out long tranNumber, out string error);

    // Bank entry, receipt, purchase and allocation posts: success = true with
    // the outcome filled and out error null.
    bool PostBankEntry(PostBankRequest request, out PostBankOutcome outcome, out string error);
    bool PostReceipt(PostReceiptRequest request, out PostReceiptOutcome outcome, out string error);
    bool PostPurchase(PostPurchaseRequest request, out PostPurchaseOutcome outcome, out string error);
    bool PostAllocation(PostAllocationRequest request, out PostAllocationOutcome outcome, out string error);

    /// <summary>
    /// Read counterpart of PostAllocation, delta-capable through modifiedSince like the other
    /// entity reads.
    /// </summary>
    List<SageAllocation> GetSageAllocations(DateTime? modifiedSince = null);

    bool PostSalesInvoice(PostInvoiceRequest request, out PostInvoiceOutcome outcome, out string error);
    /// <summary>
    /// Although this is a read, it follows the Post* shape (bool, outcome, out error), so a failed
    /// read stays distinct from a returned number.
    /// </summary>
    bool ReadNextInvoiceNumber(out NextInvoiceNumberOutcome outcome, out string error);
    bool AmendSalesInvoice(InvoiceAmendRequest request, out AmendInvoiceOutcome outcome, out string error);

    // Per-line invoice text from t_sinv_layout per BatchID. No ID column →
    // band-fingerprint change detection.
    List<SageInvoiceLineText> GetInvoiceLineTexts(DateTime? modifiedSince = null);

    // One t_stkhist row per (invoice, stock line). No t_stkhist
    // identity/modified-on column and StkHistID is not unique → band
    // fingerprint + full re-read with server-side supersede.
    List<SageInvoicePosting> GetInvoicePostings(DateTime? modifiedSince = null);

    // Masters: nominals, customer/supplier writes.
    // Create*/Update*/Delete* return false on refusal.
    bool CreateNominalAccount(string nominalCode, string name, string bankType, out string error);
    bool DeleteNominalAccount(string nominalCode, out string error);
    /// <summary>
    /// Unlike the nominal writes, customer and supplier creates carry no out error.
    /// </summary>
    bool CreateCustomer(SageCustomer customer);
    // providedFields = the canonical keys the inbound event actually carried.
    // Sage's UpdateCustomer SP rewrites the name column even when the SOAP body
    // omits it (null by then), so a partial event must not flow narrower than
    // it arrived: null/empty = whole record is authoritative (caller enforces
    // that contract); otherwise only the named columns are written.
    bool UpdateCustomer(SageCustomer customer, ISet<string> providedFields = null);
    // Clear t_price rows directly. Sage does not remove table-only price records
    // when a price type is reassigned to another record, so this is exact cleanup
    // only; it must not double as an SP removal attempt.
    bool DeletePriceRecord(string reference);
    // Repoint the customer account's price list reference
    // (nl_acc.a_price_table_ref): "ND" = No Defined Table.
    bool SetCustomerPriceList(string accountRef, string priceListRef);
    bool UpsertPriceList(string reference, string description, int? currencySdo,
                         bool? hasStaticPrices, DateTime? lastUpdated);
    // price_lists.removal: delete the t_pricetable header (or clear its
    // apply-to sequence when lineReferences is non-empty).
    bool DeletePriceList(string reference, IEnumerable<string> lineReferences);
    /// <summary>
    /// Row-level counterpart of UpsertPriceList; DeletePriceRecord above is the matching direct
    /// cleanup of t_price rows.
    /// </summary>
    bool UpsertPriceRecord(SagePriceWrite write);
    bool CreateSupplier(SageSupplier supplier);
    // providedFields: same partial contract as UpdateCustomer — the Sage SPs
    // rewrite the name column even when omitted, so a narrow event must not
    // flow wider than it arrived (null/empty = whole record is authoritative).
    bool UpdateSupplier(SageSupplier supplier, ISet<string> providedFields = null);
    bool DeleteSupplier(string accountRef);

    // Sage's ledger position. Services that cannot read it keep this
    // default: not Ok, with a note.
    LedgerState GetLedgerState(bool forceRefresh = false);

    // Liveness probe; by default the connection test.
    bool Probe();
}
