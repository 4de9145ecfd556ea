/*
 * Handles three write requests from the relay: amending a sales invoice, creating a sales invoice
 * and creating a sales order, each answering through _socketService. The handlers are async void,
 * so each catches its own exceptions and reports the failure itself. Both create handlers first
 * build a LedgerDateCheck from GetLedgerState(false) and reject dates it refuses. They then run
 * the write inside a line discount scope when _sageService is a SageSdoService, and return any
 * mismatches with a successful result. The amend handler holds _journalPostGate and an external
 * write scope around the Sage call, then refreshes the invoice_line_texts reference table after a
 * success.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// Applies an amendment to an existing sales invoice. The SDO write holds the journal gate.
    /// The result is always answered to the relay when the request carries an id. A successful
    /// amendment then refreshes the invoice line text reference table.
    /// </summary>
    private async void HandleInvoiceAmendRequest(InvoiceAmendRequest request)
    {
        // A null request or a zero id gives 0, and only ids above zero can be answered, so 0 sends
        // the handler down the log-only branch in the finally.
        int requestId = request?.RequestId ?? 0;
        bool ok = false;
        AmendInvoiceOutcome? outcome = null;
        string? error = null;

        try
        {
            try
            {
                if (request == null)
                {
                    // The early return still runs the outer finally, which finds requestId 0 and
                    // logs this error instead of sending it.
                    error = "Empty amendment.";
                    return;
                }

                // The gate is released in the finally below even when AmendSalesInvoice throws, so
                // a failed amendment does not leave it held for later waiters.
                await _journalPostGate.WaitAsync();
                try
                {
                    // The using sits inside the gate's try, so the external write scope is
                    // disposed before the gate is released.
                    using (_writeService.BeginExternalWrite())
                    {
                        ok = _sageService.AmendSalesInvoice(request, out AmendInvoiceOutcome amendOutcome, out string amendMessage);
                        outcome = amendOutcome;
                        // On success the error is cleared to null, and a failure with a blank Sage
                        // message still gets readable text.
                        error = ok ? null : string.IsNullOrWhiteSpace(amendMessage) ? "Sage did not take the amendment." : amendMessage;
                    }
                }
                finally
                {
                    _journalPostGate.Release();
                }
            }
            catch (Exception ex)
            {
                // ok is reset because the exception may come after ok was set to true, for example
                // from disposing the write scope or releasing the gate.
                ok = false;
                error = ex.Message;
                _logger.LogError(ex, "Error amending invoice for request {RequestId}", requestId);
            }
        }
        finally
        {
            // This finally runs on every path, including the null-request return, so any request
            // with a positive id has a result sent.
            try
            {
                if (requestId > 0)
                {
                    await _socketService.SendInvoiceAmendResultAsync(requestId, ok, outcome, error);
                }
                else
                {
                    _logger.LogError("Amendment had no request_id — cannot answer it (ok={Ok}, error={Error})", ok, error);
                }
            }
            catch (Exception ex)
            {
                // A send failure is only logged, because by this point the amendment may already
                // be saved in Sage.
                _logger.LogError(ex, "Could not report amendment {RequestId} (ok={Ok}) — check the invoice in Sage", requestId, ok);
            }
        }

        // The refresh runs only after the result has been sent, and its failure is swallowed so it
        // cannot affect the reported outcome.
        if (ok)
        {
            try
            {
                await SyncEnquiryReferenceTablesAsync(CancellationToken.None, "invoice_line_texts", false);
            }
            catch
            {
                // Best effort: the amendment itself has already been reported.
            }
        }
    }

    /// <summary>
    /// Creates a sales invoice after checking its date against the ledger's closed periods.
    /// </summary>
    private async void HandleCreateInvoiceRequest(CreateInvoiceRequest request)
    {
        // Declared outside the try so the catch can still send the date note when the failure
        // comes after the check was built.
        LedgerDateCheck? dateCheck = null;
        try
        {
            _logger.LogInformation("Processing create invoice request: {RequestId}", request.RequestId);
            if (request.Invoice == null)
            {
                await _socketService.SendWriteResultAsync("create_invoice", request.RequestId, false, null, "Invoice data is required", null, null);
                return;
            }

            dateCheck = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // An unset (default) invoice date is checked as today's date against the ledger state
            // and the request's ClosedTo.
            string? dateError = dateCheck.Check(request.Invoice.InvoiceDate == default ? DateTime.Today : request.Invoice.InvoiceDate, request.ClosedTo);
            if (dateError != null)
            {
                await _socketService.SendWriteResultAsync("create_invoice", request.RequestId, false, null, dateError, null, dateCheck.Note);
                return;
            }

            string? invoiceNumber;
            List<Dictionary<string, object>>? mismatches;
            // The as cast yields null for any other service type, so the scope is null, the using
            // disposes nothing and mismatches stays null.
            using (SageSdoService.LineDiscountScope? discountScope = (_sageService as SageSdoService)?.BeginLineDiscountScope())
            {
                invoiceNumber = _sageService.CreateInvoice(request.Invoice);
                // Mismatches are read before the scope is disposed, while the scope still holds
                // them.
                mismatches = discountScope?.Mismatches;
            }

            if (invoiceNumber != null)
            {
                _logger.LogInformation("Invoice created successfully: {InvoiceNumber}", invoiceNumber);
                await _socketService.SendWriteResultAsync("create_invoice", request.RequestId, true, invoiceNumber, null, mismatches, dateCheck.Note);
            }
            else
            {
                // Sage's LastError explains the failure when present, otherwise a generic message
                // is sent.
                string error = _sageService.LastError ?? "Failed to create invoice";
                _logger.LogWarning("Failed to create invoice: {Error}", error);
                await _socketService.SendWriteResultAsync("create_invoice", request.RequestId, false, null, error, null, dateCheck.Note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing create invoice request: {RequestId}", request.RequestId);
            try
            {
                // dateCheck is null here if the exception came before the ledger state was read,
                // so no note is sent in that case.
                await _socketService.SendWriteResultAsync("create_invoice", request.RequestId, false, null, ex.Message, null, dateCheck?.Note);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report create_invoice failure for request {RequestId}", request.RequestId);
            }
        }
    }

    /// <summary>
    /// Creates a sales order after checking its order date, and its despatch date when given,
    /// against the ledger's closed periods.
    /// </summary>
    private async void HandleCreateSalesOrderRequest(CreateSalesOrderRequest request)
    {
        try
        {
            _logger.LogInformation("Processing create sales order request: {RequestId}", request.RequestId);
            if (request.Order == null)
            {
                await _socketService.SendWriteResultAsync("create_sales_order", request.RequestId, false, null, "Order data is required", null, null);
                return;
            }

            LedgerDateCheck dateCheck = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // As with invoices, an unset order date is checked as today.
            string? dateError = dateCheck.Check(request.Order.OrderDate == default ? DateTime.Today : request.Order.OrderDate, request.ClosedTo);
            // The despatch date is checked only when the order date passed, so at most one date
            // error is reported; an open order date with a despatch date in a closed period
            // returns the despatch error.
            if (dateError == null && request.Order.DespatchDate.HasValue)
            {
                dateError = dateCheck.Check(request.Order.DespatchDate.Value, request.ClosedTo);
            }

            if (dateError != null)
            {
                await _socketService.SendWriteResultAsync("create_sales_order", request.RequestId, false, null, dateError, null, dateCheck.Note);
                return;
            }

            string? orderNumber;
            List<Dictionary<string, object>>? mismatches;
            using (SageSdoService.LineDiscountScope? discountScope = (_sageService as SageSdoService)?.BeginLineDiscountScope())
            {
                orderNumber = _sageService.CreateSalesOrder(request.Order);
                mismatches = discountScope?.Mismatches;
            }

            if (orderNumber != null)
            {
                _logger.LogInformation("Sales order created successfully: {OrderNumber}", orderNumber);
                await _socketService.SendWriteResultAsync("create_sales_order", request.RequestId, true, orderNumber, null, mismatches, dateCheck.Note);
            }
            else
            {
                string error = _sageService.LastError ?? "Failed to create sales order";
                _logger.LogWarning("Failed to create sales order: {Error}", error);
                await _socketService.SendWriteResultAsync("create_sales_order", request.RequestId, false, null, error, null, dateCheck.Note);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing create sales order request: {RequestId}", request.RequestId);
            try
            {
                // No date note is sent here because dateCheck is declared inside the try and is
                // out of scope in the catch.
                await _socketService.SendWriteResultAsync("create_sales_order", request.RequestId, false, null, ex.Message, null, null);
            }
            catch (Exception sendEx)
            {
                _logger.LogError(sendEx, "Could not report create_sales_order failure for request {RequestId}", request.RequestId);
            }
        }
    }
}
