/*
 * Pulls each entity kind from the Sage service and pushes it to the web side, choosing between the
 * bulk HTTP sender and the socket by record count and sync mode. Every method except the custom
 * alerts one follows one path: pick a since timestamp from the sentinel (null for a full sync),
 * read through MeasureRead, send the rows, report a sync result over the socket, and on full syncs
 * send key lists through SendFullSyncKeysAsync for reconciliation. The sentinel is advanced by
 * RecordSyncCompleted only after the send path finishes without a failed bulk result. Any
 * exception is caught, reported as a failed result with a count of zero, and turned into a false
 * return. Custom alerts skip the sentinel and always go over the socket.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    // ─── Products ────────────────────────────────────────────────────────────

    // Syncs products using the sentinel for incremental reads. WebSocket path is used for
    // small result sets; bulk HTTP for full syncs.
    private async Task<bool> SyncProductsAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing products (fullSync: {FullSync})", fullSync);

            // A null since asks for the unfiltered read a full sync uses; when _sentinel is null
            // the ?. also yields null, so an incremental run without a sentinel gets that same
            // read.
            DateTime? since = fullSync ? null : _sentinel?.GetLastSyncTime("products");
            var products = MeasureRead("products", () => _sageService.GetProducts(since));

            if (products.Count > 0)
            {
                // The comparison is strict, so an incremental read of 500 products goes over the
                // socket and one of 501 goes through bulk HTTP; a full sync always takes bulk HTTP
                // whatever the count.
                if (fullSync || products.Count > 500)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for products: {Count} records (threshold=500, fullSync={FullSync})",
                        products.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("products", products, cancellationToken);
                    // The outcome is reported over the socket for success and failure alike, with
                    // the bulk errors joined by "; " only when the send failed.
                    await _socketService.SendSyncResultAsync("products", result.Success, products.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    // Returning here skips RecordSyncCompleted, so the next incremental run asks
                    // for the same since window and the unsent products are read again.
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk products sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            products.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug("Using WebSocket for products: {Count} records (below threshold)", products.Count);
                    // The socket path has no result object to inspect, so it reports success
                    // outright; a failure here only shows up as an exception, which the catch
                    // below turns into a failed result.
                    await _socketService.SendSyncDataAsync("products", products);
                    await _socketService.SendSyncResultAsync("products", true, products.Count);
                }

                if (fullSync)
                {
                    // Blank stock codes are dropped so the reconciliation list holds only real
                    // keys. Keys are sent only when the full read returned rows, so an empty full
                    // read sends no list at all.
                    var stockCodes = products.Select(r => r.SageStockCode).Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("products", stockCodes);
                }
            }
            else
            {
                _logger.LogDebug("No product changes to sync");
            }

            // Reached after a successful send or an empty read, so an incremental run that found
            // nothing still moves the window forward.
            _sentinel?.RecordSyncCompleted("products");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing products");
            // The failure is reported with a count of zero and the exception message, and the
            // sentinel stays where it was.
            await _socketService.SendSyncResultAsync("products", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Bills of materials ──────────────────────────────────────────────────

    private async Task<bool> SyncBillsOfMaterialsAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing bills of materials (fullSync: {FullSync})", fullSync);

            DateTime? since = fullSync ? null : _sentinel?.GetLastSyncTime("bill_of_materials");
            // Bills of materials use the key "bill_of_materials" for the sentinel, the bulk
            // sender, the socket messages and the reconciliation keys, and the four must match.
            var boms = MeasureRead("bill_of_materials", () => _sageService.GetBillsOfMaterials(since));

            // LastError is consulted only when the read came back empty; a non-empty result is
            // sent even if the service set an error during the read.
            if (boms.Count > 0)
            {
                // Bills of materials switch to bulk HTTP above 200 assemblies, a lower threshold
                // than the 500 used for products. This path logs nothing before sending.
                if (fullSync || boms.Count > 200)
                {
                    var result = await _bulkSender.SendBulkAsync("bill_of_materials", boms, cancellationToken);
                    await _socketService.SendSyncResultAsync("bill_of_materials", result.Success, boms.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk bill_of_materials sync FAILED ({Count} assemblies) — sentinel NOT advanced, will retry: {Errors}",
                            boms.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    await _socketService.SendSyncDataAsync("bill_of_materials", boms);
                    await _socketService.SendSyncResultAsync("bill_of_materials", true, boms.Count);
                }

                if (fullSync)
                {
                    // Keys are assembly codes with blanks removed; they go out only after a full
                    // read that returned rows.
                    var assemblyCodes = boms.Select(b => b.AssemblyCode).Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("bill_of_materials", assemblyCodes);
                }
            }
            else if (fullSync || !string.IsNullOrEmpty(_sageService.LastError))
            {
                // An empty full read is either a failed read or a company without assemblies;
                // neither case sends reconciliation keys, so nothing gets pruned. An empty
                // incremental read with an error is a failed read too, and keeps its window.
                if (!string.IsNullOrEmpty(_sageService.LastError))
                {
                    // The false return comes before RecordSyncCompleted, so both an empty full
                    // read and an empty incremental read keep their since window when the service
                    // reported an error.
                    _logger.LogError(
                        "Bill of materials read FAILED (fullSync: {FullSync}): {Error}. Sentinel NOT advanced and no reconciliation keys sent — nothing pruned, will retry.",
                        fullSync, _sageService.LastError);
                    return false;
                }

                // Only a full sync with an empty result and no error reaches this line; it still
                // falls through and advances the sentinel.
                _logger.LogInformation(
                    "Full bill of materials read returned nothing — this company has no assemblies. No reconciliation keys sent, so nothing will be pruned.");
            }
            else
            {
                // Reached by an incremental read that is empty and has no error, which counts as
                // having nothing to send.
                _logger.LogDebug("No bill of materials changes to sync");
            }

            _sentinel?.RecordSyncCompleted("bill_of_materials");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing bills of materials");
            await _socketService.SendSyncResultAsync("bill_of_materials", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Purchase orders ─────────────────────────────────────────────────────

    private async Task<bool> SyncPurchaseOrdersAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing purchase orders (fullSync: {FullSync})", fullSync);

            DateTime? since = fullSync ? null : _sentinel?.GetLastSyncTime("purchase_orders");
            var orders = MeasureRead("purchase_orders", () => _sageService.GetPurchaseOrders(since));

            if (orders.Count > 0)
            {
                if (fullSync || orders.Count > 300)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for purchase_orders: {Count} records (threshold=300, fullSync={FullSync})",
                        orders.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("purchase_orders", orders, cancellationToken);
                    await _socketService.SendSyncResultAsync("purchase_orders", result.Success, orders.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk purchase_orders sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            orders.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug("Using WebSocket for purchase_orders: {Count} records (below threshold)", orders.Count);
                    await _socketService.SendSyncDataAsync("purchase_orders", orders);
                    await _socketService.SendSyncResultAsync("purchase_orders", true, orders.Count);
                }

                if (fullSync)
                {
                    var orderNumbers = orders.Select(r => r.SageOrderNumber).Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("purchase_orders", orderNumbers);
                }
            }
            else
            {
                _logger.LogDebug("No purchase order changes to sync");
            }

            _sentinel?.RecordSyncCompleted("purchase_orders");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing purchase orders");
            await _socketService.SendSyncResultAsync("purchase_orders", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Sales orders ────────────────────────────────────────────────────────

    private async Task<bool> SyncSalesOrdersAsync(bool fullSync, CancellationToken cancellationToken, bool reconIncremental = false)
    {
        try
        {
            // The fingerprint date is looked up only for a full sync that asks for
            // reconIncremental; if it comes back null, or _sentinel is null, reconSince is null
            // and the run falls back to a plain full read.
            DateTime? reconSince = fullSync && reconIncremental
                ? _sentinel?.GetReconFingerprintModifyDate("sales_orders")
                : null;
            // From here on, "incremental" means a full sync that reads only rows modified since
            // the fingerprint date, not a normal incremental run.
            bool incremental = reconSince != null;

            _logger.LogInformation(
                "Syncing sales orders (fullSync: {FullSync}{Mode})",
                fullSync,
                incremental ? $", incremental since {reconSince:yyyy-MM-dd HH:mm:ss}" : "");

            // A full sync passes reconSince, which is null for a plain full read. A normal run
            // passes the last sync time, so fullSync=false ignores reconSince entirely.
            DateTime? since = fullSync ? reconSince : _sentinel?.GetLastSyncTime("sales_orders");
            var orders = MeasureRead("sales_orders", () => _sageService.GetSalesOrders(since));

            if (orders.Count > 0)
            {
                // A plain full sync always uses bulk HTTP. A fingerprint-incremental full sync is
                // treated like a normal run: 120 changed orders go over the socket and 301 go
                // through bulk.
                if ((fullSync && !incremental) || orders.Count > 300)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for sales_orders: {Count} records (threshold=300, fullSync={FullSync})",
                        orders.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("sales_orders", orders, cancellationToken);
                    await _socketService.SendSyncResultAsync("sales_orders", result.Success, orders.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk sales_orders sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            orders.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogInformation("Using WebSocket for sales_orders: {Count} records (below threshold)", orders.Count);
                    await _socketService.SendSyncDataAsync("sales_orders", orders);
                    await _socketService.SendSyncResultAsync("sales_orders", true, orders.Count);
                }
            }
            else
            {
                _logger.LogDebug("No sales order changes to sync");
            }

            if (fullSync)
            {
                // In fingerprint-incremental mode the rows hold only changed orders, so the full
                // key set comes from the separate GetSalesOrderKeys query; a plain full sync takes
                // keys from the rows it read, with blanks removed.
                var orderNumbers = incremental
                    ? _sageService.GetSalesOrderKeys()
                    : orders.Select(r => r.SageOrderNumber).Where(k => !string.IsNullOrEmpty(k)).ToList();

                // Unlike products, this step runs even when no orders were read, since the
                // incremental key query is independent of the rows. An empty key list is never
                // sent.
                if (orderNumbers.Count > 0)
                {
                    await SendFullSyncKeysAsync("sales_orders", orderNumbers);
                }
            }

            // Reached after any send that did not return early, including an empty read, so the
            // sentinel advances in every mode.
            _sentinel?.RecordSyncCompleted("sales_orders");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing sales orders");
            await _socketService.SendSyncResultAsync("sales_orders", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Suppliers ───────────────────────────────────────────────────────────

    private async Task<bool> SyncSuppliersAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing suppliers (fullSync: {FullSync})", fullSync);

            DateTime? since = fullSync ? null : _sentinel?.GetLastSyncTime("suppliers");
            var suppliers = MeasureRead("suppliers", () => _sageService.GetSuppliers(since));

            if (suppliers.Count > 0)
            {
                if (fullSync || suppliers.Count > 500)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for suppliers: {Count} records (threshold=500, fullSync={FullSync})",
                        suppliers.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("suppliers", suppliers, cancellationToken);
                    await _socketService.SendSyncResultAsync("suppliers", result.Success, suppliers.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk suppliers sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            suppliers.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug("Using WebSocket for suppliers: {Count} records (below threshold)", suppliers.Count);
                    await _socketService.SendSyncDataAsync("suppliers", suppliers);
                    await _socketService.SendSyncResultAsync("suppliers", true, suppliers.Count);
                }

                if (fullSync)
                {
                    var accountRefs = suppliers.Select(r => r.SageAccountRef).Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("suppliers", accountRefs);
                }
            }
            else
            {
                _logger.LogDebug("No supplier changes to sync");
            }

            _sentinel?.RecordSyncCompleted("suppliers");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing suppliers");
            await _socketService.SendSyncResultAsync("suppliers", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Custom alerts ───────────────────────────────────────────────────────

    // Sends every custom alert of the requested kind ("product" or account) over the socket.
    private async Task<bool> SyncCustomAlertsAsync(string target, CancellationToken cancellationToken)
    {
        // Built before the try so the catch block can report the failure under the same sync type
        // as the success path.
        string syncType = "custom_alerts_" + target;
        try
        {
            _logger.LogInformation("Syncing custom alerts (target: {Target})", target);

            // Type 2 is kept when target is "product" and type 0 for every other target value, so
            // any target that is not "product" gets the same filter.
            int wantedType = target == "product" ? 2 : 0;
            // GetCustomAlerts is read in full on each call and filtered in memory; there is no
            // since window and no sentinel for alerts.
            var alerts = _sageService.GetCustomAlerts().Where(a => a.Type == wantedType).ToList();

            // Alerts always go over the socket with no size threshold, and an empty list is still
            // sent and reported as a success with a count of zero.
            await _socketService.SendSyncDataAsync(syncType, alerts);
            await _socketService.SendSyncResultAsync(syncType, true, alerts.Count);

            _logger.LogInformation("Sent {Count} {Target} custom alerts to web", alerts.Count, target);
            // No sentinel is recorded here, so repeated calls resend the same alerts.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sync custom alerts ({Target})", target);
            await _socketService.SendSyncResultAsync(syncType, false, 0, ex.Message);
            return false;
        }
    }

    // ─── Customers ───────────────────────────────────────────────────────────

    // Syncs customers using the sentinel for incremental reads. WebSocket path is used for
    // small result sets; bulk HTTP for full syncs.
    private async Task<bool> SyncCustomersAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing customers (fullSync: {FullSync})", fullSync);

            DateTime? since = fullSync ? null : _sentinel?.GetLastSyncTime("customers");
            // The read is timed and labelled "customers" by MeasureRead, the same key used for the
            // sentinel and the socket messages.
            var customers = MeasureRead("customers", () => _sageService.GetCustomers(since));

            if (customers.Count > 0)
            {
                // The threshold is strict: 500 customers in an incremental run use the socket, and
                // 501 use bulk HTTP.
                if (fullSync || customers.Count > 500)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for customers: {Count} records (threshold=500, fullSync={FullSync})",
                        customers.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("customers", customers, cancellationToken);
                    await _socketService.SendSyncResultAsync("customers", result.Success, customers.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    // A failed bulk send returns before the reconciliation step, so no account
                    // refs are sent for a customer list the web did not fully receive.
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk customers sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            customers.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogDebug("Using WebSocket for customers: {Count} records (below threshold)", customers.Count);
                    await _socketService.SendSyncDataAsync("customers", customers);
                    await _socketService.SendSyncResultAsync("customers", true, customers.Count);
                }

                // A full sync rebuilds the whole customer list, so it doubles as the reconciliation:
                // send the current account refs and let the web prune the ones that no longer exist.
                if (fullSync)
                {
                    // Blank account refs are filtered out. An empty full read skips this block, so
                    // no prune list is sent in that case.
                    var accountRefs = customers.Select(c => c.SageAccountRef).Where(k => !string.IsNullOrEmpty(k)).ToList();
                    await SendFullSyncKeysAsync("customers", accountRefs);
                }
            }
            else
            {
                _logger.LogDebug("No customer changes to sync");
            }

            // Advanced after a successful send or an empty read, never after a failed bulk send or
            // an exception.
            _sentinel?.RecordSyncCompleted("customers");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing customers");
            await _socketService.SendSyncResultAsync("customers", false, 0, ex.Message);
            return false;
        }
    }

    // ─── Invoices ────────────────────────────────────────────────────────────

    // Syncs invoices using the sentinel for incremental reads. WebSocket path is used for
    // small result sets; bulk HTTP for full syncs.
    private async Task<bool> SyncInvoicesAsync(bool fullSync, CancellationToken cancellationToken, bool reconIncremental = false)
    {
        try
        {
            // As with sales orders, a fingerprint date is looked up only when fullSync and
            // reconIncremental are both set; a null date turns the run into a plain full read of
            // every invoice.
            DateTime? reconSince = fullSync && reconIncremental
                ? _sentinel?.GetReconFingerprintModifyDate("invoices")
                : null;
            bool incremental = reconSince != null;

            _logger.LogInformation(
                "Syncing invoices (fullSync: {FullSync}{Mode})",
                fullSync,
                incremental ? $", incremental since {reconSince:yyyy-MM-dd HH:mm:ss}" : "");

            // For a fingerprint-incremental full sync this is the fingerprint date, not the last
            // sync time, so the two windows are tracked separately by the sentinel.
            DateTime? since = fullSync ? reconSince : _sentinel?.GetLastSyncTime("invoices");
            var invoices = MeasureRead("invoices", () => _sageService.GetInvoices(since));

            if (invoices.Count > 0)
            {
                // Invoices use a threshold of 200: a fingerprint-incremental full sync with 150
                // changed invoices goes over the socket, and one with 201 goes through bulk HTTP.
                if ((fullSync && !incremental) || invoices.Count > 200)
                {
                    _logger.LogInformation(
                        "Using bulk HTTP for invoices: {Count} records (threshold=200, fullSync={FullSync})",
                        invoices.Count, fullSync);

                    var result = await _bulkSender.SendBulkAsync("invoices", invoices, cancellationToken);
                    await _socketService.SendSyncResultAsync("invoices", result.Success, invoices.Count,
                        result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        // The early return also skips the key list below, so a failed bulk send
                        // never triggers reconciliation.
                        _logger.LogError("Bulk invoices sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            invoices.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    _logger.LogInformation("Using WebSocket for invoices: {Count} records (below threshold)", invoices.Count);
                    await _socketService.SendSyncDataAsync("invoices", invoices);
                    await _socketService.SendSyncResultAsync("invoices", true, invoices.Count);
                }
            }
            else
            {
                _logger.LogDebug("No invoice changes to sync");
            }

            // This block runs whether or not any invoices were read, so a fingerprint-incremental
            // run with no changes still sends the full key set.
            if (fullSync)
            {
                // Incremental runs send only the invoices changed since the sentinel, so build the
                // reconciliation key list from a separate, cheap numbers-only query.
                var invoiceNumbers = incremental
                    ? _sageService.GetInvoiceKeys()
                    : invoices.Select(i => i.SageInvoiceNumber).Where(k => !string.IsNullOrEmpty(k)).ToList();

                // Skipping an empty key list means a run that produced no invoice numbers never
                // sends reconciliation keys.
                if (invoiceNumbers.Count > 0)
                {
                    await SendFullSyncKeysAsync("invoices", invoiceNumbers);
                }
            }

            // Advances the sentinel for "invoices" after both full and incremental runs that got
            // this far.
            _sentinel?.RecordSyncCompleted("invoices");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing invoices");
            // The catch also covers failures in GetInvoiceKeys and SendFullSyncKeysAsync, so an
            // error there marks the whole invoice sync as failed and leaves the sentinel
            // unchanged.
            await _socketService.SendSyncResultAsync("invoices", false, 0, ex.Message);
            return false;
        }
    }
}
