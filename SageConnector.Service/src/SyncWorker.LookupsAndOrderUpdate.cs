/*
 * Handles three kinds of request coming from the socket service: reading the next invoice number
 * from Sage, checking whether a stock code exists, and updating an existing sales order. Each
 * handler is async void, so it catches its own exceptions and always tries to send a result back
 * through _socketService, even after a failure. The invoice-number read holds _journalPostGate
 * only while Sage is read. The order update validates its dates with LedgerDateCheck before
 * writing. It then collects line-discount mismatches when the service is a SageSdoService.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

/// <summary>
/// Main background worker that handles the sync operations.
/// </summary>
public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// Reads the next invoice number from Sage under the journal gate and reports it back.
    /// </summary>
    private async void OnNextInvoiceNumberRequest(int requestId)
    {
        // These defaults mean that a failure in the gate wait or the read still reports success
        // false to the requester from the outer finally.
        var success = false;
        NextInvoiceNumberOutcome? outcome = null;
        string? error = null;

        try
        {
            try
            {
                // The wait sits outside the inner try, so a failed wait never releases a gate slot
                // it did not take.
                await _journalPostGate.WaitAsync();
                try
                {
                    success = _sageService.ReadNextInvoiceNumber(out outcome, out var readError);
                    // Any error text from the read is kept only when the read fails.
                    error = success ? null : readError;
                }
                finally
                {
                    _journalPostGate.Release();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.LogError(ex, "Error reading next invoice number");
            }
        }
        finally
        {
            // Reporting from a finally gives the requester an answer on every path. The send has
            // its own catch because an exception escaping an async void method cannot be observed
            // by any caller.
            try
            {
                await _socketService.SendNextInvoiceNumberResultAsync(requestId, success, outcome, error);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not report next invoice number request {RequestId}", requestId);
            }
        }
    }

    /// <summary>
    /// Checks whether a stock code exists in Sage and reports the result.
    /// </summary>
    private async void OnCheckStockCodeRequest(StockCodeCheckRequest request)
    {
        try
        {
            var exists = _sageService.ProductExists(request.Code, out var error);
            await _socketService.SendStockCodeCheckResultAsync(request, exists, error);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Stock-code check failed for {Code}", request.Code);
            try
            {
                // After an exception, the result is sent again as not found, carrying the
                // exception message, so the requester is not left waiting.
                await _socketService.SendStockCodeCheckResultAsync(request, false, ex.Message);
            }
            catch (Exception sendEx)
            {
                _logger.LogDebug("Could not send the stock-code check result: {Message}", sendEx.Message);
            }
        }
    }

    /// <summary>
    /// Updates an existing sales order in Sage after checking its dates against the ledger.
    /// </summary>
    private async void OnUpdateSalesOrderRequest(CreateSalesOrderRequest request)
    {
        try
        {
            _logger.LogInformation("Processing update sales order request: {RequestId}", request.RequestId);

            if (request.Order == null)
            {
                await _socketService.SendWriteResultAsync("update_sales_order", request.RequestId, false, null,
                    "Order data is required", null, null);
                return;
            }

            var dateCheck = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // An unset OrderDate (default DateTime) is checked as today. The despatch date is
            // checked only when the order date passes, so the first date error found is the one
            // reported.
            var dateError = dateCheck.Check(
                request.Order.OrderDate == default ? DateTime.Today : request.Order.OrderDate,
                request.ClosedTo);
            if (dateError == null && request.Order.DespatchDate.HasValue)
                dateError = dateCheck.Check(request.Order.DespatchDate.Value, request.ClosedTo);

            if (dateError != null)
            {
                await _socketService.SendWriteResultAsync("update_sales_order", request.RequestId, false, null,
                    dateError, null, dateCheck.Note);
                return;
            }

            bool updated;
            List<Dictionary<string, object>>? mismatches;
            // The scope exists only for SageSdoService. For any other service it is null, the
            // using block does nothing, and mismatches stays null.
            using (var discountScope = (_sageService as SageSdoService)?.BeginLineDiscountScope())
            {
                updated = _sageService.UpdateSalesOrderFull(request.Order);
                // Mismatches are read inside the block, before the scope is disposed.
                mismatches = discountScope?.Mismatches;
            }

            if (updated)
            {
                _logger.LogInformation("Sales order updated successfully: {OrderNumber}", request.Order.SageOrderNumber);
                await _socketService.SendWriteResultAsync("update_sales_order", request.RequestId, true,
                    request.Order.SageOrderNumber, null, mismatches, dateCheck.Note);
            }
            else
            {
                // If the service gives no LastError, a generic message is reported instead.
                var error = _sageService.LastError ?? "Failed to update sales order";
                _logger.LogWarning("Failed to update sales order: {Error}", error);
                await _socketService.SendWriteResultAsync("update_sales_order", request.RequestId, false, null,
                    error, null, dateCheck.Note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing update sales order request: {RequestId}", request.RequestId);
            try
            {
                // No date note is sent here, because the exception may have been thrown before the
                // date check ran.
                await _socketService.SendWriteResultAsync("update_sales_order", request.RequestId, false, null,
                    ex.Message, null, null);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report update_sales_order failure for request {RequestId}", request.RequestId);
            }
        }
    }
}
