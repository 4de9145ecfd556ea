/*
 * Pushes Sage reference tables to the backend and answers write requests the server sends over the
 * websocket. Plain tables go out one after another through SendListAsync. A few growing ledgers
 * are read incrementally, from the sentinel's last sync time minus an overlap, and are stamped
 * synced only when their read actually ran. The set of refused sync types is loaded lazily from a
 * JSON state file under a lock and saved by writing a temp file and moving it over the real one.
 * The write handlers are async void event handlers that validate the request, check the ledger
 * lock and close dates for dated movements, call the Sage service and reply with a result; a reply
 * that itself fails is only logged.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using SageConnector.Common;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using System.ServiceProcess;
using System.Text.Json;

namespace SageConnector.Service;

/// <summary>
/// Background worker that synchronizes data between Sage 50 and the backend.
/// </summary>
public partial class SyncWorker : BackgroundService
{
    private Task<bool> SyncAuditJournalsAsync(CancellationToken ct, string? requestId = null)
    {
        // Hands the shared banded routine the entity name, the Sage table, a row filter and a
        // reader. The reader takes the lo and hi bounds that routine chooses and turns the journal
        // rows into a list of objects, so one routine can serve several row types. The routine's
        // bool result is returned unchanged.
        return SyncBandedAuditTableAsync("audit_journals", "AUDIT_JOURNAL", "DELETED_FLAG = 0",
            (lo, hi) => _sageService.GetAuditJournals(lo, hi).Cast<object>().ToList(), ct, requestId);
    }

    /// <summary>
    /// Recomputed through CompanyContext.StatePath on every access rather than cached in a field.
    /// </summary>
    private static string RefusedTypesPath => CompanyContext.StatePath("refused_sync_types.json");

    /// <summary>
    /// Loaded once, on first access, then held in _refusedTypes; nothing here reads the file again.
    /// The lock makes concurrent first callers share one load and one instance.
    /// </summary>
    private RefusedSyncTypes RefusedTypes
    {
        get
        {
            lock (_refusedTypesLock)
            {
                if (_refusedTypes == null)
                {
                    string? json = null;
                    // A missing file or a failed read leaves json null, and that null still goes
                    // to FromJson. A read error is logged and does not stop the load.
                    try { if (File.Exists(RefusedTypesPath)) json = File.ReadAllText(RefusedTypesPath); }
                    catch (Exception ex) { _logger.LogWarning(ex, "Could not read {Path}", RefusedTypesPath); }
                    _refusedTypes = RefusedSyncTypes.FromJson(json);
                    // The skipped types are logged only when at least one is held, so an empty set
                    // stays quiet.
                    if (_refusedTypes.Types.Count > 0) _logger.LogInformation(
                        "Sync types this server refused, skipped and retried weekly: {Types}",
                        string.Join(", ", _refusedTypes.Types));
                }
                return _refusedTypes;
            }
        }
    }

    /// <summary>
    /// Persists the in-memory set. A failure here is logged, and the in-memory set keeps governing
    /// this run.
    /// </summary>
    private void SaveRefusedTypes()
    {
        try
        {
            var path = RefusedTypesPath;
            // The state folder may not exist yet on a first save. CreateDirectory does nothing
            // when it is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a sibling .tmp and then moving it over the target means a crash during
            // the write leaves the previous file whole, not a truncated one.
            var temp = path + ".tmp";
            File.WriteAllText(temp, RefusedTypes.ToJson());
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not save {Path}; the refused sync types hold until a restart", RefusedTypesPath);
        }
    }

    /// <summary>Syncs the enquiry reference tables - the connector's selection lists, kept
    /// fresh rather than read at enquiry time. Each table replaces the website's held copy;
    /// the vat_audit ledger grows incrementally on the same idle pass.</summary>
    private async Task SyncEnquiryReferenceTablesAsync(
        CancellationToken cancellationToken, string? onlyType = null, bool fullSync = false)
    {
        // onlyType limits the pass to one table.
        EnquiryOnlyType.Value = onlyType;

        // Each table is awaited before the next starts, in this fixed order. The bool each call
        // returns is ignored, so a table that reports failure does not stop the rest. The reader
        // is passed as a delegate, so SendListAsync decides whether the Sage read happens at all.
        await SendListAsync("departments", () => _sageService.GetDepartments());
        await SendListAsync("country_codes", () => _sageService.GetCountryCodes());
        await SendListAsync("chart_lists", () => _sageService.GetChartLists());
        await SendListAsync("chart_titles", () => _sageService.GetChartTitles());
        await SendListAsync("chart_categories", () => _sageService.GetChartCategories());
        await SendListAsync("projects", () => _sageService.GetProjects());
        await SendListAsync("project_cost_codes", () => _sageService.GetProjectCostCodes());
        await SendListAsync("fixed_assets", () => _sageService.GetFixedAssets());
        await SendListAsync("fixed_asset_cats", () => _sageService.GetFixedAssetCats());
        await SendListAsync("vat_returns", () => _sageService.GetVatReturns());
        await SendListAsync("vat_details", () => _sageService.GetVatDetails());
        await SendListAsync("vat_summaries", () => _sageService.GetVatSummaries());
        // These special-cased tables check onlyType here, case-insensitively; a null onlyType runs
        // every one. Only this call, stock_trans and audit_journals receive the cancellation
        // token.
        if (onlyType == null || string.Equals(onlyType, "audit_vat", StringComparison.OrdinalIgnoreCase))
            await SyncAuditVatAsync(cancellationToken);
        if (onlyType == null || string.Equals(onlyType, "stock_trans", StringComparison.OrdinalIgnoreCase))
            await SyncStockTransAsync(cancellationToken);
        await SendListAsync("intrastat", () => _sageService.GetIntrastat());
        await SendListAsync("cis_subcontractor_returns", () => _sageService.GetCisSubcontractorReturns());
        await SendListAsync("audit_history_headers", () => _sageService.GetAuditHistoryHeaders());
        await SendListAsync("supplier_payment_infos", () => _sageService.GetSupplierPaymentInfos());
        await SendListAsync("contact_histories", () => _sageService.GetContactHistories());
        await SendListAsync("contact_history_outcomes", () => _sageService.GetContactHistoryOutcomes());
        await SendListAsync("contact_history_types", () => _sageService.GetContactHistoryTypes());
        await SendListAsync("contact_history_major_types", () => _sageService.GetContactHistoryMajorTypes());
        await SendListAsync("ecsales_fills", () => _sageService.GetEcsalesFills());
        await SendListAsync("ecsales_splits", () => _sageService.GetEcsalesSplits());
        await SendListAsync("vat_return_receipts", () => _sageService.GetVatReturnReceipts());
        await SendListAsync("rtd_summaries", () => _sageService.GetRtdSummaries());
        await SendListAsync("sage_companies", () => _sageService.GetSageCompanies());
        await SendListAsync("sage_prices", () => _sageService.GetSagePrices());
        await SendListAsync("bank_statements", () => _sageService.GetBankStatements());
        await SendListAsync("bank_statement_lines", () => _sageService.GetBankStatementLines());
        await SendListAsync("company_del_addrs", () => _sageService.GetCompanyDelAddrs());
        await SendListAsync("update_ledgers", () => _sageService.GetUpdateLedgers());
        if (onlyType == null || string.Equals(onlyType, "audit_journals", StringComparison.OrdinalIgnoreCase))
            await SyncAuditJournalsAsync(cancellationToken);
        await SendListAsync("vat_rev_charge_headers", () => _sageService.GetVatRevChargeHeaders());
        await SendListAsync("vat_rev_charge_details", () => _sageService.GetVatRevChargeDetails());
        await SendListAsync("vat_rev_charge_returns", () => _sageService.GetVatRevChargeReturns());
        await SendListAsync("direct_debit_payment_requests", () => _sageService.GetDirectDebitPaymentRequests());
        await SendListAsync("clear_audit_trail_events", () => _sageService.GetClearAuditTrailEvents());
        await SendListAsync("cleared_tran_ranges", () => _sageService.GetClearedTranRanges());
        await SendListAsync("funds", () => _sageService.GetFunds());
        await SendListAsync("sage_banks", () => _sageService.GetSageBanks());
        await SendListAsync("sofa_categories", () => _sageService.GetSofaCategories());
        await SendListAsync("sage_stock_categories", () => _sageService.GetSageStockCategories());
        await SendListAsync("protx_payments", () => _sageService.GetProtxPayments());
        await SendListAsync("vat_ledger_records", () => _sageService.GetVatLedgerRecords());
        await SendListAsync("financial_periods", () => _sageService.GetFinancialPeriods());
        // states.info's singleton lock date - dicts as the SageTransaction tables.
        await SendListAsync("sage_lock_date", () => _sageService.GetLockDate());
        await SendListAsync("control_accounts", () => _sageService.GetControlAccounts());

        // The driver log is a growing ledger: only rows since the website's newest are read,
        // on every pass - cheap, and a new one reaches the viewers without waiting for the
        // full resync's cooldown.
        if (onlyType == null || string.Equals(onlyType, "vat_audit", StringComparison.OrdinalIgnoreCase))
            await SyncVatAuditAsync(SendListAsync, fullSync);

        // Same incremental pattern as vat_audit, with its own sentinel entry, so each ledger keeps
        // a separate high-water mark.
        if (onlyType == null || string.Equals(onlyType, "sage_allocations", StringComparison.OrdinalIgnoreCase))
            await SyncSageAllocationsAsync(SendListAsync, fullSync);
        // InvoiceText nodes whose (entity, RECORD_ID) is not one a live sales or purchase
        // invoice carries (the LI_TEXT_ID link) - the logo and the footer strap texts
        // AccountingListener serves. Keyed (text_id, record_id); an active row is
        // recorded, a deleted one is tombstoned via its DELETED_FLAG. Small (tens of
        // rows), but the sentinel keeps a later pass incremental.
        if (onlyType == null || string.Equals(onlyType, "invoice_line_texts", StringComparison.OrdinalIgnoreCase))
            await SyncIncrementalAsync<SageInvoiceLineText>(
                "invoice_line_texts", SendListAsync, since => _sageService.GetInvoiceLineTexts(since), fullSync);
        // The posting-instruction's InvoiceText nodes - the logo and title over the
        // SageConnector engine's invoice copies, carried across to the website.
        if (onlyType == null || string.Equals(onlyType, "invoice_postings", StringComparison.OrdinalIgnoreCase))
            await SyncIncrementalAsync<SageInvoicePosting>(
                "invoice_postings", SendListAsync, since => _sageService.GetInvoicePostings(since), fullSync);
    }
    /// <summary>
    /// Generic form of the incremental sync used by vat_audit and sage_allocations. Both sendOne
    /// and read are delegates, so the caller picks the transport and the Sage query.
    /// </summary>
    private async Task SyncIncrementalAsync<T>(
        string entity,
        Func<string, Func<List<T>>, Task<bool>> sendOne,
        Func<DateTime?, List<T>> read,
        bool fullSync)
    {
        // A null since means a read from the beginning. This holds on a full sync, when there is
        // no sentinel, or when the last sync time is too close to DateTime.MinValue.
        DateTime? since = null;
        if (!fullSync && _sentinel != null)
        {
            var last = _sentinel.GetLastSyncTime(entity);
            // The guard keeps the subtraction from going below DateTime.MinValue, which would
            // throw. It also treats a never-synced entity as a full read. For example, with a last
            // sync at 12:00 and an overlap of, say, ten minutes, since becomes 11:50.
            if (last > DateTime.MinValue.Add(VatAuditOverlap))
                since = last - VatAuditOverlap;
        }
        // Record the sync only when the read ran - an idle reconnect sends
        // nothing and must not stamp the reference tables synced.
        bool didRead = false;
        // The flag is set inside the reader delegate, so it is true only if sendOne really invoked
        // it. The sentinel is stamped only when the send reports success and the read ran. &&
        // checks the flag after the await completes.
        if (await sendOne(entity, () => { didRead = true; return read(since); }) && didRead)
            _sentinel?.RecordSyncCompleted(entity);
    }

    /// <summary>
    /// Same logic as SyncIncrementalAsync, with the entity name and the Sage reader fixed to
    /// allocations. It uses the same VatAuditOverlap back-off.
    /// </summary>
    private async Task SyncSageAllocationsAsync(
        Func<string, Func<List<SageAllocation>>, Task<bool>> sendOne, bool fullSync)
    {
        DateTime? since = null;
        if (!fullSync && _sentinel != null)
        {
            var last = _sentinel.GetLastSyncTime("sage_allocations");
            // The high-water is stamped in the driver's local time; rows posted
            // during the daily Sage restart carry midnight altimes, landing after
            // that clock already passed - OVERLAP back recovers them, and the
            // site's composite-key dedupe absorbs the re-send.
            if (last > DateTime.MinValue.Add(VatAuditOverlap))
                since = last - VatAuditOverlap;
        }
        // Record the sync only when the read ran - an idle reconnect sends
        // nothing and must not stamp the reference tables synced.
        bool read = false;
        // The allocations entry is stamped only on a successful send whose reader ran. A skipped
        // read leaves the previous high-water in place, so the next pass starts from there.
        if (await sendOne(
                "sage_allocations",
                () => { read = true; return _sageService.GetSageAllocations(since); }) && read)
            _sentinel?.RecordSyncCompleted("sage_allocations");
    }

    /// <summary>
    /// Same pattern again, for the VAT audit ledger under the vat_audit sentinel entry.
    /// </summary>
    private async Task SyncVatAuditAsync(
        Func<string, Func<List<SageVatAudit>>, Task<bool>> sendOne, bool fullSync)
    {
        DateTime? since = null;
        if (!fullSync && _sentinel != null)
        {
            var last = _sentinel.GetLastSyncTime("vat_audit");
            // The high-water is in the driver's local time; back off a little so clock skew
            // can never drop rows. The site's unique key absorbs the overlap.
            if (last > DateTime.MinValue.Add(VatAuditOverlap))
                since = last - VatAuditOverlap;
        }
        // Record the sync only when the read ran - an idle reconnect sends nothing and must
        // not stamp the tables synced.
        bool read = false;
        // As above: success alone does not stamp the entry; the reader must also have run.
        if (await sendOne(
                "vat_audit",
                () => { read = true; return _sageService.GetVatAudit(since); }) && read)
            _sentinel?.RecordSyncCompleted("vat_audit");
    }

    /// <summary>Handles a ledger-state refresh request from the server, replying over the
    /// websocket - the lock date and default close date, read live for the app's login screen.</summary>
    private async void OnLedgerStateRequested(object? sender, LedgerStateRequest request)
    {
        // As an async void handler, nothing awaits this method. Any exception has to be caught
        // here, or it would escape to the runtime instead of reaching a caller.
        try
        {
            // true is passed here, while the write handlers below pass false.
            var state = _sageService.GetLedgerState(true);
            await _socketService.SendLedgerStateResultAsync(request.RequestId, state);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read ledger state");
            try
            {
                // The server still gets an answer for its request id, carrying only a note, so it
                // is not left waiting. If this send also fails, the failure is only logged.
                await _socketService.SendLedgerStateResultAsync(request.RequestId, new LedgerState { Note = "Sage ledger state could not be read" });
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report read_ledger_state failure for request {RequestId}", request.RequestId);
            }
        }
    }

    /// <summary>
    /// Handles CreatePurchaseOrder requests from the server.
    /// </summary>
    private async void OnCreatePurchaseOrderRequested(object? sender, CreatePurchaseOrderRequest request)
    {
        // Declared outside the try so the catch block can attach the checker's note when a failure
        // comes after the check was built. It stays null before that point, hence checker?.Note in
        // the catch.
        LedgerDateCheck? checker = null;
        try
        {
            _logger.LogInformation("Processing create purchase order request: {RequestId}", request.RequestId);

            // A missing order is refused before Sage is touched, and no ledger state is read.
            if (request.Order == null)
            {
                await _socketService.SendWriteResultAsync("create_purchase_order", request.RequestId, false, null, "Order data is required");
                return;
            }

            // The lock date forbids the movement; a drifted close date is refused or
            // corrected, per the customer's stated rule.
            checker = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // An unset OrderDate (default, DateTime.MinValue) is checked as today. A non-null
            // result is the refusal text, sent as the error; null lets the write go ahead.
            var dateResult = checker.Check(
                request.Order.OrderDate == default ? DateTime.Today : request.Order.OrderDate,
                request.ClosedTo);
            if (dateResult != null)
            {
                await _socketService.SendWriteResultAsync("create_purchase_order", request.RequestId, false, null,
                    dateResult, note: checker.Note);
                return;
            }

            // A null order number means Sage refused the write. The service's LastError is
            // preferred over the generic message.
            var orderNumber = _sageService.CreatePurchaseOrder(request.Order);
            if (orderNumber != null)
            {
                _logger.LogInformation("Purchase order created successfully: {OrderNumber}", orderNumber);
                // The checker's note goes with the success reply as well as with the refusals.
                await _socketService.SendWriteResultAsync("create_purchase_order", request.RequestId, true, orderNumber, note: checker.Note);
            }
            else
            {
                var error = _sageService.LastError ?? "Failed to create purchase order";
                _logger.LogWarning("Failed to create purchase order: {Error}", error);
                await _socketService.SendWriteResultAsync("create_purchase_order", request.RequestId, false, null, error, note: checker.Note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing create purchase order request: {RequestId}", request.RequestId);
            try
            {
                // The exception message is sent to the server as the error text, with any note the
                // checker holds.
                await _socketService.SendWriteResultAsync("create_purchase_order", request.RequestId, false, null, ex.Message, note: checker?.Note);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report create_purchase_order failure for request {RequestId}", request.RequestId);
            }
        }
    }

    /// <summary>
    /// Handles UpdateProduct requests from the server.
    /// </summary>
    private async void OnUpdateProductRequested(object? sender, UpdateProductRequest request)
    {
        // Same shape as the purchase-order handler but with no ledger-date check, since updating a
        // product posts no dated movement here.
        try
        {
            _logger.LogInformation("Processing update product request: {RequestId}", request.RequestId);

            if (request.Product == null)
            {
                await _socketService.SendWriteResultAsync("update_product", request.RequestId, false,
                    null, "Product data is required");
                return;
            }

            // Validate stock code (used as bookmark)
            if (string.IsNullOrEmpty(request.Product.SageStockCode))
            {
                await _socketService.SendWriteResultAsync("update_product", request.RequestId, false,
                    null, "Stock code is required");
                return;
            }

            // UpdateProduct reports through a bool, and the reason for a false result is read from
            // LastError.
            var success = _sageService.UpdateProduct(request.Product);

            if (success)
            {
                _logger.LogInformation("Product updated successfully: {StockCode}", request.Product.SageStockCode);
                await _socketService.SendWriteResultAsync("update_product", request.RequestId, true,
                    request.Product.SageStockCode);
            }
            else
            {
                var error = _sageService.LastError ?? "Failed to update product";
                _logger.LogWarning("Failed to update product: {Error}", error);
                // Uses the same fallback-message pattern as the other handlers when LastError is
                // null.
                await _socketService.SendWriteResultAsync("update_product", request.RequestId, false, null, error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing update product request: {RequestId}", request.RequestId);
            try
            {
                // The reply is wrapped in its own try so a dead socket cannot throw out of the
                // async void handler.
                await _socketService.SendWriteResultAsync("update_product", request.RequestId, false, null, ex.Message);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report update_product failure for request {RequestId}", request.RequestId);
            }
        }
    }

    /// <summary>
    /// Handles create-product requests from the server.
    /// </summary>
    private async void OnCreateProductRequested(object? sender, CreateProductRequest request)
    {
        // Unlike update, no stock code is demanded before the call. The success reply echoes
        // whatever SageStockCode the request held.
        try
        {
            _logger.LogInformation("Processing create product request: {RequestId}", request.RequestId);

            if (request.Product == null)
            {
                await _socketService.SendWriteResultAsync("create_product", request.RequestId, false,
                    null, "Product data is required");
                return;
            }

            // Whether the product is created, and any code assignment, are left to CreateProduct.
            // Only its bool result decides the reply.
            var success = _sageService.CreateProduct(request.Product);

            if (success)
            {
                _logger.LogInformation("Product created successfully: {StockCode}", request.Product.SageStockCode);
                await _socketService.SendWriteResultAsync("create_product", request.RequestId, true,
                    request.Product.SageStockCode);
            }
            else
            {
                var error = _sageService.LastError ?? "Failed to create product";
                _logger.LogWarning("Failed to create product: {Error}", error);
                await _socketService.SendWriteResultAsync("create_product", request.RequestId, false, null, error);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing create product request: {RequestId}", request.RequestId);
            try
            {
                // The failure reply carries the exception message. No date note exists here
                // because this handler builds no checker.
                await _socketService.SendWriteResultAsync("create_product", request.RequestId, false, null, ex.Message);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report create_product failure for request {RequestId}", request.RequestId);
            }
        }
    }

    /// <summary>
    /// Handles adjust-stock requests from the server.
    /// </summary>
    private async void OnAdjustStockRequested(object? sender, AdjustStockRequest request)
    {
        // Held outside the try for the same reason as in the purchase-order handler: the catch can
        // still report the checker's note.
        LedgerDateCheck? checker = null;
        try
        {
            _logger.LogInformation("Processing adjust stock request: {RequestId}, StockCode: {StockCode}, Change: {Change}",
                request.RequestId, request.StockCode, request.QuantityChange);

            // The stock code is checked before the ledger state is read, so a malformed request
            // costs no Sage read.
            if (string.IsNullOrEmpty(request.StockCode))
            {
                await _socketService.SendWriteResultAsync("adjust_stock", request.RequestId, false,
                    null, "Stock code is required");
                return;
            }

            // The lock date forbids the movement; a drifted close date is refused or
            // corrected, per the customer's stated rule.
            checker = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // The movement has no date of its own in this call, so it is checked against today
            // together with the close date the server sent.
            var dateResult = checker.Check(DateTime.Today, request.ClosedTo);
            if (dateResult != null)
            {
                await _socketService.SendWriteResultAsync("adjust_stock", request.RequestId, false,
                    null, dateResult, note: checker.Note);
                return;
            }

            // The quantity change and reason pass straight to the service; this handler applies no
            // sign or range rule to them.
            var success = _sageService.AdjustStock(request.StockCode, request.QuantityChange, request.Reason);

            if (success)
            {
                _logger.LogInformation("Stock adjusted successfully: {StockCode} by {Change}",
                    request.StockCode, request.QuantityChange);
                // On success the stock code is echoed as the result, along with any note from the
                // date check.
                await _socketService.SendWriteResultAsync("adjust_stock", request.RequestId, true,
                    request.StockCode, note: checker.Note);
            }
            else
            {
                var error = _sageService.LastError ?? "Failed to adjust stock";
                _logger.LogWarning("Failed to adjust stock: {Error}", error);
                await _socketService.SendWriteResultAsync("adjust_stock", request.RequestId, false,
                    null, error, note: checker.Note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing adjust stock request: {RequestId}", request.RequestId);
            try
            {
                // The exception path replies with checker?.Note, which is null if the exception
                // came before the ledger state was read.
                await _socketService.SendWriteResultAsync("adjust_stock", request.RequestId, false,
                    null, ex.Message, note: checker?.Note);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report adjust_stock failure for request {RequestId}", request.RequestId);
            }
        }
    }
}
