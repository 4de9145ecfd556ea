using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Services;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// An async void handler has no caller to receive its exceptions, so everything is caught here.
    /// An exception escaping it would be raised on the thread pool and end the process.
    /// </summary>
    private async void OnSyncRequested(object? sender, SyncRequest request)
    {
        try
        {
            // A payload without a type is treated as an empty one; HandleSyncRequestAsync reports it as unknown.
            request.Type ??= "";

            // A direct ask for a table Sage refused takes it off the refused list.
            if (request.Type.Length > 0 && RefusedTypes.Clear(request.Type))
            {
                _logger.LogInformation("{Type}: the server asked for it; no longer skipped as refused", request.Type);
                SaveRefusedTypes();
            }

            // Night window: a full, not-forced request is deferred to the window.
            if (request.FullSync && !request.Force && !FullWorkAllowedNow())
            {
                // Add returns false for a type already waiting, so repeated full requests for one
                // type collapse into a single deferred run.
                bool added = _deferredFullSyncs.Add(request.Type);
                _logger.LogInformation("Sync request {Type} (fullSync, not forced) deferred to night (window {Window}){Already}",
                    request.Type, SyncSchedule.WindowOrDefault(_config.ReconciliationWindow), added ? "" : ": already waiting");
                return;
            }

            await HandleSyncRequestAsync(request);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling sync request {Type}", request?.Type);
        }
    }

    /// <summary>
    /// Runs after a night-window reconciliation finishes: covered full syncs are dropped (recon superseded them),
    /// the rest sync now.
    /// </summary>
    private async Task RunDeferredFullSyncsAsync(bool reconSucceeded, ReconCoverage coverage)
    {
        // Nothing deferred: return early so no night-window line is logged.
        if (_deferredFullSyncs.Count == 0) return;

        var toRun = _deferredFullSyncs.TakeAfterRecon(coverage.Covered, reconSucceeded);
        _logger.LogInformation("Night window: deferred full syncs left after the reconciliation: {Count}{List}",
            toRun.Count, toRun.Count > 0 ? " (" + string.Join(", ", toRun) + ")" : " (the reconciliation covered them)");

        foreach (var type in toRun)
        {
            // This calls HandleSyncRequestAsync directly, so the night-window check is not applied
            // again. FullSync still makes the request heavy, so a back-off at this point sets it
            // aside.
            await HandleSyncRequestAsync(new SyncRequest { Type = type, FullSync = true, Force = true });
        }
    }

    private async Task HandleSyncRequestAsync(SyncRequest request)
    {
        // Disposed on every exit from the method, including the early return for a back-off and
        // the catch path.
        using var work = WorkInHand.Begin($"syncing {request.Type}");

        try
        {
            _logger.LogInformation("Worker: handling sync request: {Type}, FullSync: {FullSync}, Force: {Force}",
                request.Type, request.FullSync, request.Force);

            // Sage is over its threshold: a heavy request is put aside until the back-off lifts; an ordinary
            // changes-since read goes ahead.
            if (_load.IsBackingOff && IsHeavyRequest(request))
            {
                // Keyed by type, so a later heavy request for the same type replaces the one
                // already set aside. The lock is shared with SyncAllAsync and the purge-sweep
                // deferrals.
                lock (_deferredLock) _backoffFullSyncs[request.Type] = request;
                _logger.LogInformation("Deferred full {Type} sync: Sage busy, backing off until {Until:HH:mm} UTC",
                    request.Type, _load.BackoffUntilUtc);
                return;
            }

            // Types match case-insensitively, so "Products" and "products" both land here.
            switch (request.Type.ToLowerInvariant())
            {
                case "products":
                    await SyncProductsAsync(request.FullSync, CancellationToken.None);
                    break;
                case "bill_of_materials":
                case "boms":
                    await SyncBillsOfMaterialsAsync(request.FullSync, CancellationToken.None);
                    break;
                case "purchase_orders":
                    await SyncPurchaseOrdersAsync(request.FullSync, CancellationToken.None);
                    break;
                case "sales_orders":
                    await SyncSalesOrdersAsync(request.FullSync, CancellationToken.None);
                    break;
                case "suppliers":
                    await SyncSuppliersAsync(request.FullSync, CancellationToken.None);
                    break;
                case "customers":
                    await SyncCustomersAsync(request.FullSync, CancellationToken.None);
                    break;
                case "invoices":
                    await SyncInvoicesAsync(request.FullSync, CancellationToken.None);
                    break;
                case "nominal_accounts":
                    await SyncNominalAccountsAsync(request.FullSync, CancellationToken.None);
                    break;
                case "transactions":
                    // A fetch scoped to the given nominal codes (normalised, at most 50). If none remain, the normal
                    // pass runs.
                    var txAccountRefs = AccountRefList.Normalize(request.AccountRefs, AccountRefList.MaxAccounts);
                    if (txAccountRefs.Count > 0) await SyncTransactionsForAccountsAsync(txAccountRefs, CancellationToken.None);
                    else await SyncTransactionsAsync(request.FullSync, CancellationToken.None);
                    break;
                case "invoice_allocations":
                    await SyncInvoiceAllocationsAsync(request.FullSync, CancellationToken.None);
                    break;
                case "customer_prices":
                    await SyncCustomerPricesAsync(request.FullSync, CancellationToken.None);
                    break;
                case "product_discounts":
                    // Always forced when asked for directly.
                    await SyncProductDiscountsAsync(force: true, CancellationToken.None);
                    break;
                case "discount_settings":
                    await SyncDiscountSettingsAsync(CancellationToken.None);
                    break;
                case "sales_delivery_addresses":
                    await SyncSalesDeliveryAddressesAsync(request.FullSync, CancellationToken.None);
                    break;
                case "purchase_delivery_addresses":
                    await SyncPurchaseDeliveryAddressesAsync(request.FullSync, CancellationToken.None);
                    break;
                case "tax_codes":
                    await SyncTaxCodesAsync(CancellationToken.None);
                    break;
                case "currencies":
                    await SyncCurrenciesAsync(CancellationToken.None);
                    break;
                case "projects":
                case "contact_histories":
                case "company_del_addrs":
                case "financial_periods":
                case "bank_statements":
                case "sofa_categories":
                case "chart_titles":
                case "fixed_assets":
                case "audit_vat":
                case "intrastat":
                case "vat_audit":
                case "chart_categories":
                case "fixed_asset_cats":
                case "sage_allocations":
                case "invoice_postings":
                case "control_accounts":
                case "vat_return_receipts":
                case "cleared_tran_ranges":
                case "contact_history_outcomes":
                case "clear_audit_trail_events":
                case "contact_history_major_types":
                case "sage_banks":
                case "departments":
                case "chart_lists":
                case "vat_returns":
                case "vat_details":
                case "stock_trans":
                case "sage_prices":
                case "country_codes":
                case "vat_summaries":
                case "ecsales_fills":
                case "rtd_summaries":
                case "project_cost_codes":
                case "invoice_line_texts":
                case "vat_ledger_records":
                case "cis_subcontractor_returns":
                case "audit_history_headers":
                case "contact_history_types":
                case "sage_stock_categories":
                case "supplier_payment_infos":
                case "vat_rev_charge_headers":
                case "vat_rev_charge_details":
                case "vat_rev_charge_returns":
                case "ecsales_splits":
                case "sage_companies":
                case "update_ledgers":
                case "protx_payments":
                case "sage_lock_date":
                case "bank_statement_lines":
                case "direct_debit_payment_requests":
                case "funds":
                    // One type among the SELECT-only structural tables the server tracks.
                    await SyncEnquiryReferenceTablesAsync(CancellationToken.None, request.Type.ToLowerInvariant(), request.FullSync);
                    break;
                case "audit_journals":
                    // A correlated refresh carries a server-allocated run id: it must be a UUID, a full sync and
                    // have no since filter.
                    if (!string.IsNullOrEmpty(request.RequestId)
                        && (!Guid.TryParse(request.RequestId, out _) || !request.FullSync || request.Since.HasValue))
                    {
                        // The rejection goes back as a failed result carrying the caller's run id,
                        // so the server can match it to its request. No read is made.
                        await _socketService.SendSyncResultAsync("audit_journals", false, 0,
                            "A correlated audit refresh requires a UUID, fullSync and no since filter.", request.RequestId);
                        break;
                    }
                    // An empty RequestId is an uncorrelated refresh and skips the checks above.
                    await SyncAuditJournalsAsync(CancellationToken.None, request.RequestId);
                    break;
                case "custom_alerts_product":
                    await SyncCustomAlertsAsync("product", CancellationToken.None);
                    break;
                case "custom_alerts_customer":
                    await SyncCustomAlertsAsync("customer", CancellationToken.None);
                    break;
                case "all":
                    // "all" cut short by a Sage back-off leaves a reconciliation owed, so the rest runs with it when
                    // the back-off lifts.
                    var allCompleted = await SyncAllAsync(request.FullSync, CancellationToken.None);
                    // False means SyncAllAsync deferred a stage and skipped every stage after it.
                    if (!allCompleted)
                    {
                        _reconOwed = true;
                        _logger.LogInformation("Full sync of everything cut short by a Sage back-off: the rest runs with the reconciliation when it lifts");
                    }
                    break;
                default:
                    _logger.LogWarning("Unknown sync type: {Type}", request.Type);
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing sync request: {Type}", request.Type);
            // The failure is reported to the server with the exception text and is not rethrown.
            // Other requests keep being handled.
            await _socketService.SendSyncResultAsync(request.Type, false, 0, ex.Message);
        }
    }

    /// <summary>A request that reads the whole of a large table rather than changes since a timestamp.</summary>
    private static bool IsHeavyRequest(SyncRequest request)
        => request.FullSync
        || request.Type.ToLowerInvariant() == "all"
        || request.Type.ToLowerInvariant() == "product_discounts";

    /// <summary>Runs a sync read, turning whatever Sage said about it into a reading of the worker's load.</summary>
    private List<T> MeasureRead<T>(string section, Func<List<T>> read)
    {
        // Marked before the call so a Sage error raised straight out of a transform is still counted as such.
        _readBusyMarks[section] = _load.BusyErrorCount;
        // If read throws, RecordRows is skipped but the busy mark stays. SendFullSyncKeysAsync
        // still compares against it.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var rows = read();
        // Row count and elapsed time are recorded per section. For example, 1,200 rows in 600 ms
        // is recorded as 1200 and 600.0.
        _load.RecordRows(section, rows.Count, stopwatch.Elapsed.TotalMilliseconds);
        return rows;
    }

    /// <summary>
    /// Keeps a reading of how long a trivial Sage call takes, and announces back-off and the end of it. A
    /// slow call doesn't come back on its own, so against a genuinely hung Sage there may be no reading for a
    /// while.
    /// </summary>
    private async Task LoadLoopAsync(CancellationToken stoppingToken)
    {
        // The interval has a floor of 15 s, so a configured 5 becomes 15. The loop ticks every 5
        // s, so probes start on a 5 s grain.
        var probeEvery = TimeSpan.FromSeconds(Math.Max(15, _config.LoadProbeSeconds));
        var lastProbe = DateTime.MinValue;
        var lastSend = DateTime.MinValue;
        var wasBackingOff = false;

        Task? probeTask = null;
        var probeClock = new System.Diagnostics.Stopwatch();
        var probeReported = 0;     // one row per probe, whichever happens first: the stall or completion
        var probeHung = 0;         // one hang report per call

        _logger.LogInformation("Sage load monitor: probe every {Seconds}s, back off when busy: {On}",
            (int)probeEvery.TotalSeconds, _load.BackoffEnabled ? "yes" : "no (measure only)");

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                TouchUptime();
                var now = DateTime.UtcNow;

                // A probe that hasn't come back: one stall row per probe, and the hung call reported once.
                if (probeTask is not null && !probeTask.IsCompleted)
                {
                    // The Exchange makes the stall row and the completion row mutually exclusive:
                    // whichever sets probeReported first records it. The hang check below does the
                    // same with probeHung, so each happens at most once per probe.
                    if (probeClock.Elapsed >= StalledProbe && Interlocked.Exchange(ref probeReported, 1) == 0)
                    {
                        _load.RecordStalledProbe(probeClock.Elapsed.TotalMilliseconds);
                        _logger.LogWarning("Sage probe still waiting after {Seconds:0} s", probeClock.Elapsed.TotalSeconds);
                    }
                    if (probeClock.Elapsed >= SageCallGuard.ProbeHangAfter && Interlocked.Exchange(ref probeHung, 1) == 0)
                        RecordHungSageCall("the load monitor's probe (StockRecords count)", probeClock.Elapsed);
                }
                // Never while a login is in flight: a reading taken then measures the login, not Sage's responsiveness.
                else if (_status.IsSageConnected && !_sageConnectInProgress && (now - lastProbe >= probeEvery || (_load.ConfirmProbeDue && now - lastProbe >= _load.ConfirmProbeAfter)))
                {
                    // These resets are safe only because this branch runs when no probe is
                    // outstanding. The previous task has completed, so it can no longer touch the
                    // flags.
                    lastProbe = now;
                    probeReported = 0;
                    probeHung = 0;
                    probeClock.Restart();
                    // The probe runs off the loop so a blocking Probe can't stall the loop. That
                    // is what lets the stall and hang checks above fire while it is outstanding.
                    // The token only stops a task that hasn't started yet.
                    probeTask = Task.Run(() =>
                    {
                        var ok = _sageService.Probe();
                        // A call that came back after being reported hung still counts, and clears the hang.
                        var elapsed = probeClock.Elapsed.TotalMilliseconds;
                        // A failed probe records no timing.
                        if (ok && Interlocked.Exchange(ref probeReported, 1) == 0) _load.RecordProbe(elapsed);
                        // probeHung is written by the loop thread, hence the volatile read from
                        // the probe's thread.
                        if (Volatile.Read(ref probeHung) == 1 && _sageService is SageSdoService late)
                        {
                            _logger.LogWarning("The Sage probe came back after {Seconds:0} s ({Result})",
                                elapsed / 1000d, ok ? "it worked" : "it failed");
                            late.SessionHealth.ClearHung(ok);
                        }
                    }, stoppingToken);
                }

                // Creating the SDO engine that hasn't returned within its timeout is reported as a hung call.
                if (_sageService is SageSdoService engineSvc && engineSvc.EngineCreateStartedUtc is { } cs
                    && now - cs >= SageCallGuard.EngineCreateTimeout)
                {
                    // Checked on every 5 s tick until EngineCreateStartedUtc is cleared, not only
                    // once.
                    RecordHungSageCall($"creating the SDO engine ({engineSvc.EngineProgId ?? "SDOEngine"})", now - cs);
                }

                // A login that hasn't returned within LoginHangAfter is reported as a hung call.
                {
                    // The 64-bit ticks are written from another thread, so they are read
                    // atomically. Zero means no login is in flight.
                    var loginTicks = Interlocked.Read(ref _loginStartedTicks);
                    if (loginTicks != 0 && now - new DateTime(loginTicks, DateTimeKind.Utc) >= SageCallGuard.LoginHangAfter)
                        RecordHungSageCall("logging in to Sage", now - new DateTime(loginTicks, DateTimeKind.Utc));
                }

                await CheckHungSageCallAsync();

                var announced = _load.TakeAnnouncement();
                if (announced is not null)
                {
                    _logger.LogWarning("{Message}", announced.Message);
                }

                var backingOff = _load.IsBackingOff;
                // Logged once, on the transition out of back-off, not on every tick while clear.
                if (wasBackingOff && !backingOff)
                    _logger.LogInformation("Sage back-off over: heavy work resumes");
                wasBackingOff = backingOff;

                // Samples are offered at most once a minute, however often the loop ticks.
                if (now - lastSend >= TimeSpan.FromMinutes(1))
                {
                    lastSend = now;
                    await SendLoadSamplesAsync();
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Load monitor loop failed; will try again");
            }

            // A cancelled delay also ends the loop, so shutdown never waits the full 5 s.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private static string LoadStatePath => CompanyContext.StatePath("load_samples.json");

    private void LoadLoadSamples()
    {
        try
        {
            var saved = LoadSampleStore.Load(LoadStatePath, _load);
            lock (_loadSamplesToSend)
                foreach (var s in saved)
                    if (!_loadSamplesToSend.Any(x => x.HourStartUtc == s.HourStartUtc))
                        _loadSamplesToSend.Add(s);

            var open = _load.CurrentHour();
            if (saved.Count > 0 || open.ProbeCount > 0)
                _logger.LogInformation("Sage load figures carried over from before the restart: {Unsent} hour(s) to send, {Probes} probe(s) this hour",
                    saved.Count, open.ProbeCount);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the saved Sage load figures");
        }
    }

    private void SaveLoadSamples()
    {
        try
        {
            List<SageLoadMonitor.HourSample> pending;
            // A snapshot is taken under the lock so the file write happens outside it.
            lock (_loadSamplesToSend) pending = _loadSamplesToSend.ToList();
            LoadSampleStore.Save(LoadStatePath, _load, pending);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not save the Sage load figures");
        }
    }

    /// <summary>
    /// Takes the hours that have closed since the last send and offers them to the server in order. A send that
    /// doesn't take leaves them for the next minute, or the next time the worker starts.
    /// </summary>
    private async Task SendLoadSamplesAsync()
    {
        try { await SendLoadSamplesCoreAsync(); }
        finally { SaveLoadSamples(); }  // restart-safe within the minute
    }

    private async Task SendLoadSamplesCoreAsync()
    {
        lock (_loadSamplesToSend)
        {
            foreach (var s in _load.TakeCompletedHours())
            {
                // A latecomer for an hour already queued replaces the queued copy.
                _loadSamplesToSend.RemoveAll(x => x.HourStartUtc == s.HourStartUtc);
                _loadSamplesToSend.Add(s);
            }
            // The queue is sorted oldest first and trimmed from the front. With MaxPendingHours 48
            // and 50 queued, the two oldest hours are dropped.
            _loadSamplesToSend.Sort((a, b) => a.HourStartUtc.CompareTo(b.HourStartUtc));
            if (_loadSamplesToSend.Count > _load.MaxPendingHours)
                _loadSamplesToSend.RemoveRange(0, _loadSamplesToSend.Count - _load.MaxPendingHours);
        }

        if (_loadSamplesToSend.Count == 0 || !_socketService.IsConnected)
            return;

        // Baseline and back-off state are captured once and sent with every sample in this pass.
        var baseline = _load.Baseline("probe");
        var backingOff = _load.IsBackingOff;

        while (true)
        {
            SageLoadMonitor.HourSample sample;
            lock (_loadSamplesToSend)
            {
                if (_loadSamplesToSend.Count == 0) break;
                // The sample is only peeked here. It is removed after the server accepts it, so a
                // failed send leaves it at the head and the order is kept.
                sample = _loadSamplesToSend[0];
            }

            // Stops at the first refusal. Later hours wait rather than arrive ahead of an earlier
            // one.
            if (!await _socketService.SendLoadSampleAsync(sample, baseline, backingOff, UptimeNow()))
                return;

            lock (_loadSamplesToSend) _loadSamplesToSend.Remove(sample);
            _logger.LogInformation("Sage load {Hour:yyyy-MM-dd HH}:00 UTC: probe p50 {P50} ms, p90 {P90} ms, {Rate} rows/s, {Backoffs} back-off(s), {Errors} error(s)",
                sample.HourStartUtc, sample.ProbeP50Ms?.ToString("0") ?? "-", sample.ProbeP90Ms?.ToString("0") ?? "-",
                sample.RowsPerSecond?.ToString("0") ?? "-", sample.Backoffs, sample.Errors);
        }
    }

    private async Task SendPurgeKeySweepAsync(string syncType)
    {
        // A key read taken while a Sage write is in flight may be incomplete, and an incomplete key list would
        // drive a purge. Defer instead.
        if (_writeService.IsWriteInProgress)
        {
            _logger.LogInformation("Deferring {Type} purge key sweep — a Sage write is in flight, and a key read taken under write pressure cannot be trusted to be complete", syncType);
            lock (_deferredLock) _purgeSweepsOwed.Add(syncType);
            return;
        }

        // Sage is backing off from heavy reads: the sweep is owed until the back-off lifts.
        if (_load.IsBackingOff)
        {
            _logger.LogInformation("Deferring {Type} purge key sweep: Sage busy (backing off until {Until:HH:mm} UTC)",
                syncType, _load.BackoffUntilUtc);
            lock (_deferredLock) _purgeSweepsOwed.Add(syncType);
            return;
        }

        // The read is bracketed by the busy-error counter: any Sage error during it means the list may be short,
        // so it isn't sent. A zero-key result is refused outright.
        var errorsBefore = _load.BusyErrorCount;
        // Null means the type has no key read or its sync is switched off. Nothing is sent in
        // either case.
        var keys = syncType switch
        {
            "sales_orders" => _config.SyncSalesOrders ? _sageService.GetSalesOrderKeys() : null,
            "purchase_orders" => _config.SyncPurchaseOrders ? _sageService.GetPurchaseOrderKeys() : null,
            "invoices" => _config.SyncInvoices ? _sageService.GetInvoiceKeys() : null,
            "products" => _config.SyncProducts ? _sageService.GetProductKeys() : null,
            _ => null
        };
        if (keys is null) { _logger.LogDebug("No purge key sweep for {Type} (unsupported or sync disabled)", syncType); return; }
        // The server purges whatever is missing from the list, so an empty list would empty the
        // table there.
        if (keys.Count == 0)
        {
            _logger.LogWarning("Purge key sweep for {Type} read 0 keys — skipping send", syncType);
            return;
        }
        if (_load.BusyErrorCount != errorsBefore)
        {
            var sweepBackingOff = _load.IsBackingOff;
            _logger.LogWarning("Purge key sweep for {Type} read while Sage was busy — not sent{Then}", syncType,
                sweepBackingOff ? ", tried again after the back-off" : "; the reconciliation covers it");
            // The sweep is queued again only while the back-off is still on. Otherwise it is
            // dropped and the reconciliation covers it.
            if (sweepBackingOff) lock (_deferredLock) _purgeSweepsOwed.Add(syncType);
            return;
        }
        _logger.LogInformation("Delete detected in {Type} — sending purge key sweep ({Count} keys)", syncType, keys.Count);
        await _socketService.SendSyncKeysAsync(syncType, keys);
    }

    // A full sync's key list is withheld when Sage was busy while it was read: the server purges what is missing,
    // so a read taken under pressure must never be sent.
    private async Task SendFullSyncKeysAsync(string syncType, List<string> keys)
    {
        // With no mark for this type, the keys are sent as they are.
        if (_readBusyMarks.TryGetValue(syncType, out var errorsAtRead) && _load.BusyErrorCount != errorsAtRead)
        {
            _logger.LogWarning("Not sending {Type} keys for purge: Sage was busy during the read, so it may be short ({Count} keys)",
                syncType, keys.Count);
            return;
        }

        await _socketService.SendSyncKeysAsync(syncType, keys);
    }

    /// <returns>False when Sage was too busy part-way through and the rest was set aside until the back-off lifts.</returns>
    private async Task<bool> SyncAllAsync(bool fullSync, CancellationToken cancellationToken, bool useFingerprinting = false, ReconCoverage? coverage = null)
    {
        using var work = WorkInHand.Begin(fullSync ? "running a full sync" : "running a sync");

        _logger.LogInformation("Starting full data sync{Opt}", useFingerprinting ? " (with fingerprint optimization)" : "");

        var skipped = 0;
        var synced = 0;
        // Set once a stage is deferred by a Sage back-off; the stages after it are then skipped.
        var cutShort = false;

        // A stage that isn't due counts as neither synced nor skipped. A due stage after the
        // cut-off, or one whose sync returns false, counts as skipped.
        async Task Run(string type, bool due, Func<Task<bool>> sync)
        {
            if (!due || cutShort) { if (due) skipped++; return; }
            if (_load.IsBackingOff)
            {
                // Force keeps the caller's fullSync, so the deferred run matches how this pass was
                // asked for.
                lock (_deferredLock) _backoffFullSyncs[type] = new SyncRequest { Type = type, FullSync = true, Force = fullSync };
                // From here on, every remaining due stage is counted skipped and not run.
                cutShort = true;
                _logger.LogInformation("Deferring full {Type} sync: Sage busy, backing off until {Until:HH:mm} UTC", type, _load.BackoffUntilUtc);
                return;
            }
            if (await sync()) synced++; else skipped++;
        }

        await Run("products", _config.SyncProducts, () => SyncProductsAsync(fullSync, cancellationToken));
        // The connection is checked between stages so one dropped session doesn't fail every stage
        // after it.
        await EnsureConnectedAsync(cancellationToken);

        await Run("bill_of_materials", _config.SyncBillsOfMaterials, () => SyncBillsOfMaterialsAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("purchase_orders", _config.SyncPurchaseOrders, () => SyncPurchaseOrdersAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("sales_orders", _config.SyncSalesOrders, () => SyncSalesOrdersAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("suppliers", _config.SyncSuppliers, () => SyncSuppliersAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("customers", _config.SyncCustomers, () => SyncCustomersAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("invoices", _config.SyncInvoices, () => SyncInvoicesAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("nominal_accounts", _config.SyncNominalAccounts, () => SyncNominalAccountsAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("transactions", _config.SyncTransactions, () => SyncTransactionsAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        // Invoice allocations come straight after the transactions, under the same setting.
        await Run("invoice_allocations", _config.SyncTransactions, () => SyncInvoiceAllocationsAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("customer_prices", _config.SyncCustomerPrices, () => SyncCustomerPricesAsync(fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        // Discount settings and product discounts follow the customer prices setting.
        await Run("discount_settings", _config.SyncCustomerPrices, () => SyncDiscountSettingsAsync(cancellationToken));
        await Run("product_discounts", _config.SyncCustomerPrices, () => SyncProductDiscountsAsync(force: fullSync, cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("custom_alerts_product", _config.SyncCustomAlerts, () => SyncCustomAlertsAsync("product", cancellationToken));
        await EnsureConnectedAsync(cancellationToken);
        await Run("custom_alerts_customer", _config.SyncCustomAlerts, () => SyncCustomAlertsAsync("customer", cancellationToken));
        await EnsureConnectedAsync(cancellationToken);

        await Run("sales_delivery_addresses", true, () => SyncSalesDeliveryAddressesAsync(fullSync, cancellationToken));
        await Run("purchase_delivery_addresses", true, () => SyncPurchaseDeliveryAddressesAsync(fullSync, cancellationToken));

        // Tax codes, currencies and the reference tables run on a full pass only.
        if (fullSync && !cutShort && !_load.IsBackingOff)
        {
            await EnsureConnectedAsync(cancellationToken);
            await Run("tax_codes", true, () => SyncTaxCodesAsync(cancellationToken));
            await EnsureConnectedAsync(cancellationToken);
            await Run("currencies", true, () => SyncCurrenciesAsync(cancellationToken));
            // The reference tables are read outside Run, so they are neither counted nor checked
            // against the back-off one by one.
            await SyncEnquiryReferenceTablesAsync(cancellationToken, null, false);
        }

        if (skipped > 0)
            _logger.LogInformation("Full data sync completed — synced {Synced}, skipped {Skipped} (fingerprint unchanged)", synced, skipped);
        else
            _logger.LogInformation("Full data sync completed — synced {Synced} table(s)", synced);

        // Only a deferral makes this false. Stages skipped by setting or fingerprint still count
        // as complete.
        return !cutShort;
    }
}
