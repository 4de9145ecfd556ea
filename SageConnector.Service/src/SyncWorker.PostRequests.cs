/*
 * Four handlers (invoice, journal, purchase and receipt) each take a posting request, run it
 * against Sage and send the result back to the asker through the socket service. Each one reads
 * the correlation id first and then waits on the shared _journalPostGate, so postings of all four
 * kinds pass through the same gate. Inside the gate it checks a per-kind in-memory map of ids
 * already posted and answers from that map, or calls the Sage service inside a BeginExternalWrite
 * scope and records a successful outcome under its id. An outer finally always tries to send the
 * answer, and the invoice and purchase handlers then refresh reference tables.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service
{
    public partial class SyncWorker : BackgroundService
    {
        /// <summary>
        /// Post an invoice the service was asked for, and answer the asker.
        /// </summary>
        private async void ApplyInvoicePostRequestAsync(PostInvoiceRequest request)
        {
            // A null request gives id 0, and 0 can never be answered: the outer finally only logs
            // it.
            var requestId = request?.RequestId ?? 0;
            var ok = false;
            PostInvoiceOutcome? outcome = null;
            string? error = null;

            try
            {
                try
                {
                    // Returning here skips the gate entirely, so no Release is owed, but the outer
                    // finally still runs. Because this return leaves the method, the
                    // reference-table refresh at the end is also skipped.
                    if (request == null) { error = "Empty invoice request."; return; }

                    // The gate is taken before the duplicate check, so check, post and record
                    // happen as one step. Two deliveries of the same id cannot both miss the map
                    // and post twice.
                    await _journalPostGate.WaitAsync();
                    try
                    {
                        // A request whose answer was lost can be asked again. Only through
                        // this instance of the connector — after a service restart a new
                        // instance does not know what the previous one made, and nothing can.
                        lock (_postedInvoices)
                        {
                            // Example: request 42 was posted earlier and its outcome stored, so a
                            // resend of 42 returns that outcome without calling Sage. Ids of 0 or
                            // less are never looked up or stored, so they get no such protection.
                            if (requestId > 0 && _postedInvoices.TryGetValue(requestId, out var already))
                            {
                                _logger.LogWarning("Invoice request {RequestId} was already made by this connector as {Inv} — answering again, NOT making it twice",
                                    requestId, already.InvoiceNumber);
                                ok = true;
                                outcome = already;
                                // This return runs the gate Release and then the answer-sending
                                // finally. It leaves the method, so the reference tables are not
                                // refreshed again for a repeat.
                                return;
                            }
                        }

                        // Sage writes later; say that the data is about to move.
                        using (var guard = _writeService.BeginExternalWrite())
                        {
                            // The using disposes the write scope when the block is left, including
                            // when PostSalesInvoice throws.
                            ok = _sageService.PostSalesInvoice(request, out var made, out var sageError);
                            outcome = made;
                            // Error text comes first from Sage's own out message if it is not
                            // blank, then from LastError, then from the fixed wording.
                            error = ok ? null : !string.IsNullOrWhiteSpace(sageError) ? sageError
                                         : (_sageService.LastError ?? "Sage did not make the invoice.");
                        }

                        // Only successes with a positive id and an outcome are remembered, so a
                        // failed request can be sent again and retried.
                        if (ok && requestId > 0 && outcome != null)
                        {
                            lock (_postedInvoices)
                            {
                                _postedInvoices[requestId] = outcome;
                            }
                        }
                    }
                    finally
                    {
                        // The Release is reached on every path after WaitAsync returned, including
                        // the duplicate return and exceptions.
                        _journalPostGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    // The exception message becomes the error sent back, and the caught exception
                    // does not escape this async void method.
                    ok = false; error = ex.Message;
                    _logger.LogError(ex, "Error making invoice for request {RequestId}", requestId);
                }
            }
            finally
            {
                try
                {
                    // The answer is sent after the gate has been released, so a slow send does not
                    // hold up the next posting.
                    if (requestId > 0)
                        await _socketService.SendInvoicePostResultAsync(requestId, ok, outcome, error);
                    else
                        _logger.LogError("Invoice request had no request_id — cannot answer it (ok={Ok}, error={Error})", ok, error);
                }
                catch (Exception ex)
                {
                    // If sending fails, Sage may already hold the invoice while the asker never
                    // learns it. The log carries the invoice number so it can be matched by hand.
                    _logger.LogError(ex, "Could not report invoice request {RequestId} (ok={Ok}, invoice={Inv}) — check Sage by hand",
                        requestId, ok, outcome?.InvoiceNumber);
                }
            }

            // The answer is on its way; the listing of what can be made is for after.
            if (outcome != null && outcome.InvoiceNumber > 0)
            {
                // This is reached only when the method did not return early, and only for a
                // positive invoice number. Each refresh swallows its own failure, so the second
                // refresh still runs when the first one throws.
                try { await SyncEnquiryReferenceTablesAsync(CancellationToken.None, onlyType: "invoice_line_texts"); } catch { /* next poll */ }

                // The general posting table must follow the sales invoice too.
                try { await SyncEnquiryReferenceTablesAsync(CancellationToken.None, onlyType: "invoice_postings"); } catch { /* next poll */ }
            }
        }
        /// <summary>
        /// Post a journal entry the service was asked for, and answer the asker.
        /// </summary>
        private async void ApplyJournalPostRequestAsync(PostJournalRequest request)
        {
            // pushId is this handler's correlation id; 0 means the push cannot be answered or
            // deduplicated.
            var pushId = request?.PushId ?? 0;
            bool success = false;
            // tran stays 0 unless Sage or the map supplies a transaction number.
            long tran = 0;
            string? error = null;

            try
            {
                try
                {
                    if (request == null) { error = "Empty journal request."; return; }

                    await _journalPostGate.WaitAsync();
                    try
                    {
                        // A push whose answer was lost can be asked again. Only through this
                        // instance of the connector — after a service restart a new instance
                        // does not know what the previous one posted, and nothing can.
                        lock (_postedJournals)
                        {
                            // A repeat push is answered with the stored transaction number and
                            // success, without posting again.
                            if (pushId > 0 && _postedJournals.TryGetValue(pushId, out var already))
                            {
                                _logger.LogWarning("Journal push {PushId} was already posted by this connector as transaction {Tran} — answering again, NOT posting it twice",
                                    pushId, already);
                                success = true; tran = already;
                                return;
                            }
                        }

                        // The connected flag only produces a warning and never stops the post.
                        if (!_status.IsSageConnected)
                            _logger.LogWarning("Journal push {PushId}: Sage is not marked connected — attempting anyway", pushId);

                        // Sage writes later; say so while the write is actually happening.
                        using (var guard = _writeService.BeginExternalWrite())
                        {
                            // tran is filled by PostJournal's out parameter and is sent back even
                            // when the post fails.
                            success = _sageService.PostJournal(request, out tran, out var sageError);
                            error = success ? null : !string.IsNullOrWhiteSpace(sageError) ? sageError
                                  : (_sageService.LastError ?? "Sage did not accept the journal.");
                        }

                        // The transaction number is stored whatever its value, as long as the post
                        // succeeded and pushId is positive.
                        if (success && pushId > 0)
                        {
                            lock (_postedJournals)
                            {
                                _postedJournals[pushId] = tran;
                            }
                        }
                    }
                    finally
                    {
                        _journalPostGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    // success is forced false so the answer reports the failure with the exception
                    // text.
                    success = false; error = ex.Message;
                    _logger.LogError(ex, "Error posting journal for push {PushId}", pushId);
                }
            }
            finally
            {
                try
                {
                    // A non-positive pushId, including one from a null request, is logged instead
                    // of answered.
                    if (pushId > 0)
                        await _socketService.SendJournalPostResultAsync(pushId, success, tran, error);
                    else
                        _logger.LogError("Journal request had no push_id — cannot answer it (ok={Ok}, error={Error})", success, error);
                }
                catch (Exception ex)
                {
                    // The log records the transaction number so a journal that reached Sage but
                    // was never reported can be traced.
                    _logger.LogError(ex, "Could not report journal push {PushId} (ok={Ok}, tran={Tran}) — check Sage by hand",
                        pushId, success, tran);
                }
            }
        }

        /// <summary>
        /// Post a purchase the service was asked for, and answer the asker — so the queue
        /// can mark the item processed and refresh the pending list.
        /// </summary>
        private async void ApplyPurchasePostRequestAsync(PostPurchaseRequest request)
        {
            var requestId = request?.RequestId ?? 0;
            var ok = false;
            PostPurchaseOutcome? outcome = null;
            string? error = null;

            try
            {
                try
                {
                    // As with invoices, this return skips the gate and the later syncs but still
                    // reaches the answering finally.
                    if (request == null) { error = "Empty purchase request."; return; }

                    await _journalPostGate.WaitAsync();
                    try
                    {
                        // A request whose answer was lost can be asked again. Only through
                        // this instance of the connector — after a service restart a new
                        // instance does not know what the previous one posted, and nothing can.
                        lock (_postedPurchases)
                        {
                            // A repeat request returns the stored outcome, including its
                            // DocumentTran, without a second post.
                            if (requestId > 0 && _postedPurchases.TryGetValue(requestId, out var already))
                            {
                                _logger.LogWarning("Purchase request {RequestId} was already posted by this connector as {Doc} — answering again, NOT posting it twice",
                                    requestId, already.DocumentTran);
                                ok = true;
                                outcome = already;
                                return;
                            }
                        }

                        // Sage writes later; say that the data is about to move.
                        using (var guard = _writeService.BeginExternalWrite())
                        {
                            // outcome takes whatever PostPurchase returned, even when ok is false,
                            // and the follow-up below reads it.
                            ok = _sageService.PostPurchase(request, out var posted, out var sageError);
                            outcome = posted;
                            error = ok ? null : !string.IsNullOrWhiteSpace(sageError) ? sageError
                                         : (_sageService.LastError ?? "Sage did not accept the purchase.");
                        }

                        // Only successful posts with an outcome are remembered, so failed ones
                        // stay retryable.
                        if (ok && requestId > 0 && outcome != null)
                        {
                            lock (_postedPurchases)
                            {
                                _postedPurchases[requestId] = outcome;
                            }
                        }
                    }
                    finally
                    {
                        _journalPostGate.Release();
                    }
                }
                catch (Exception ex)
                {
                    ok = false; error = ex.Message;
                    _logger.LogError(ex, "Error posting purchase for request {RequestId}", requestId);
                }
            }
            finally
            {
                try
                {
                    if (requestId > 0)
                        await _socketService.SendPurchasePostResultAsync(requestId, ok, outcome, error);
                    else
                        _logger.LogError("Purchase request had no request_id — cannot answer it (ok={Ok}, error={Error})", ok, error);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Could not report purchase request {RequestId} (ok={Ok}, document={Doc}) — check Sage by hand",
                        requestId, ok, outcome?.DocumentTran);
                }
            }

            // The follow-up runs when a document was made or a supplier was created. Because
            // outcome is kept on failure, a reported supplier creation triggers the supplier sync
            // even if the post itself failed.
            if (outcome != null && (outcome.DocumentTran > 0 || outcome.SupplierCreated))
            {
                // If the supplier was new, pull it down now so the next pass finds it.
                if (outcome.SupplierCreated)
                {
                    // The sync is incremental (fullSync false) and has no cancellation, and it
                    // runs after the answer has already been sent.
                    try { await SyncSuppliersAsync(fullSync: false, CancellationToken.None); }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Supplier sync after purchase request {RequestId} failed", requestId);
                    }
                }

                // Pick up the allocation just made.
                try { await SyncEnquiryReferenceTablesAsync(CancellationToken.None, onlyType: "sage_allocations"); }
                catch (Exception ex)
                {
                    // A failure here is only a warning; the allocation will arrive with a later
                    // sync.
                    _logger.LogWarning(ex, "Allocation sync after purchase request {RequestId} failed", requestId);
                }
            }
        }

        /// <summary>
        /// The receiving and putting away the warehouse asked for, and the answer back — so the queue
        /// can mark it received or put away.
        /// </summary>
        private async void ApplyReceiptPostRequestAsync(PostReceiptRequest request)
        {
            // As in the other handlers, a null request leaves requestId at 0, so its result is
            // only logged.
            var requestId = request?.RequestId ?? 0;
            var ok = false;
            PostReceiptOutcome? outcome = null;
            string? error = null;

            try
            {
                try
                {
                    if (request == null) { error = "Empty receipt request."; return; }

                    await _journalPostGate.WaitAsync();
                    try
                    {
                        lock (_postedReceipts)
                        {
                            // A repeat receipt is answered from the map silently, with no warning
                            // logged as in the other handlers.
                            if (requestId > 0 && _postedReceipts.TryGetValue(requestId, out var already))
                            {
                                ok = true; outcome = already; return;
                            }
                        }

                        // Sage is written inside the external-write scope, which is disposed even
                        // if PostReceipt throws.
                        using (var guard = _writeService.BeginExternalWrite())
                        {
                            ok = _sageService.PostReceipt(request, out var posted, out var sageError);
                            outcome = posted;
                            error = ok ? null : !string.IsNullOrWhiteSpace(sageError) ? sageError
                                         : (_sageService.LastError ?? "Sage did not accept the receipt.");
                        }

                        if (ok && requestId > 0 && outcome != null)
                        {
                            // Only successes with a positive id and an outcome are stored, so a
                            // failed receipt can be retried.
                            lock (_postedReceipts) { _postedReceipts[requestId] = outcome; }
                        }
                    }
                    finally { _journalPostGate.Release(); }
                }
                catch (Exception ex)
                {
                    // The exception message is what the asker receives as the error.
                    _logger.LogError(ex, "Error posting receipt {RequestId}", requestId);
                    error = ex.Message;
                }
            }
            finally
            {
                try
                {
                    // The outcome goes back only on success. On failure null is sent even if
                    // PostReceipt returned an outcome.
                    if (requestId > 0)
                        await _socketService.SendReceiptPostResultAsync(requestId, ok, ok ? outcome : null, error);
                    else
                        _logger.LogError("Receipt request has no valid request_id; cannot correlate response");
                }
                catch (Exception ex)
                {
                    // The receipt handler has no follow-up sync, so nothing runs after this answer
                    // attempt.
                    _logger.LogError(ex, "Could not report receipt {RequestId}; check Sage", requestId);
                }
            }
        }
    }
}
