/*
 * Carries out three kinds of Portal write requests against Sage: creating or deleting a nominal
 * code, running an allocation, and posting a bank entry. Each handler waits on the shared
 * _journalPostGate and opens a _writeService.BeginExternalWrite scope around the Sage call,
 * releasing the gate in a finally block. The result always goes back through _socketService from
 * an outer finally, or is logged when the request has no id above zero. The nominal and bank
 * handlers remember ids they completed, so a repeated request is answered without writing to Sage
 * again. After a successful nominal change or allocation, the affected Portal tables are resynced.
 */
using System;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// Creates or deletes a nominal code in Sage and answers the Portal.
    /// </summary>
    private async void ProcessNominalWriteAsync(NominalWriteRequest request)
    {
        // A null request gives id 0, and any id of 0 or below means no reply can be sent, which
        // the outer finally checks.
        var requestId = request?.RequestId ?? 0;
        var done = false;
        // Stays null on success; otherwise this is the message sent back to the Portal.
        string? writeError = null;
        try
        {
            if (request == null)
            {
                writeError = "Empty nominal code request.";
                // This return still runs the outer finally, which only logs because the id here is
                // 0.
                return;
            }

            // The matching Release sits in the inner finally, so the gate is freed on the repeat
            // return below and on any exception from the Sage call.
            await _journalPostGate.WaitAsync();
            try
            {
                // A request id we have already carried out must answer again without
                // touching Sage: the answer may have been lost with a dropped
                // connection, and doing it again would change Sage a second time.
                lock (_doneNominalWrites)
                {
                    // Ids of 0 or below are never recorded or matched, so such requests are always
                    // carried out.
                    if (requestId > 0 && _doneNominalWrites.Contains(requestId))
                    {
                        _logger.LogWarning("Nominal code request {RequestId} was already carried out by this connector — answering again, NOT doing it twice", requestId);
                        done = true;
                        // Returning from inside the try runs the gate release and then the reply
                        // with done true, but skips the resync after the finally blocks.
                        return;
                    }
                }

                // The write scope is disposed when this block ends, before the id is recorded as
                // done.
                using (var writing = _writeService.BeginExternalWrite())
                {
                    string? errOut = null;
                    // The action is trimmed and lower-cased, so " Create " matches "create"; a
                    // null action becomes "" and falls to the default case.
                    switch ((request.Action ?? "").Trim().ToLowerInvariant())
                    {
                        case "create":
                            done = _sageService.CreateNominalAccount(request.NominalCode, request.Name, request.BankType, out errOut);
                            break;
                        case "delete":
                            done = _sageService.DeleteNominalAccount(request.NominalCode, out errOut);
                            break;
                        default:
                            done = false;
                            errOut = "Unknown nominal code action '" + request.Action + "'. Nothing was changed.";
                            break;
                    }
                    // Message priority is errOut, then LastError, then fixed text. For example, a
                    // failed delete with errOut "" and LastError null reports "Sage did not accept
                    // the change."
                    writeError = !done ? (!string.IsNullOrWhiteSpace(errOut) ? errOut : _sageService.LastError ?? "Sage did not accept the change.") : null;
                }

                // Only successful requests are recorded, so a failed request can be sent again and
                // will reach Sage again.
                if (done && requestId > 0)
                {
                    lock (_doneNominalWrites)
                    {
                        _doneNominalWrites.Add(requestId);
                    }
                }
            }
            finally { _journalPostGate.Release(); }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the gate wait, is reported as a failure carrying
            // the exception message.
            done = false;
            writeError = ex.Message;
            _logger.LogError(ex, "Error carrying out nominal code request {RequestId}", requestId);
        }
        finally
        {
            try
            {
                if (requestId > 0)
                {
                    // Runs whether the write succeeded, failed, was a repeat or threw.
                    await _socketService.SendNominalWriteResultAsync(requestId, done, writeError);
                }
                else
                {
                    // Without this the Portal's request sits in "queued"
                    // until it times out, with nothing logged here to explain it.
                    _logger.LogError("Nominal code request had no request_id — cannot answer it (ok={Ok}, error={Error})", done, writeError);
                }
            }
            catch (Exception replyEx)
            {
                // A failed reply is only logged; the outcome is not retried, so the Portal may
                // never learn of a change already made.
                _logger.LogError(replyEx, "Could not report nominal code request {RequestId} (ok={Ok}) — check Sage by hand", requestId, done);
            }
        }

        // Resyncs happen only after a successful change, and only once the reply has been
        // attempted.
        if (!done)
            return;

        try
        {
            // Failures here are only logged, because the Portal has already been answered.
            await SyncNominalAccountsAsync(true, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Nominal sync after request {RequestId} failed", requestId);
        }

        // The bank list is refreshed only when the request carried a BankType.
        if (string.IsNullOrWhiteSpace(request?.BankType))
            return;

        try
        {
            await SyncEnquiryReferenceTablesAsync(CancellationToken.None, "sage_banks", true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Bank list sync after request {RequestId} failed", requestId);
        }
    }

    /// <summary>
    /// Runs a Sage allocation job and answers the Portal.
    /// </summary>
    private async void ProcessPostAllocationAsync(PostAllocationRequest request)
    {
        // Follows the same pattern as the nominal handler, but keeps no record of finished ids, so
        // a repeated allocation request is sent to Sage again.
        var requestId = request?.RequestId ?? 0;
        var posted = false;
        PostAllocationOutcome? outcome = null;
        string? postError = null;
        try
        {
            if (request == null)
            {
                postError = "Empty allocation request.";
                return;
            }

            await _journalPostGate.WaitAsync();
            try
            {
                using var writing = _writeService.BeginExternalWrite();
                // The outcome is kept even when posting fails, and it is sent back with the error.
                posted = _sageService.PostAllocation(request, out var outcomeOut, out var errOut);
                outcome = outcomeOut;
                // Uses the same error priority as the nominal handler: errOut, then LastError,
                // then fixed text.
                postError = !posted ? (!string.IsNullOrWhiteSpace(errOut) ? errOut : _sageService.LastError ?? "Sage did not allocate them.") : null;
            }
            finally { _journalPostGate.Release(); }
        }
        catch (Exception ex)
        {
            posted = false;
            postError = ex.Message;
            _logger.LogError(ex, "Error allocating for request {RequestId}", requestId);
        }
        finally
        {
            try
            {
                // Here the outcome is passed on as it is, including on failure.
                if (requestId > 0)
                    await _socketService.SendAllocationPostResultAsync(requestId, posted, outcome, postError);
                else
                    _logger.LogError("Allocation request had no request_id — cannot answer it (ok={Ok}, error={Error})", posted, postError);
            }
            catch (Exception replyEx)
            {
                _logger.LogError(replyEx, "Could not report allocation request {RequestId} (ok={Ok}) — check Sage by hand",
                    requestId, posted);
            }
        }

        if (posted)
        {
            try
            {
                // Only the allocations table is refreshed; its failure is logged without changing
                // the reply already sent.
                await SyncEnquiryReferenceTablesAsync(CancellationToken.None, "sage_allocations", false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Allocation sync after request {RequestId} failed", requestId);
            }
        }
    }

    /// <summary>
    /// Posts one bank entry to Sage and answers the Portal; completed ids map to their outcome so a
    /// repeat gets the same transaction details back.
    /// </summary>
    private async void ProcessPostBankAsync(PostBankRequest request)
    {
        var requestId = request?.RequestId ?? 0;
        var posted = false;
        PostBankOutcome? outcome = null;
        string? postError = null;
        try
        {
            if (request == null)
            {
                postError = "Empty bank entry request.";
                return;
            }

            await _journalPostGate.WaitAsync();
            try
            {
                // A request id we have already carried out must answer again without
                // touching Sage: the answer may have been lost with a dropped
                // connection, and doing it again would create a second transaction.
                lock (_postedBankEntries)
                {
                    // The stored outcome is reused, so the repeated reply carries the same
                    // FirstTran as the original posting.
                    if (requestId > 0 && _postedBankEntries.TryGetValue(requestId, out var alreadyDone))
                    {
                        _logger.LogWarning("Bank entry request {RequestId} was already posted by this connector as transaction {Tran} — answering again, NOT posting it twice", requestId, alreadyDone.FirstTran);
                        posted = true;
                        outcome = alreadyDone;
                        return;
                    }
                }

                // A disconnected status only produces a warning; the post is still attempted and
                // any failure comes from the Sage call itself.
                if (!_status.IsSageConnected)
                {
                    _logger.LogWarning("Bank entry request {RequestId}: Sage is not marked connected — attempting anyway", requestId);
                }

                using (var writing = _writeService.BeginExternalWrite())
                {
                    posted = _sageService.PostBankEntry(request, out var outcomeOut, out var errOut);
                    outcome = outcomeOut;
                    postError = !posted ? (!string.IsNullOrWhiteSpace(errOut) ? errOut : _sageService.LastError ?? "Sage did not accept the bank entry.") : null;
                }

                // An id is remembered only when there is an outcome to replay; a success with a
                // null outcome can be posted again.
                if (posted && requestId > 0 && outcome != null)
                {
                    lock (_postedBankEntries)
                    {
                        _postedBankEntries[requestId] = outcome;
                    }
                }
            }
            finally { _journalPostGate.Release(); }
        }
        catch (Exception ex)
        {
            posted = false;
            postError = ex.Message;
            _logger.LogError(ex, "Error posting bank entry for request {RequestId}", requestId);
        }
        finally
        {
            try
            {
                if (requestId > 0)
                {
                    // The outcome is sent only on success; on failure the Portal receives null
                    // with the error text.
                    await _socketService.SendBankPostResultAsync(
                        requestId,
                        posted,
                        posted ? outcome : null,
                        postError);
                }
                else
                {
                    // Without this the Portal's sage_post_queue row sits in "queued"
                    // until it times out, with nothing logged here to explain it.
                    _logger.LogError("Bank entry request had no request_id — cannot answer it (ok={Ok}, error={Error})", posted, postError);
                }
            }
            catch (Exception replyEx)
            {
                // If the answer did not go out, the bank entry may be in Sage
                // with the Portal told nothing at all.
                _logger.LogError(replyEx, "Could not report bank entry request {RequestId} (ok={Ok}, tran={Tran}) — check Sage by hand",
                    requestId, posted, outcome?.FirstTran);
            }
        }
    }
}
