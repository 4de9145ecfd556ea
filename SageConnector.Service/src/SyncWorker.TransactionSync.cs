using System.Collections.Generic;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

/// <summary>
/// Background worker that polls Sage 50 and syncs data to Socket.IO
/// </summary>
public partial class SyncWorker : BackgroundService
{
    /// <summary>
    /// Syncs transactions: a full read or an incremental read (by TRAN_NUMBER and
    /// modify date), then a bulk HTTP or socket send. The sentinel only advances
    /// after the whole pipeline succeeded.
    /// </summary>
    private async Task<bool> SyncTransactionsAsync(bool fullSync, CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Syncing transactions (fullSync: {FullSync})", fullSync);

            // Taken before the read and saved as the watermark time at the end, so the next
            // incremental window starts no later than this read began.
            var readStart = DateTime.UtcNow;
            // Snapshot of LastError before any read. The failure checks get this snapshot, and it
            // is refreshed before the retry so the retry is judged on its own.
            var readError = _sageService.LastError;
            List<SageTransaction> transactions;
            if (fullSync)
            {
                transactions = MeasureRead("transactions",
                    () => _sageService.GetTransactions());
            }
            else
            {
                // Normal tick: incremental read.
                var (above, since) = _sentinel?.GetIncrementalWatermark("transactions") ?? (null, null);

                if (above == null && since == null)
                {
                    // No usable incremental watermark — enumerate everything from
                    // DateTime.MinValue. Establishes the baseline.
                    transactions = MeasureRead("transactions",
                        () => _sageService.GetTransactions(DateTime.MinValue));
                }
                else
                {
                    // TRAN_NUMBER watermark is the incremental cursor; also pad by
                    // modify date. DateTimeModified is UK local time, so convert UTC → UK first.
                    var sinceUtc = since ?? readStart.AddDays(-1);
                    // With only a TRAN_NUMBER watermark, the date falls back to one day before
                    // readStart. The 5-minute pad widens the window. For example, 12:00 UTC during
                    // UK summer time is 13:00 UK, so the query starts at 12:55.
                    var sinceUk = SyncSchedule.UtcToUkLocal(sinceUtc).AddMinutes(-5);
                    _logger.LogInformation(
                        "Transactions incremental: modified since {Since:yyyy-MM-dd HH:mm:ss} (UK) or TRAN_NUMBER above {Above}",
                        sinceUk, above?.ToString() ?? "(none yet)");
                    transactions = MeasureRead("transactions",
                        () => _sageService.GetTransactions(sinceUk, above));

                    // If the read with the TRAN_NUMBER cursor failed, retry with the
                    // modify-date query only.
                    if (above != null && TransactionsReadFailed(readError))
                    {
                        // Logs the first attempt's error before the snapshot is replaced for the
                        // retry.
                        _logger.LogWarning(
                            "Transactions incremental read with TRAN_NUMBER failed ({Error}); retrying by modify date only",
                            _sageService.LastError);
                        readError = _sageService.LastError;
                        transactions = MeasureRead("transactions",
                            () => _sageService.GetTransactions(sinceUk));
                    }
                }
            }

            // On a failed read nothing is sent and the watermark stays, even if some rows came
            // back.
            if (TransactionsReadFailed(readError))
            {
                var readReason = _sageService.LastError;
                _logger.LogError(
                    "Transactions read failed ({Count} row(s) came back): nothing sent, read position kept, will retry: {Error}",
                    transactions.Count, readReason);
                await _socketService.SendSyncResultAsync("transactions", success: false, recordCount: 0, error: readReason);
                return false;
            }

            // An empty read still falls through and advances the watermark.
            if (transactions.Count > 0)
            {
                // A full sync always goes bulk. Otherwise 201 rows go bulk and 200 go over the
                // socket.
                if (fullSync || transactions.Count > 200)
                {
                    // Use bulk HTTP for full sync or large volumes (faster, no socket timeout issues)
                    _logger.LogInformation("Using bulk HTTP for transactions: {Count} records (threshold=200, fullSync={FullSync})",
                        transactions.Count, fullSync);
                    var result = await _bulkSender.SendBulkAsync("transactions", transactions, cancellationToken);
                    // The result is reported to the remote side before the failure check, so a
                    // failed send is reported too.
                    await _socketService.SendSyncResultAsync("transactions", result.Success, transactions.Count,
                        error: result.Success ? null : string.Join("; ", result.Errors));
                    if (!result.Success)
                    {
                        _logger.LogError("Bulk transactions sync FAILED ({Count} records) — sentinel NOT advanced, will retry: {Errors}",
                            transactions.Count, string.Join("; ", result.Errors));
                        return false;
                    }
                }
                else
                {
                    // Use Socket.IO for small deltas
                    _logger.LogInformation("Using WebSocket for transactions: {Count} records (below threshold)", transactions.Count);
                    await _socketService.SendSyncDataAsync("transactions", transactions);
                    await _socketService.SendSyncResultAsync("transactions", success: true, recordCount: transactions.Count);
                }

                // A successful full enumeration reports the whole key set.
                if (fullSync)
                {
                    // Reported as the raw join-key value (TransactionNumber.ToString()).
                    var reportedKeys = transactions
                        .Select(r => r.TransactionNumber.ToString())
                        .Where(k => !string.IsNullOrEmpty(k))
                        .ToList();
                    // Keys are only reported when the full read returned rows. An empty full sync
                    // sends no key set.
                    await SendFullSyncKeysAsync("transactions", reportedKeys);
                }
            }
            else
            {
                _logger.LogDebug("No transaction changes to sync");
            }

            // Only after the whole pipeline succeeded (an early return above skipped it).
            _sentinel?.RecordSyncCompleted("transactions");
            // Max is only taken on a non-empty list. With no rows the number is null, and only the
            // time moves forward.
            _sentinel?.RecordIncrementalWatermark("transactions", readStart,
                transactions.Count > 0 ? transactions.Max(t => t.TransactionNumber) : null);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing transactions");
            // Any exception returns false before the sentinel calls, so the read position is kept.
            await _socketService.SendSyncResultAsync("transactions", success: false, recordCount: 0, error: ex.Message);
            return false;
        }
    }
}
