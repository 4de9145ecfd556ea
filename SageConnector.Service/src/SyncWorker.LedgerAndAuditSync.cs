using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using System.Collections.Concurrent;

namespace SageConnector.Service;

/// <summary>
/// Background worker that handles synchronization of Sage data to the backend.
/// </summary>
public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// Pulls nominal accounts from Sage — since the last completed sync on an
    /// incremental pass, the whole chart of accounts on a full one — and pushes
    /// them to the parent.
    /// </summary>
    private async Task<bool> SyncNominalAccountsAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing nominal accounts (fullSync: {FullSync})", fullSync);

            // Incremental pass asks Sage only for records added or changed since
            // the last completed sync.
            var since = fullSync ? null : _sentinel?.GetLastSyncTime("nominal_accounts");
            var accounts = MeasureRead(
                "nominal_accounts", () => _sageService.GetNominalAccounts(since));

            if (accounts.Count > 0)
            {
                await _socketService.SendSyncDataAsync("nominal_accounts", accounts);
                await _socketService.SendSyncResultAsync(
                    "nominal_accounts", true, accounts.Count, null, null);

                // Hand the parent the full key set so it can tell which cached
                // accounts Sage no longer has.
                if (fullSync)
                {
                    // Accounts with a null or empty NominalCode are left out of the key set.
                    var keys = accounts.Select(r => r.NominalCode)
                        .Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("nominal_accounts", keys);
                }
            }
            else
            {
                _logger.LogDebug("No nominal account changes to sync");
            }
            // This is reached only when the read and the sends finished without throwing. On an
            // exception the sentinel stays put, so the next incremental pass reads the same window
            // again. With no _sentinel, since is always null and every pass reads the whole set.
            _sentinel?.RecordSyncCompleted("nominal_accounts");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing nominal accounts");
            await _socketService.SendSyncResultAsync(
                "nominal_accounts", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Pushes credit-note allocations. Incremental passes only read those since
    /// the last completed sync; a full pass or a large set goes through the bulk
    /// sender, a small one is sent inline.
    /// </summary>
    private async Task<bool> SyncInvoiceAllocationsAsync(
        bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            var since = fullSync ? null : _sentinel?.GetLastSyncTime("invoice_allocations");
            var rows = MeasureRead(
                "invoice_allocations", () => _sageService.GetInvoiceAllocations(since));
            _logger.LogInformation(
                "Syncing credit-note allocations (fullSync: {FullSync}): {Count}",
                fullSync, rows.Count);

            if (rows.Count > 0)
            {
                // Full or large: send through the bulk path.
                if (fullSync || rows.Count > 200)
                {
                    var result = await _bulkSender.SendBulkAsync(
                        "invoice_allocations", rows, cancellationToken);
                    await _socketService.SendSyncResultAsync(
                        "invoice_allocations", result.Success, rows.Count,
                        result.Success ? null : string.Join("; ", result.Errors), null);
                    // The result goes to the parent before this check, so the parent hears of a
                    // failure too. Returning here skips the sentinel record below, leaving it unadvanced.
                    if (!result.Success)
                    {
                        _logger.LogError(
                            "Bulk invoice_allocations sync FAILED ({Count}) — sentinel NOT advanced, will retry: {Errors}",
                            rows.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    await _socketService.SendSyncDataAsync("invoice_allocations", rows);
                    await _socketService.SendSyncResultAsync(
                        "invoice_allocations", true, rows.Count, null, null);
                }
            }

            _sentinel?.RecordSyncCompleted("invoice_allocations");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing credit-note allocations");
            await _socketService.SendSyncResultAsync(
                "invoice_allocations", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// True when the service's last error has changed from the one seen before
    /// and is a "Failed to get transactions" error.
    /// </summary>
    private bool TransactionsReadFailed(string? errorBefore)
    {
        var now = _sageService.LastError;
        // The comparison is by reference. The error counts as new only when LastError is a
        // different string instance from errorBefore, so a fresh string with identical text counts
        // and the unchanged instance doesn't. A null LastError always gives false.
        return now != null &&
            !ReferenceEquals(now, errorBefore) &&
            now.StartsWith("Failed to get transactions", StringComparison.Ordinal);
    }

    /// <summary>
    /// Sends only the transactions for the given account refs (cut-post path).
    /// </summary>
    private async Task<bool> SyncTransactionsForAccountsAsync(
        IReadOnlyList<string> accountRefs,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation(
                "Syncing transactions for {Count} account(s) only: {Accounts}",
                accountRefs.Count, string.Join(", ", accountRefs));

            var transactions = _sageService.GetTransactionsForAccounts(accountRefs);

            // This path has no sentinel. An empty read returns true without sending any result to
            // the parent.
            if (transactions.Count == 0)
            {
                _logger.LogInformation(
                    "No transactions read for account(s) {Accounts}",
                    string.Join(", ", accountRefs));
                return true;
            }

            var result = await _bulkSender.SendBulkAsync(
                "transactions", transactions, cancellationToken);

            await _socketService.SendSyncResultAsync(
                "transactions", result.Success, transactions.Count,
                result.Success ? null : string.Join("; ", result.Errors), null);

            if (!result.Success)
            {
                _logger.LogError(
                    "Account transactions sync FAILED ({Count} records): {Errors}",
                    transactions.Count, string.Join("; ", result.Errors));
                return false;
            }

            _logger.LogInformation(
                "Sent {Count} transaction(s) for account(s) {Accounts}",
                transactions.Count, string.Join(", ", accountRefs));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error syncing transactions for account(s) {Accounts}",
                string.Join(", ", accountRefs));
            await _socketService.SendSyncResultAsync(
                "transactions", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Syncs customer prices from Sage.
    /// Incremental passes only send records added or modified since the last
    /// completed sync.
    /// </summary>
    private async Task<bool> SyncCustomerPricesAsync(
        bool fullSync,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing customer prices (fullSync: {FullSync})", fullSync);

            var since = fullSync ? null : _sentinel?.GetLastSyncTime("customer_prices");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var prices = _sageService.GetCustomerPrices(since);
            // Prices are timed here directly and recorded both as one price_read call and as a row
            // count.
            _load.RecordCall("price_read", sw.Elapsed.TotalMilliseconds);
            _load.RecordRows("customer_prices", prices.Count, sw.Elapsed.TotalMilliseconds);

            if (prices.Count > 0)
            {
                await _socketService.SendSyncDataAsync("customer_prices", prices);
                await _socketService.SendSyncResultAsync(
                    "customer_prices", true, prices.Count, null, null);
            }
            else if (fullSync)
            {
                // A full pass pushes the set even when it is empty.
                await _socketService.SendSyncDataAsync("customer_prices", prices);
                await _socketService.SendSyncResultAsync("customer_prices", true, 0, null, null);
            }
            else
            {
                _logger.LogDebug("No customer price changes to sync");
            }

            // An incremental pass with no changes still advances the sentinel.
            _sentinel?.RecordSyncCompleted("customer_prices");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing customer prices");
            await _socketService.SendSyncResultAsync(
                "customer_prices", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Syncs sales delivery addresses from Sage.
    /// Incremental passes only send records added or modified since the last
    /// completed sync.
    /// </summary>
    private async Task<bool> SyncSalesDeliveryAddressesAsync(
        bool fullSync,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing sales delivery addresses (fullSync: {FullSync})", fullSync);

            var since = fullSync ? null : _sentinel?.GetLastSyncTime("sales_delivery_addresses");
            var addresses = MeasureRead(
                "sales_delivery_addresses", () => _sageService.GetSalesDeliveryAddresses(since));

            if (addresses.Count > 0)
            {
                // Full or large: send through the bulk path.
                if (fullSync || addresses.Count > 500)
                {
                    var result = await _bulkSender.SendBulkAsync(
                        "sales_delivery_addresses", addresses, cancellationToken);
                    await _socketService.SendSyncResultAsync(
                        "sales_delivery_addresses", result.Success, addresses.Count,
                        result.Success ? null : string.Join("; ", result.Errors), null);
                    // Returning before the sentinel record leaves it unadvanced, so the next incremental
                    // pass rereads these addresses.
                    if (!result.Success)
                    {
                        _logger.LogError(
                            "Bulk sales_delivery_addresses sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            addresses.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    await _socketService.SendSyncDataAsync("sales_delivery_addresses", addresses);
                    await _socketService.SendSyncResultAsync(
                        "sales_delivery_addresses", true, addresses.Count, null, null);
                }

                // Keys are sent after the data, only on a full pass with at least one row. Each
                // key is AccountRef:AddressRef.
                if (fullSync)
                {
                    var keys = addresses
                        .Select(a => $"{a.AccountRef}:{a.AddressRef}")
                        .Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("sales_delivery_addresses", keys);
                }
            }
            else
            {
                _logger.LogDebug("No sales delivery address changes to sync");
            }

            _sentinel?.RecordSyncCompleted("sales_delivery_addresses");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing sales delivery addresses");
            await _socketService.SendSyncResultAsync(
                "sales_delivery_addresses", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Syncs purchase delivery addresses from Sage.
    /// Incremental passes only send records added or modified since the last
    /// completed sync.
    /// </summary>
    private async Task<bool> SyncPurchaseDeliveryAddressesAsync(
        bool fullSync,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing purchase delivery addresses (fullSync: {FullSync})", fullSync);

            var since = fullSync ? null : _sentinel?.GetLastSyncTime("purchase_delivery_addresses");
            var addresses = MeasureRead(
                "purchase_delivery_addresses", () => _sageService.GetPurchaseDeliveryAddresses(since));

            if (addresses.Count > 0)
            {
                // Full or large: send through the bulk path.
                if (fullSync || addresses.Count > 500)
                {
                    var result = await _bulkSender.SendBulkAsync(
                        "purchase_delivery_addresses", addresses, cancellationToken);
                    await _socketService.SendSyncResultAsync(
                        "purchase_delivery_addresses", result.Success, addresses.Count,
                        result.Success ? null : string.Join("; ", result.Errors), null);
                    // Returning before the sentinel record leaves it unadvanced, so the next incremental
                    // pass rereads these addresses.
                    if (!result.Success)
                    {
                        _logger.LogError(
                            "Bulk purchase_delivery_addresses sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            addresses.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    await _socketService.SendSyncDataAsync("purchase_delivery_addresses", addresses);
                    await _socketService.SendSyncResultAsync(
                        "purchase_delivery_addresses", true, addresses.Count, null, null);
                }

                if (fullSync)
                {
                    var keys = addresses
                        .Select(a => $"{a.AccountRef}:{a.AddressRef}")
                        .Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("purchase_delivery_addresses", keys);
                }
            }
            else
            {
                _logger.LogDebug("No purchase delivery address changes to sync");
            }

            _sentinel?.RecordSyncCompleted("purchase_delivery_addresses");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing purchase delivery addresses");
            await _socketService.SendSyncResultAsync(
                "purchase_delivery_addresses", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Syncs tax codes from Sage to the backend.
    /// Tax codes are reference data, so this is not SENTINEL-gated.
    /// </summary>
    private async Task<bool> SyncTaxCodesAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing tax codes");

            var taxCodes = _sageService.GetTaxCodes();

            // Tax codes are read in full on every pass. An empty set sends nothing and still
            // returns true.
            if (taxCodes.Count > 0)
            {
                var result = await _bulkSender.SendBulkAsync(
                    "tax_codes", taxCodes, cancellationToken);

                await _socketService.SendSyncResultAsync(
                    "tax_codes", result.Success, taxCodes.Count,
                    result.Success ? null : string.Join("; ", result.Errors), null);

                if (!result.Success)
                {
                    _logger.LogError(
                        "Bulk tax_codes sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                        taxCodes.Count, string.Join("; ", result.Errors));
                    return false;
                }
            }
            else
            {
                _logger.LogDebug("No tax codes to sync");
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing tax codes");
            await _socketService.SendSyncResultAsync(
                "tax_codes", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Syncs currencies from Sage to the backend.
    /// Currencies are reference data, so this is not SENTINEL-gated.
    /// </summary>
    private async Task<bool> SyncCurrenciesAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing currencies");

            var currencies = _sageService.GetCurrencies();

            // Currencies are read in full on every pass. An empty set sends nothing and still
            // returns true.
            if (currencies.Count > 0)
            {
                var result = await _bulkSender.SendBulkAsync(
                    "currencies", currencies, cancellationToken);

                await _socketService.SendSyncResultAsync(
                    "currencies", result.Success, currencies.Count,
                    result.Success ? null : string.Join("; ", result.Errors), null);

                if (!result.Success)
                {
                    _logger.LogError(
                        "Bulk currencies sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                        currencies.Count, string.Join("; ", result.Errors));
                    return false;
                }
            }
            else
            {
                _logger.LogDebug("No currencies to sync");
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing currencies");
            await _socketService.SendSyncResultAsync(
                "currencies", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Repairs an audit table by banding it on its Sage row ranges. Fetches the
    /// server's fingerprint of the same bands and replaces only those that
    /// differ; sends nothing when Sage hasn't moved.
    /// readBand returns the rows for one row range. Returns true on success.
    /// </summary>
    private async Task<bool> SyncBandedAuditTableAsync(
        string syncType,
        string sageTable,
        string deletedFilter,
        Func<int, int, List<object>> readBand,
        CancellationToken cancellationToken,
        string? requestId = null)
    {
        // A gated skip reports success with zero rows sent.
        if (requestId == null && _dtaGate != null && _dtaGate.CanSkip(syncType))
        {
            // Sage's .dta hasn't moved since the last clean pass — see DtaFileGate.
            // Only unrequested passes are gated; a requested sync runs regardless.
            await _socketService.SendSyncResultAsync(syncType, true, 0, null, requestId);
            return true;
        }

        // Claim the table for this pass. If a repair of it is already running,
        // another run of this method must not repair it at the same time.
        bool alreadyInFlight;
        lock (_referenceSyncsInFlight)
        {
            // Add returns false when syncType is already claimed. The test and the claim happen
            // under one lock, so two runs can't both see it free.
            alreadyInFlight = !_referenceSyncsInFlight.Add(syncType);
        }
        if (alreadyInFlight)
        {
            _logger.LogInformation(
                "Skipping {Type}: a sync of it is already in flight", syncType);
            if (requestId != null)
            {
                await _socketService.SendSyncResultAsync(
                    syncType, false, 0, "A sync is already in progress.", requestId);
            }
            // An unrequested pass that finds the table already claimed returns true, since the
            // other run is doing the work. A requested pass instead gets a failure result carrying
            // its requestId and returns false.
            return requestId == null;
        }
        try
        {
            await EnsureConnectedAsync(cancellationToken);

            // The failure count is taken before the fingerprint so that any read failure during it
            // shows up as a change.
            var readFailsBefore = _sageService.ReferenceReadFailures;

            // The whole swap depends on knowing what Sage holds, so a fingerprint
            // that fails is not "in sync" — it must not touch the server's copy.
            var (sageRows, sageMaxKey, sageMaxModified) =
                _sageService.GetTableFingerprint(sageTable, deletedFilter);
            // Either a change in the failure count or a negative row count marks the fingerprint
            // as failed.
            if (_sageService.ReferenceReadFailures != readFailsBefore || sageRows < 0)
            {
                var why = _sageService.LastError ?? "fingerprint failed";
                _logger.LogError(
                    "{Type}: could not fingerprint Sage — {Why}", syncType, why);
                await _socketService.SendSyncResultAsync(
                    syncType, false, 0, why, requestId);
                return false;
            }

            var serverBands = await _bulkSender.GetServerBandsAsync(syncType, 10000, cancellationToken);
            // Without the server's bands nothing can be compared, so the pass fails and sends no
            // data. Only a requested pass gets a result message.
            if (serverBands == null)
            {
                _logger.LogWarning(
                    "{Type}: server would not report its bands; leaving the mirror alone this pass", syncType);
                if (requestId != null)
                {
                    await _socketService.SendSyncResultAsync(
                        syncType, false, 0, "The server could not report its bands.", requestId);
                }
                return false;
            }

            // Whole-table test first: an unchanged table (row count, newest key and
            // last modified) means every band matches, so the band walk is skipped.
            // Any movement falls through to the band-by-band comparison below.
            var storeRows = serverBands.Rows;
            // MaxModified is compared ordinally, and two nulls count as equal. So a table that was
            // never modified on either side can still match here.
            if (storeRows == sageRows
                && serverBands.MaxKey == sageMaxKey
                && string.Equals(serverBands.MaxModified, sageMaxModified, StringComparison.Ordinal))
            {
                _logger.LogInformation(
                    "{Type}: in step with Sage ({Rows:N0} rows, modified {Modified}) — nothing to send",
                    syncType, sageRows, sageMaxModified ?? "never");
                await _socketService.SendSyncResultAsync(syncType, true, 0, null, requestId);
                _dtaGate?.RecordSynced(syncType);
                return true;
            }

            _logger.LogInformation(
                "{Type}: differs — Sage {SageRows:N0}/{SageMax} vs mirror {MirrorRows:N0}/{MirrorMax}; scanning bands",
                syncType, sageRows, sageMaxModified ?? "never", storeRows, serverBands.MaxModified ?? "never");

            // ToDictionary throws if the server reports two bands with the same Lo; the catch
            // below then reports the pass as failed.
            var mirror = serverBands.Bands.ToDictionary(b => b.Lo);
            var repaired = 0;
            var sent = 0;
            var failed = false;
            var scanTo = Math.Max(sageMaxKey, serverBands.MaxKey);
            // Bands are fixed 10,000-row ranges starting at 0. They must use the same width asked
            // of the server above, because server bands are looked up by their Lo. For example,
            // with a Sage max key of 25,000 and a mirror max key of 18,000, scanTo is 25,000, so
            // bands 0..10000, 10000..20000 and 20000..30000 are checked. No band beyond both max
            // keys is ever visited.
            for (var lo = 0; lo <= scanTo; lo += 10000)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var hi = lo + 10000;
                var (rows, maxModified) = _sageService.GetBandFingerprint(sageTable, deletedFilter, lo, hi);
                // A band that can't be fingerprinted is skipped while the remaining bands still
                // run. The pass then reports failure and the gate is not recorded, so the next
                // pass scans again.
                if (rows < 0)
                {
                    _logger.LogError(
                        "{Type}: band {Lo}..{Hi} could not be fingerprinted; skipping it", syncType, lo, hi);
                    failed = true;
                    continue;
                }
                // A band the server doesn't report reads as 0 rows with no modified time, so a
                // Sage band that is empty too counts as matching and is skipped. A band the server
                // holds but Sage has emptied differs, and it is repaired with an empty chunk for
                // that range.
                mirror.TryGetValue(lo, out var have);
                var haveRows = have?.Rows ?? 0;
                var haveMax = have?.MaxModified;
                if (haveRows == rows && string.Equals(haveMax, maxModified, StringComparison.Ordinal))
                    continue;

                _logger.LogInformation(
                    "{Type}: repairing band {Lo}..{Hi} — Sage {SageRows} rows/{SageMax}, mirror {HaveRows} rows/{HaveMax}",
                    syncType, lo, hi, rows, maxModified ?? "never", haveRows, haveMax ?? "never");

                // The failure counter, not the returned list, tells a failed read apart from an
                // empty band. Without this check, whatever a failed read returned would be sent as
                // the band's contents.
                var readFails = _sageService.ReferenceReadFailures;
                var chunk = readBand(lo, hi);
                if (_sageService.ReferenceReadFailures != readFails)
                {
                    failed = true;
                    _logger.LogError(
                        "{Type}: failed to read band {Lo}..{Hi}; not replacing the mirror", syncType, lo, hi);
                    continue;
                }

                var result = await _bulkSender.SendBandAsync(syncType, lo, hi, chunk, cancellationToken);
                // repaired and sent count every band handed to the sender, whether or not that
                // send succeeded.
                repaired++;
                sent += chunk.Count;
                if (!result.Success)
                {
                    failed = true;
                    _logger.LogError(
                        "{Type}: band {Lo}..{Hi} failed to send — {Errors}",
                        syncType, lo, hi, string.Join("; ", result.Errors));
                }
            }

            _logger.LogInformation(
                "{Type}: {Repaired} band(s) repaired, {Sent:N0} row(s) sent (of {Total:N0} in Sage)",
                syncType, repaired, sent, sageRows);
            await _socketService.SendSyncResultAsync(
                syncType, !failed, sent, failed ? "one or more bands failed; will retry next pass" : null, requestId);
            // The gate is recorded only when every band went through. A partial repair leaves it
            // open, so the next unrequested pass is not skipped.
            if (!failed)
            {
                _dtaGate?.RecordSynced(syncType);
            }
            return !failed;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in banded sync of {Type}", syncType);
            await _socketService.SendSyncResultAsync(syncType, false, 0, ex.Message, requestId);
            return false;
        }
        finally
        {
            // Release it once this pass is done, win or lose, so the next
            // scheduled run isn't blocked on the previous one having succeeded.
            lock (_referenceSyncsInFlight)
            {
                _referenceSyncsInFlight.Remove(syncType);
            }
        }
    }

    /// <summary>Syncs AUDIT_VAT to the parent's banded mirror.</summary>
    private Task<bool> SyncAuditVatAsync(CancellationToken ct) =>
        SyncBandedAuditTableAsync(
            syncType: "audit_vat",
            sageTable: "AUDIT_VAT",
            deletedFilter: "RECORD_DELETED = 0",
            readBand: (lo, hi) => _sageService.GetAuditVat(lo, hi).Cast<object>().ToList(),
            cancellationToken: ct);

    /// <summary>Syncs STOCK_TRAN to the parent's banded mirror.</summary>
    private Task<bool> SyncStockTransAsync(CancellationToken ct, string? requestId = null) =>
        SyncBandedAuditTableAsync(
            syncType: "stock_trans",
            sageTable: "STOCK_TRAN",
            deletedFilter: "RECORD_DELETED = 0",
            readBand: (lo, hi) => _sageService.GetStockTrans(lo, hi).Cast<object>().ToList(),
            cancellationToken: ct,
            requestId: requestId);

}
