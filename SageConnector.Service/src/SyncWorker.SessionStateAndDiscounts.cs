/*
 * Keeps the Sage SDO session-trouble record on disk, clears a stranded Sage login, shuts the
 * worker down in order, and pushes discount data to the server. LoadSdoState reads
 * sdo_session.json into the service's SdoSessionHealth, and SaveSdoState writes it back; both pass
 * ServiceStartedStamp, so a saved record is tied to a process start. TryClearStrandedLogin backs
 * up and deletes QUEUE.DTA, rate-limited through a stamp file, and records success or failure in
 * the status file. StopAsync stops the write queue, then the sync loop, then logs out, each within
 * a time cap. SyncDiscountsIfDueAsync runs two independent ten-minute timers, and unchanged
 * product-discount tables are not sent again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    private static readonly TimeSpan PrinterIdentityInterval = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan LoginInUseSlowRetry = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan SelfRestartMinGap = TimeSpan.FromMinutes(30);

    // A stranded login is cleared from QUEUE.DTA at most once per this gap; the
    // time of the last clear is kept in queueclear.txt in the company state.
    private static readonly TimeSpan QueueClearMinGap = TimeSpan.FromMinutes(30);

    private static readonly TimeSpan StaleHeartbeatThreshold = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan StalledProbe = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Static, so one set is shared by every SyncWorker in the process; the comparer treats names
    /// that differ only in case as the same entry.
    /// </summary>
    private static readonly HashSet<string> _referenceSyncsInFlight =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly TimeSpan VatAuditOverlap = TimeSpan.FromHours(2);

    /// <summary>
    /// Starts with one free slot, so only one holder at a time gets past WaitAsync.
    /// </summary>
    private static readonly SemaphoreSlim _journalPostGate = new(1, 1);
    private static readonly Dictionary<int, long> _postedJournals = new();
    private static readonly HashSet<int> _doneNominalWrites = new();
    private static readonly Dictionary<int, PostReceiptOutcome> _postedReceipts = new();
    private static readonly Dictionary<int, PostBankOutcome> _postedBankEntries = new();
    private static readonly Dictionary<int, PostInvoiceOutcome> _postedInvoices = new();
    private static readonly Dictionary<int, PostPurchaseOutcome> _postedPurchases = new();

    private static readonly TimeSpan SdoRestartWriteWait = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Built once, on first use, and then fixed for the life of the process. A non-blank
    /// SAGECONNECTOR_SERVICE_STARTED value wins, trimmed. Otherwise it is the process start time in
    /// UTC, round-trip "O" format. If StartTime throws, the current UTC time is used instead.
    /// </summary>
    private static readonly Lazy<string> ServiceStartedStamp = new(() =>
    {
        string fromEnvironment = Environment.GetEnvironmentVariable("SAGECONNECTOR_SERVICE_STARTED");
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment.Trim();

        try
        {
            return Process.GetCurrentProcess().StartTime.ToUniversalTime().ToString("O");
        }
        catch
        {
            return DateTime.UtcNow.ToString("O");
        }
    });

    // Both the discount-settings snapshot (while one is due for the session) and
    // the product-discount tables are checked at most once per this interval;
    // unchanged tables are not sent again.
    private static readonly TimeSpan ProductDiscountsInterval = TimeSpan.FromMinutes(10);

    private static string SdoStatePath => CompanyContext.StatePath("sdo_session.json");

    /// <summary>
    /// Never throws: any failure is logged and returns false. A missing episode start is sent as
    /// null. Otherwise SpecifyKind marks the value as UTC before conversion, because an Unspecified
    /// kind would be treated as local time and shifted by the offset.
    /// </summary>
    private async Task<bool> SendSdoSessionAsync(string state, string message, SdoSessionHealth health)
    {
        try
        {
            DateTime? episodeStart = health.EpisodeStartUtc;
            long? episodeStartUnix = episodeStart.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(episodeStart.Value, DateTimeKind.Utc)).ToUnixTimeSeconds()
                : null;
            return await _socketService.SendSdoSessionAsync(
                state, message, health.RestartsInLastHour, health.EpisodeRestarts, episodeStartUnix);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not tell the server about the SDO session ({State})", state);
            return false;
        }
    }

    /// <summary>
    /// Only applies when the Sage service is the SDO one; a missing file leaves the session health
    /// as it was. ImportState's result decides the branch. When it accepts the record, any restarts
    /// or a give-up are logged as still ongoing. When it rejects a record that showed trouble, a
    /// fresh start is logged instead. Read or parse errors are logged, not thrown.
    /// </summary>
    private void LoadSdoState()
    {
        if (_sageService is not SageSdoService sdo)
            return;

        try
        {
            if (!File.Exists(SdoStatePath))
                return;

            var saved = JsonSerializer.Deserialize<SdoSessionState>(File.ReadAllText(SdoStatePath));
            if (sdo.SessionHealth.ImportState(saved, ServiceStartedStamp.Value))
            {
                var health = sdo.SessionHealth;
                if (health.GaveUp || health.EpisodeRestarts > 0)
                {
                    _logger.LogWarning(
                        "SDO: carrying on an earlier process's session trouble: {N} restart(s) so far, given up {GaveUp}, retries after giving up {Retries}/{Max}, stopped {Stopped}",
                        health.EpisodeRestarts, health.GaveUp, health.RetriesAfterGiveUp, SdoSessionHealth.MaxRetriesAfterGiveUp, health.Stopped);
                }
            }
            else if (saved != null && (saved.GaveUp || saved.EpisodeRestarts > 0))
            {
                _logger.LogInformation("SDO: the service has been restarted since the last session trouble; starting afresh");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the SDO session state file");
        }
    }

    /// <summary>
    /// Overwrites the whole file with the current export each time; a write failure is only logged,
    /// so the in-memory health stays authoritative.
    /// </summary>
    private void SaveSdoState(SdoSessionHealth health)
    {
        try
        {
            File.WriteAllText(SdoStatePath,
                JsonSerializer.Serialize(health.ExportState(ServiceStartedStamp.Value)));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the SDO session state");
        }
    }

    /// <summary>
    /// Returns true only when QUEUE.DTA was actually removed. Every refusal or error returns false
    /// and sets the self-heal failure note.
    /// </summary>
    private bool TryClearStrandedLogin()
    {
        if (!_config.SageClearStrandedLogin)
            return false;

        string queue = Path.Combine(_config.SageDataPath, "QUEUE.DTA");
        string stampFile = CompanyContext.StatePath("queueclear.txt");
        try
        {
            // RoundtripKind keeps the UTC kind written by the "O" stamp, so subtracting it from
            // UtcNow is consistent. Example: last clear 10:00 UTC, now 10:20 UTC, so the gap is 20
            // min, under 30, and the call refuses until 10:30. An unreadable stamp fails TryParse
            // and does not block clearing.
            if (File.Exists(stampFile)
                && DateTime.TryParse(File.ReadAllText(stampFile).Trim(), null, DateTimeStyles.RoundtripKind, out var lastClear)
                && DateTime.UtcNow - lastClear < QueueClearMinGap)
            {
                SelfHealFailed(
                    $"QUEUE.DTA was cleared at {lastClear.ToLocalTime():HH:mm} and Sage still refuses {_config.SageUsername}; the connector will not clear it again before {(lastClear + QueueClearMinGap).ToLocalTime():HH:mm}.");
                return false;
            }

            // No stamp is written on this path, so a later attempt is not rate-limited by it.
            if (!File.Exists(queue))
            {
                SelfHealFailed($"There is no QUEUE.DTA in {_config.SageDataPath} to clear, so something else " +
                               $"is holding {_config.SageUsername}.");
                return false;
            }

            // The copy is made before the delete, so the login record survives as a backup. The
            // local-time suffix sorts by name in time order, which PruneQueueCopies relies on.
            string copy = $"{queue}.copy-{DateTime.Now:yyyyMMdd-HHmmss}";
            File.Copy(queue, copy, true);
            File.Delete(queue);
            // Written only after the delete succeeds; a failure before this line leaves the
            // previous stamp in place.
            File.WriteAllText(stampFile, DateTime.UtcNow.ToString("O"));

            _logger.LogWarning(
                "Sage still says {User} is already in use after a restart - cleared the stranded login: copied QUEUE.DTA to {Copy} and deleted it. Logging in again now.",
                _config.SageUsername, Path.GetFileName(copy));

            // Success replaces any earlier failure note in the saved status.
            _status.SageSelfHealFailed = false;
            _status.SageSelfHealNote = $"Cleared QUEUE.DTA at {DateTime.Now:HH:mm} (copy {Path.GetFileName(copy)}).";
            _status.Save();

            PruneQueueCopies(queue);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not clear the stranded Sage login in {Queue}", queue);
            SelfHealFailed("The connector could not clear QUEUE.DTA: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Logs the note and stores it as the failed self-heal state, saved immediately.
    /// </summary>
    private void SelfHealFailed(string note)
    {
        _logger.LogWarning("Stranded Sage login not cleared: {Note}", note);
        _status.SageSelfHealFailed = true;
        _status.SageSelfHealNote = note;
        _status.Save();
    }

    /// <summary>
    /// Names sort newest first in descending ordinal order because of the yyyyMMdd-HHmmss suffix.
    /// The first QueueCopiesKept are kept and the rest deleted; for example, with five copies and
    /// two kept, the three oldest go. Errors only reach the debug log.
    /// </summary>
    private void PruneQueueCopies(string queue)
    {
        try
        {
            string folder = Path.GetDirectoryName(queue);
            foreach (string old in Directory.GetFiles(folder, "QUEUE.DTA.copy-*")
                         .OrderByDescending(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                         .Skip(QueueCopiesKept))
            {
                File.Delete(old);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not prune old QUEUE.DTA copies");
        }
    }

    /// <summary>
    /// Order matters. Pending writes stop first; then the loop is stopped before logging out, so
    /// the loop is not still using the session. Each wait is capped at 20 s, 20 s, then 25 s. A
    /// timed-out task is not cancelled; shutdown simply proceeds.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping SyncWorker...");
        SaveLoadSamples();

        Task writesStopped = _writeService.StopAsync();
        if (await Task.WhenAny(writesStopped, Task.Delay(TimeSpan.FromSeconds(20))) != writesStopped)
            _logger.LogWarning("The Sage write queue is still inside a call after 20 s - stopping anyway");

        // With a hung Sage call, a logout could block as well, so it is skipped and the base stop
        // gets only 5 s.
        if (_exitingForHungSage)
        {
            _logger.LogWarning("Not logging out of Sage: a Sage call is hung. The fresh process logs in again.");
            try
            {
                await Task.WhenAny(base.StopAsync(cancellationToken), Task.Delay(TimeSpan.FromSeconds(5)));
            }
            catch
            {
            }
            return;
        }

        Task loopDone = base.StopAsync(cancellationToken);
        if (await Task.WhenAny(loopDone, Task.Delay(TimeSpan.FromSeconds(20))) != loopDone)
            _logger.LogWarning("The sync loop is still inside a call after 20 s - logging out of Sage anyway");

        // Run on the thread pool so a blocking Disconnect cannot hold StopAsync past the 25 s cap.
        Task logout = Task.Run(() =>
        {
            try
            {
                _sageService.Disconnect();
                _status.IsSageConnected = false;
                _logger.LogInformation("Logged out of Sage on shutdown");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not log out of Sage on shutdown");
            }
        });

        if (await Task.WhenAny(logout, Task.Delay(TimeSpan.FromSeconds(25))) != logout)
        {
            _logger.LogError(
                "Logging out of Sage did not finish within 25 s - Sage may keep {User} marked as logged in (QUEUE.DTA)",
                _config.SageUsername);
        }
    }

    /// <summary>
    /// Needs customer-price syncing on, a live socket and the SDO service. The two timers are
    /// independent, and each stamp is updated before its call, so a failed run still waits a full
    /// interval. Example: a last check at 09:55 is skipped at 10:04 (9 min) and runs at 10:05.
    /// </summary>
    private async Task SyncDiscountsIfDueAsync(DateTime now, CancellationToken ct)
    {
        if (!_config.SyncCustomerPrices || !_socketService.IsConnected)
            return;

        if (_sageService is not SageSdoService sdo)
            return;

        if (sdo.DiscountSettingsDueForSession && now - _lastDiscountSettingsAttempt >= ProductDiscountsInterval)
        {
            _lastDiscountSettingsAttempt = now;
            await SyncDiscountSettingsAsync(ct);
        }

        if (now - _lastProductDiscountsCheck >= ProductDiscountsInterval)
        {
            _lastProductDiscountsCheck = now;
            await SyncProductDiscountsAsync(false, ct);
        }
    }

    /// <summary>
    /// Returns true when there is nothing to do or the data went out or was unchanged. A null table
    /// set is reported as a failure with the service's LastError. force sends even an unchanged
    /// set.
    /// </summary>
    private async Task<bool> SyncProductDiscountsAsync(bool force, CancellationToken cancellationToken)
    {
        if (_sageService is not SageSdoService sdo)
            return true;

        try
        {
            List<SageProductDiscounts> set = sdo.GetProductDiscounts();
            if (set == null)
            {
                await _socketService.SendSyncResultAsync("product_discounts", false, 0, sdo.LastError, null);
                return false;
            }

            string fingerprint = SageSdoService.DiscountFingerprint(set);
            if (!force && fingerprint == _lastProductDiscountsFingerprint)
            {
                _logger.LogDebug("Product discount tables unchanged ({Count} product(s))", set.Count);
                return true;
            }

            await _socketService.SendFullSyncSetAsync<SageProductDiscounts>("product_discounts", set);
            await _socketService.SendSyncResultAsync("product_discounts", true, set.Count, null, null);
            // Stored only after both sends succeed, so a send that throws leaves the old
            // fingerprint and the next check sends again.
            _lastProductDiscountsFingerprint = fingerprint;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing product discount tables");
            await _socketService.SendSyncResultAsync("product_discounts", false, 0, ex.Message, null);
            return false;
        }
    }

    /// <summary>
    /// Always sends the settings as a one-item full set and reports a count of 1; a null result is
    /// reported with LastError.
    /// </summary>
    private async Task<bool> SyncDiscountSettingsAsync(CancellationToken cancellationToken)
    {
        if (_sageService is not SageSdoService sdo)
            return true;

        try
        {
            SageDiscountSettings settings = sdo.GetDiscountSettings();
            if (settings == null)
            {
                await _socketService.SendSyncResultAsync("discount_settings", false, 0, sdo.LastError, null);
                return false;
            }

            await _socketService.SendFullSyncSetAsync<SageDiscountSettings>("discount_settings", new[] { settings });
            await _socketService.SendSyncResultAsync("discount_settings", true, 1, null, null);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing discount settings");
            await _socketService.SendSyncResultAsync("discount_settings", false, 0, ex.Message, null);
            return false;
        }
    }

    private bool TryEstablishSageConnectionCompat() => TryEstablishSageConnection();

    private SageReportScratch.Result SweepReportScratchCompat() =>
        SageReportScratch.Sweep(_config.SageDataPath, _logger);

    /// <summary>
    /// The finally clears the in-progress flag even when the connect attempt throws, so a later
    /// attempt is not blocked.
    /// </summary>
    private void RunEstablishSageConnectionCompat()
    {
        try { TryEstablishSageConnection(); }
        finally { _sageConnectInProgress = false; }
    }

    private List<SageTransaction> GetTransactionsCompat() =>
        _sageService.GetTransactions();

    /// <summary>
    /// Passes the earliest representable date as the start.
    /// </summary>
    private List<SageTransaction> GetTransactionsSinceStartCompat() =>
        _sageService.GetTransactions(DateTime.MinValue);
}
