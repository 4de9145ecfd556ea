using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    /// <summary>The state one reconciliation pass carries from one sync type to the next.</summary>
    private sealed class ReconPass
    {
        public bool CutShort;
        public ReconCoverage? Coverage;
        public bool FullSync;
        public bool UseFingerprinting;
        public int Skipped;
        public int Synced;
    }

    /// <summary>
    /// Returns true when the type was synced or deliberately passed over (filtered, scratch,
    /// refused, gated, already in flight), and false only when a read, the bulk send or the refusal
    /// path fails, or an exception is thrown.
    /// </summary>
    private async Task<bool> SyncTypeAsync<T>(
        string? onlyType, string syncType, Func<List<T>> getter, CancellationToken cancellationToken)
    {
        if (onlyType != null
            && !string.Equals(onlyType, syncType, StringComparison.OrdinalIgnoreCase))
        {
            return true; // filtered out - neither a sync nor a failure
        }

        // Report scratch types are left out of a full sync (SageReportScratch.SyncTypes) and
        // read only on request: Sage leaves a lock file in ACCDATA until this process exits.
        if (SageReportScratch.SyncTypes.Contains(syncType))
        {
            // A null onlyType means a full sync, which never reads scratch types.
            if (onlyType == null)
            {
                return true;
            }
            _logger.LogInformation(
                "Reading {Type} on request; Sage leaves an empty .S50 in ACCDATA until this process exits, and the next startup sweep removes it",
                syncType);
        }

        // Types this server has refused are skipped until their retry comes due.
        var decision = RefusedTypes.Decide(syncType, DateTime.UtcNow);
        if (decision == RefusedSyncTypes.Decision.Skip)
        {
            // Logged once rather than on every pass.
            if (RefusedTypes.ShouldLogSkip(syncType))
            {
                _logger.LogInformation("{Message}",
                    RefusedSyncTypes.SkipMessage(syncType, RefusedTypes.RefusedAt(syncType) ?? DateTime.UtcNow));
            }
            return true;
        }
        if (decision == RefusedSyncTypes.Decision.Retry)
        {
            // The weekly ask: a standing refusal has come due and the type is tried again.
            _logger.LogInformation(
                "{Type}: refused by this server on {Refused:yyyy-MM-dd}; trying it again (weekly retry)",
                syncType, RefusedTypes.RefusedAt(syncType));
            SaveRefusedTypes();
        }

        // A null gate means every type is read; a gated skip counts as a success.
        if (_dtaGate != null && _dtaGate.CanSkip(syncType))
        {
            return true;
        }

        // A type already being synced is not read a second time concurrently.
        lock (_referenceSyncsInFlight)
        {
            var claimed = _referenceSyncsInFlight.Add(syncType);
            if (!claimed)
            {
                _logger.LogInformation("Skipping {Type}: a sync of it is already in flight", syncType);
                return true;
            }
        }
        // The claim is taken before this try, so a call that returned at the in-flight check never
        // reaches the finally and never removes the claim held by the running sync.
        try
        {
        try
        {
            await EnsureConnectedAsync(cancellationToken);

            _logger.LogInformation("Syncing {Type}", syncType);
            // A DTA read does not distinguish an empty register from one SDK call failing: both
            // come back empty. The failure count tells them apart.
            var readFailuresBefore = _sageService.ReferenceReadFailures;
            var data = getter();
            // Compared against the count taken just before the getter, so a failure counted during
            // this read is told apart from an empty register.
            if (_sageService.ReferenceReadFailures != readFailuresBefore)
            {
                var why = _sageService.LastError ?? "read failed";
                _logger.LogError("{Type} read FAILED — {Why}", syncType, why);
                await _socketService.SendSyncResultAsync(syncType, success: false, recordCount: 0, error: why);
                return false;
            }
            // An empty register is reported as a success with zero rows.
            if (data.Count == 0)
            {
                _logger.LogDebug("No {Type} rows to sync", syncType);
                await _socketService.SendSyncResultAsync(syncType, success: true, recordCount: 0);
                // An empty read settles the reference exactly as its rows would have.
                _dtaGate?.RecordSynced(syncType);
                return true;
            }

            var bulkResult = await _bulkSender.SendBulkAsync(syncType, data, cancellationToken);
            // The row count sent is the number read, even when the send failed.
            await _socketService.SendSyncResultAsync(syncType, bulkResult.Success, data.Count,
                bulkResult.Success ? null : string.Join("; ", bulkResult.Errors));
            if (!bulkResult.Success)
            {
                if (RefusedSyncTypes.IsUnknownTypeRefusal(bulkResult.Errors))
                {
                    // The server does not know this type: recorded so later passes skip it
                    // rather than failing again.
                    RefusedTypes.RecordRefused(syncType, DateTime.UtcNow);
                    SaveRefusedTypes();
                    _logger.LogWarning("{Message}",
                        RefusedSyncTypes.SkipMessage(syncType, RefusedTypes.RefusedAt(syncType) ?? DateTime.UtcNow));
                    // Called for its side effect: the warning above stands in for the first skip
                    // message, so the next pass does not log it again.
                    RefusedTypes.ShouldLogSkip(syncType);
                    return false;
                }

                _logger.LogError("Bulk {Type} sync FAILED ({Count}) — {Errors}", syncType,
                    data.Count, string.Join("; ", bulkResult.Errors));
                return false;
            }

            // A success clears an earlier refusal: the server takes this type now.
            if (RefusedTypes.Clear(syncType))
            {
                _logger.LogInformation("{Type}: this server takes it now; no longer skipped", syncType);
                SaveRefusedTypes();
            }
            _dtaGate?.RecordSynced(syncType);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing {Type}", syncType);
            // OperationCanceledException is caught here too, so a cancelled sync is reported as a
            // failed one.
            await _socketService.SendSyncResultAsync(syncType, success: false, recordCount: 0, error: ex.Message);
            return false;
        }
        }
        finally
        {
            lock (_referenceSyncsInFlight)
            {
                _referenceSyncsInFlight.Remove(syncType);
            }
        }
    }

    /// <summary>Runs one sync type of a reconciliation pass, honouring back-off and fingerprints.</summary>
    private async Task RunReconStepAsync(ReconPass pass, string syncType, bool enabled, Func<Task<bool>> syncAction)
    {
        if (!enabled)
        {
            return;
        }
        // CutShort stays set for the rest of the pass, so every later step is marked not read
        // without running.
        if (pass.CutShort)
        {
            pass.Coverage?.MarkNotRead();
            return;
        }
        // Back-off only stops full syncs; a targeted sync still runs.
        if (pass.FullSync && _load.IsBackingOff)
        {
            pass.CutShort = true;
            pass.Coverage?.MarkNotRead();
            _logger.LogInformation("Full sync stopped before {Type}: Sage busy, backing off until {Until:HH:mm} UTC",
                syncType, _load.BackoffUntilUtc);
            return;
        }
        // A fingerprint skip counts in Skipped, not Synced.
        if (pass.FullSync && pass.UseFingerprinting && _sentinel != null && !_sentinel.NeedsFullRecon(syncType))
        {
            _logger.LogInformation("Skipping {Type} — fingerprint unchanged since last recon", syncType);
            pass.Skipped++;
            pass.Coverage?.MarkNotRead();
            return;
        }

        var ok = await syncAction();
        if (ok)
        {
            pass.Coverage?.MarkRead(syncType);
        }
        else
        {
            pass.Coverage?.MarkNotRead();
        }
        // The fingerprint is recorded only after a successful full fingerprinted read.
        if (pass.FullSync && pass.UseFingerprinting && ok)
        {
            _sentinel?.RecordFullReconFingerprint(syncType);
        }
        if (!ok)
        {
            // A failed read drops the snapshot so it cannot be taken as current.
            _sentinel?.InvalidateSnapshot(syncType);
        }
        // Synced counts every step that ran, failed ones included.
        pass.Synced++;
    }

    /// <summary>Rejects a print request and reports the failure back to the server.</summary>
    private async Task RejectPrintAsync(PrintLabelRequest request, string errorCode, string error)
    {
        _logger.LogWarning("Print request rejected ({ErrorCode}): {Error} (job={JobId})",
            errorCode, error, request.JobId ?? "n/a");
        await _socketService.SendPrintResultAsync(new PrintJobResult
        {
            StockItemId = request.StockItemId,
            JobId = request.JobId,
            LogId = request.LogId,
            SubIndex = request.SubIndex,
            SubCount = request.SubCount,
            Success = false,
            ErrorCode = errorCode,
            Error = error,
            LabelsPrinted = 0
        });
    }

    /// <summary>Ends this process if it is still running once <paramref name="killAfter"/> has passed.</summary>
    private void ExitIfStillRunning(TimeSpan killAfter, string reason)
    {
        // Blocks the calling thread for the whole of killAfter.
        Thread.Sleep(killAfter);
        try
        {
            _logger.LogError(
                "This company's process did not exit within {Seconds:0} s of deciding to ({Reason}) - something is still stuck in Sage; ending it now (exit code {Code}).",
                killAfter.TotalSeconds, reason, SelfRestartExitCode);
        }
        catch
        {
            // logging must not stop the exit
        }
        HardExit(SelfRestartExitCode);
    }
}
