/*
 * Runs the connector's background service. The constructor subscribes handlers to the socket and
 * printer events. It logs in to Sage and escalates when the login is reported as already in use.
 * Separate loops publish the activity state, ship the report outbox, send heartbeats and drop a
 * half-open socket. Machine uptime is tracked in a per-company state file, and that history
 * decides when full reconciliation may run. Connection and activity results go into the shared
 * ConnectionStatus object, which is saved after each change so its fields stay current.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Reporting;
using SageConnector.Common.Services;
using SageConnector.Common.Models;

namespace SageConnector.Service
{
    public partial class SyncWorker : BackgroundService
    {
        private readonly ILogger<SyncWorker> _logger;
        private readonly ConnectorConfig _config;
        private readonly CertificateAuth _auth;
        private readonly ConnectionStatus _status;
        private readonly ISageService _sageService;
        private readonly SocketService _socketService;
        private readonly PrinterService? _printerService;
        private readonly PrinterDiscoveryService? _printerDiscoveryService;
        private readonly DocumentPrintService? _documentPrintService;
        private readonly HttpBulkSender _bulkSender;
        /// <summary>
        /// Printer polling and identity-check stamps start at MinValue, the earliest possible time,
        /// until first set.
        /// </summary>
        private DateTime _lastPrinterStatusPoll = DateTime.MinValue;
        private DateTime _printerIdentityCheckedUtc = DateTime.MinValue;
        private int _printerConsecutiveFailures;
        private bool _printerReportedOffline;
        private readonly SageWriteService _writeService;
        /// <summary>
        /// Label printer services kept by key alongside the main printer; the activity loop and
        /// BusyWith scan every entry in it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PrinterService> _labelPrinters
            = new ConcurrentDictionary<string, PrinterService>();
        /// <summary>
        /// Volatile, so a thread reading the field sees the latest list reference assigned to it.
        /// </summary>
        private volatile IReadOnlyList<(string Ip, int Port)> _watchedLabelPrinters
            = Array.Empty<(string, int)>();
        /// <summary>
        /// Initial and maximum count of one, so at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _watchRound = new SemaphoreSlim(1, 1);
        private SyncSentinel? _sentinel;
        private DtaFileGate? _dtaGate;
        private bool _reconDeferredLogged;
        private bool _reconOwed;
        private DateTime _lastSentinelCheck = DateTime.MinValue;
        private DateTime _lastFullReconciliation = DateTime.MinValue;
        private readonly DeferredFullSyncs _deferredFullSyncs = new();
        /// <summary>
        /// Uses the process-wide shared monitor, so the back-off flag set in the constructor
        /// affects every user of it.
        /// </summary>
        private readonly SageLoadMonitor _load = SageLoadMonitor.Shared;
        /// <summary>
        /// Keys compare without regard to case, so names differing only in letter case share one
        /// entry.
        /// </summary>
        private readonly Dictionary<string, SyncRequest> _backoffFullSyncs = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _deferredLock = new();
        private readonly HashSet<string> _purgeSweepsOwed
            = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive keys, as in the sets above.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _readBusyMarks = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<SageLoadMonitor.HourSample> _loadSamplesToSend = new();
        /// <summary>
        /// Volatile because BusyWith reads it from the activity loop while another thread may be
        /// setting it.
        /// </summary>
        private volatile bool _sageConnectInProgress;
        private bool _writeServiceStarted;

        /// <summary>
        /// Counts consecutive failed logins classified as login_in_use; any other outcome resets it
        /// to zero.
        /// </summary>
        private int _loginInUseStreak;
        /// <summary>
        /// The third consecutive in-use failure is the point where self-restart and stranded-login
        /// clearing are tried.
        /// </summary>
        private const int LoginInUseFastTries = 3;

        /// <summary>
        /// Exit code used when the process ends so that a fresh process takes over.
        /// </summary>
        public const int SelfRestartExitCode = ExitIntent.FreshProcessExitCode;

        private const int QueueCopiesKept = 20;
        private int _exitingForFreshProcess;
        private volatile bool _exitingForHungSage;
        private string? _lastSageCompanyName;
        private readonly IHostApplicationLifetime? _lifetime;
        /// <summary>
        /// UTC ticks at which the current login attempt began, or 0 when no attempt is in progress.
        /// </summary>
        private long _loginStartedTicks;
        private DateTime _uptimeSavedUtc = DateTime.MinValue;
        private readonly MachineUptime _uptime = new(null);
        private readonly object _uptimeLogLock = new();
        private DateTime? _sdoRestartDeferredSince;
        private SdoHangWatch? _hangWatch;
        private bool _hangWriteWaitLogged;
        private ReconTiming? _lastReconTiming;
        private string _lastReconReason = "";
        private RefusedSyncTypes _refusedTypes;
        private readonly object _refusedTypesLock = new();
        private DateTime _lastSageConnectAttempt = DateTime.MinValue;
        private DateTime _lastProductDiscountsCheck = DateTime.MinValue;
        private string? _lastProductDiscountsFingerprint;
        private DateTime _lastDiscountSettingsAttempt = DateTime.MinValue;

        private readonly SemaphoreSlim _sdoAlertGate = new(1, 1);

        /// <summary>
        /// Win32 call returning a pseudo-handle for the running process.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        private static extern nint GetCurrentProcess();

        /// <summary>
        /// Win32 call that ends a process at once with the given exit code, skipping managed
        /// cleanup such as finally blocks.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess")]
        private static extern bool TerminateProcess(nint hProcess, uint uExitCode);

        /// <summary>
        /// Stores the injected services and subscribes every socket event handler before any loop
        /// starts. The printer-related services are optional and may be null.
        /// </summary>
        public SyncWorker(
            ILogger<SyncWorker> logger,
            ConnectorConfig config,
            CertificateAuth auth,
            ConnectionStatus status,
            ISageService sageService,
            SocketService socketService,
            SageWriteService writeService,
            PrinterService? printerService = null,
            PrinterDiscoveryService? printerDiscoveryService = null,
            DocumentPrintService? documentPrintService = null,
            IHostApplicationLifetime? lifetime = null)
        {
            _lifetime = lifetime;
            _logger = logger;
            // Static assignment, so whichever worker is constructed last supplies the logger
            // OdbcGate uses.
            OdbcGate.Logger = logger;
            _config = config;
            _auth = auth;
            _status = status;
            _sageService = sageService;
            _socketService = socketService;
            _printerService = printerService;
            _printerDiscoveryService = printerDiscoveryService;
            _documentPrintService = documentPrintService;
            _writeService = writeService;
            _bulkSender = new HttpBulkSender(config, logger);
            // Copies two config switches into the shared status and load monitor so other
            // components read them from there.
            _status.SageSelfHeals = config.SageClearStrandedLogin;
            _load.BackoffEnabled = config.BackOffWhenSageBusy;

            _socketService.SyncRequested += OnSyncRequested;
            _socketService.ConnectorSettingsReceived += OnConnectorSettingsReceived;
            // A ready queue item only nudges the write service to poll now; the posting itself
            // happens there.
            _socketService.QueueItemReady += (_, _) => _writeService.TriggerPoll();
            _socketService.LedgerStateRequested += OnLedgerStateRequested;
            _socketService.CreateSalesOrderRequested += (_, r) => HandleCreateSalesOrderRequest(r);
            _socketService.UpdateSalesOrderRequested += (_, r) => OnUpdateSalesOrderRequest(r);
            _socketService.CreatePurchaseOrderRequested += OnCreatePurchaseOrderRequested;
            _socketService.CreateInvoiceRequested += (_, r) => HandleCreateInvoiceRequest(r);
            _socketService.UpdateProductRequested += OnUpdateProductRequested;
            _socketService.CreateProductRequested += OnCreateProductRequested;
            _socketService.StockCodeCheckRequested += (_, r) => OnCheckStockCodeRequest(r);
            _socketService.AdjustStockRequested += OnAdjustStockRequested;
            _socketService.PostJournalRequested += (_, r) => ApplyJournalPostRequestAsync(r);
            _socketService.NominalWriteRequested += (_, r) => ProcessNominalWriteAsync(r);
            _socketService.PostBankRequested += (_, r) => ProcessPostBankAsync(r);
            _socketService.PostReceiptRequested += (_, r) => ApplyReceiptPostRequestAsync(r);
            _socketService.PostPurchaseRequested += (_, r) => ApplyPurchasePostRequestAsync(r);
            _socketService.PostAllocationRequested += (_, r) => ProcessPostAllocationAsync(r);
            _socketService.PostInvoiceRequested += (_, r) => ApplyInvoicePostRequestAsync(r);
            _socketService.ReadNextInvoiceNumberRequested += (_, id) => OnNextInvoiceNumberRequest(id);
            _socketService.AmendInvoiceRequested += (_, r) => HandleInvoiceAmendRequest(r);
            _socketService.PrintLabelRequested += OnPrintLabelRequested;
            _socketService.PrinterStatusRequested += OnPrinterStatusRequested;
            _socketService.CalibrateRequested += OnCalibrateRequested;
            _socketService.ResumeRequested += OnResumeRequested;
            _socketService.PausePrinterRequested += OnPausePrinterRequested;
            _socketService.CancelPrintRequested += OnCancelPrintRequested;
            _socketService.PrinterControlRequested += OnPrinterControlRequested;
            _socketService.DiscoverPrintersRequested += OnDiscoverPrintersRequested;
            _socketService.SetPrinterIpRequested += OnSetPrinterIpRequested;
            _socketService.WatchLabelPrintersRequested += OnWatchLabelPrintersRequested;
            _socketService.SiteSentinelIntervalReceived += OnSiteSentinelIntervalReceived;
            _socketService.PrintDocumentRequested += OnPrintDocumentRequested;
            _socketService.ListPrintersRequested += OnListPrintersRequested;

            // Printer events are wired only when a printer service was injected; otherwise no
            // completion or progress handlers exist.
            if (_printerService != null)
            {
                _printerService.PrintCompleted += OnPrintCompleted;
                _printerService.PrintingStatusChanged += OnPrintingStatusChanged;
                _printerService.PrintProgress += OnPrintProgress;
            }
        }

        /// <summary>
        /// Returns at once if the socket is connected. Otherwise it makes up to six connect
        /// attempts and returns on the first success. Cancellation thrown by ConnectAsync is caught
        /// like any failure, but the following Task.Delay then throws on the cancelled token, and
        /// that exception escapes to the caller.
        /// </summary>
        private async Task EnsureConnectedAsync(CancellationToken cancellationToken)
        {
            if (_socketService.IsConnected) return;

            _logger.LogWarning("WebSocket disconnected, attempting reconnect with backoff...");
            // The nth entry is the wait after attempt n. Only the first five are ever waited on,
            // so at most 2+5+10+20+30 = 67 seconds pass before giving up.
            int[] backoffSeconds = { 2, 5, 10, 20, 30, 60 };
            for (int attempt = 0; attempt < backoffSeconds.Length; attempt++)
            {
                try
                {
                    await _socketService.ConnectAsync(cancellationToken);
                    _logger.LogInformation("WebSocket reconnected successfully (attempt {Attempt})", attempt + 1);
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("WebSocket reconnect attempt {Attempt} failed: {Error}", attempt + 1, ex.Message);
                    // No wait after the last attempt; it falls straight through to the error log.
                    if (attempt < backoffSeconds.Length - 1)
                    {
                        _logger.LogInformation("Retrying in {Delay}s...", backoffSeconds[attempt]);
                        await Task.Delay(TimeSpan.FromSeconds(backoffSeconds[attempt]), cancellationToken);
                    }
                }
            }
            _logger.LogError("WebSocket reconnect failed after {Count} attempts, will retry next cycle", backoffSeconds.Length);
        }

        /// <summary>
        /// Wraps the login so the start time is visible while it runs.
        /// </summary>
        private bool TryEstablishSageConnection()
        {
            long started = DateTime.UtcNow.Ticks;
            Interlocked.Exchange(ref _loginStartedTicks, started);
            try
            {
                return TryEstablishSageConnectionCore();
            }
            finally
            {
                // Clears the stamp only if it still holds this attempt's value, so a stamp written
                // by an overlapping later attempt is left in place.
                Interlocked.CompareExchange(ref _loginStartedTicks, 0L, started);
            }
        }

        /// <summary>
        /// Tests the Sage connection and records the result in the status. On failure it classifies
        /// the cause and, for repeated login_in_use failures, escalates. On success it resets the
        /// error state, starts the write service once and refreshes the field map if the Sage
        /// version changed. Any exception counts as not connected, and the existing SageError text
        /// is left unchanged.
        /// </summary>
        private bool TryEstablishSageConnectionCore()
        {
            _lastSageConnectAttempt = DateTime.UtcNow;
            try
            {
                _logger.LogInformation("Testing Sage connection...");
                if (!_sageService.TestConnection())
                {
                    // Uses the SDO service's own failure kind when the service is a SageSdoService
                    // and the value is non-null; otherwise it classifies the last error text.
                    string failureKind = (_sageService as SageSdoService)?.LastConnectFailureKind
                        ?? SageSdoService.ClassifyLoginFailure(_sageService.LastError);
                    _logger.LogWarning("Could not connect to Sage: {Error}", _sageService.LastError);
                    _status.IsSageConnected = false;
                    _status.SageError = _sageService.LastError;
                    _status.SageErrorKind = failureKind;
                    _status.SageLoginUser = null;
                    _status.SageOnFallbackUser = false;
                    _status.Save();

                    if (failureKind == "login_in_use")
                    {
                        _loginInUseStreak++;
                        if (_loginInUseStreak >= LoginInUseFastTries)
                        {
                            // Self-restart is tried only when the streak is exactly three; the &&
                            // short-circuits, so TrySelfRestart is not called on later failures.
                            bool restarting = _loginInUseStreak == LoginInUseFastTries && TrySelfRestart();
                            // Streak 3 with a failed restart, or any streak of 4 or more, tries to
                            // clear the stranded login instead.
                            if (!restarting)
                            {
                                if (TryClearStrandedLogin())
                                {
                                    // Puts the last-attempt stamp back to MinValue, the value it
                                    // holds before any attempt.
                                    _lastSageConnectAttempt = DateTime.MinValue;
                                }
                                else if (_loginInUseStreak == LoginInUseFastTries)
                                {
                                    _logger.LogWarning(
                                        "Sage still says {User} is already in use after {N} tries. Retrying every {Min} min from now on; it is a login left in QUEUE.DTA{Fallback}.",
                                        _config.SageUsername,
                                        _loginInUseStreak,
                                        LoginInUseSlowRetry.TotalMinutes,
                                        string.IsNullOrWhiteSpace(_config.SageFallbackUsername)
                                            ? " (no [Sage] FallbackUsername is configured to carry on meanwhile)"
                                            : "");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Other failure kinds break the run, so only back-to-back in-use failures
                        // reach the threshold.
                        _loginInUseStreak = 0;
                    }
                    return false;
                }

                // A successful login clears the streak and every error and self-heal field left by
                // earlier failures.
                _loginInUseStreak = 0;
                _status.IsSageConnected = true;
                _status.SageError = null;
                _status.SageErrorKind = null;
                _status.SageSelfHealFailed = false;
                _status.SageSelfHealNote = null;

                var sdo = _sageService as SageSdoService;
                // Falls back to the configured username when the service is not SDO or reports no
                // connected user.
                _status.SageLoginUser = sdo?.ConnectedAsUser ?? _config.SageUsername;
                // A blank company name does not overwrite the last good one.
                if (!string.IsNullOrWhiteSpace(sdo?.CompanyName))
                    _lastSageCompanyName = sdo!.CompanyName;
                _status.SageOnFallbackUser = sdo?.ConnectedOnFallback ?? false;
                _logger.LogInformation("Sage connection established successfully{Fallback}",
                    _status.SageOnFallbackUser ? " (as fallback user " + _status.SageLoginUser + ")" : "");

                // The write service starts on the first successful login, not at construction, and
                // only once per worker.
                if (!_writeServiceStarted)
                {
                    _writeService.Start();
                    _writeServiceStarted = true;
                }

                // When the SDO service reports a version change, the stored map for the configured
                // version is loaded. A map is generated from the live connection only if no stored
                // one loaded.
                if (sdo != null && sdo.VersionChanged)
                {
                    int version = _config.SageVersion;
                    var fieldMap = SdoFieldMap.LoadForVersion(version, _logger);
                    if (!fieldMap.IsLoaded)
                    {
                        _logger.LogInformation("Sage version changed to v{Version}, regenerating field map", version);
                        var generated = SdoFieldMap.GenerateForVersion(sdo, version, _logger);
                        sdo.SetFieldMap(generated);
                    }
                }

                _status.Save();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Sage connection test failed");
                _status.IsSageConnected = false;
                _status.Save();
                return false;
            }
        }

        /// <summary>
        /// Every 10 seconds it writes the busy flag, a description of the work, and the time of
        /// last activity into the status.
        /// </summary>
        private async Task ActivityLoopAsync(CancellationToken stoppingToken)
        {
            // Version, process id and connector id are set once when the loop starts.
            _status.Version = ConnectorVersion.Current;
            _status.ProcessId = Environment.ProcessId;
            _status.ConnectorId = _config.ConnectorId;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    string? busyWith = BusyWith();
                    // Latest of the work, write and printer finish times, including every label
                    // printer. The array always has three items, so Max never sees an empty
                    // sequence.
                    DateTime lastActive = new[]
                        {
                            WorkInHand.LastActiveUtc,
                            _writeService.LastWritesFinishedUtc,
                            _printerService?.LastJobFinishedUtc ?? DateTime.MinValue
                        }
                        .Concat(_labelPrinters.Values.Select(p => p.LastJobFinishedUtc))
                        .Max();
                    // While anything is busy, last activity counts as now.
                    if (busyWith != null)
                        lastActive = DateTime.UtcNow;

                    _status.Busy = busyWith != null;
                    _status.BusyWhat = busyWith;
                    // MinValue means nothing has finished yet, so the status shows no time rather
                    // than year one.
                    _status.LastBusyAt = lastActive == DateTime.MinValue ? null : lastActive;
                    _status.Save();
                }
                catch (Exception ex)
                {
                    // A failed status write is only logged, so the loop keeps running.
                    _logger.LogDebug(ex, "Could not write the activity status");
                }

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during the wait ends the loop cleanly.
                    break;
                }
            }
        }

        /// <summary>
        /// Checks sources in a fixed priority and returns the first match. For example, writes in
        /// hand plus a busy printer gives "posting to Sage". Null means idle.
        /// </summary>
        private string? BusyWith()
        {
            if (_writeService.HasWritesInHand)
                return "posting to Sage";
            if ((_printerService?.IsBusy ?? false) || _labelPrinters.Values.Any(p => p.IsBusy))
                return "printing labels";
            string? current = WorkInHand.Current;
            if (current != null)
                return current;
            if (OdbcGate.IsHeld)
                return "reading Sage";
            if (_sageConnectInProgress)
                return "logging in to Sage";
            return null;
        }

        /// <summary>
        /// Every 30 seconds it sends pending report lines for this company and marks them delivered
        /// only after the server acknowledges them.
        /// </summary>
        private async Task ReportShipLoopAsync(CancellationToken stoppingToken)
        {
            // An unscoped process uses the fixed key "single" for its outbox.
            string company = CompanyContext.IsScoped ? CompanyContext.Key : "single";
            // Starting at MinValue makes the first pass prune; after that it prunes at most every
            // six hours.
            DateTime lastPrune = DateTime.MinValue;
            bool refusedLogged = false;
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                try
                {
                    if (DateTime.UtcNow - lastPrune > TimeSpan.FromHours(6))
                    {
                        ReportOutbox.Prune();
                        lastPrune = DateTime.UtcNow;
                    }
                    // Pruning still happens while offline; only sending is skipped.
                    if (!_socketService.IsConnected)
                        continue;

                    // At most five batches of 200, so up to 1000 lines per 30-second round.
                    for (int i = 0; i < 5 && !stoppingToken.IsCancellationRequested; i++)
                    {
                        ReportBatch batch = ReportOutbox.ReadPending(company, 200);
                        if (batch.Entries.Count == 0)
                            break;

                        bool acknowledged = await _socketService.SendConnectorLogAsync(company, batch.Entries, TimeSpan.FromSeconds(20));
                        // An unacknowledged batch stays pending and ends this round. refusedLogged
                        // keeps the debug line from repeating until a batch is accepted.
                        if (!acknowledged)
                        {
                            if (!refusedLogged)
                                _logger.LogDebug("The server did not acknowledge {Count} report line(s); kept for the next try", batch.Entries.Count);
                            refusedLogged = true;
                            break;
                        }
                        refusedLogged = false;
                        ReportOutbox.MarkDelivered(company, batch);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Sending the report outbox failed; will try again");
                }
            }
        }

        /// <summary>
        /// Every 20 seconds while connected, it sends a heartbeat. If no acknowledgement has
        /// arrived within StaleHeartbeatThreshold, it disconnects the socket.
        /// </summary>
        private async Task HeartbeatLoopAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (_socketService.IsConnected)
                    {
                        await _socketService.SendHeartbeatAsync();
                        TimeSpan sinceAck = DateTime.UtcNow - _socketService.LastHeartbeatAckUtc;
                        // The age is measured right after sending, so it reflects earlier
                        // heartbeats, not the one just sent.
                        if (sinceAck > StaleHeartbeatThreshold)
                        {
                            _logger.LogWarning("No heartbeat_ack from server for {Seconds:F0}s — socket likely half-open, forcing disconnect to trigger reconnect", sinceAck.TotalSeconds);
                            try
                            {
                                await _socketService.DisconnectAsync();
                            }
                            catch (Exception ex)
                            {
                                _logger.LogDebug(ex, "DisconnectAsync during stale-heartbeat reset threw");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Heartbeat failed");
                }
                // The delay sits outside the try, so cancellation ends this loop by throwing out
                // of the method rather than breaking.
                await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken);
            }
        }

        /// <summary>
        /// Asks the uptime model whether full reconciliation may run now within the configured
        /// window.
        /// </summary>
        private bool FullWorkAllowedNow()
        {
            ReconDecision decision;
            try
            {
                decision = _uptime.Decide(DateTime.UtcNow, SyncSchedule.WindowOrDefault(_config.ReconciliationWindow), _config.ReconciliationNightlyOnly);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Machine uptime check failed; using the plain window");
                // The fallback uses local time with the plain window rules, while the uptime model
                // is given UTC.
                return SyncSchedule.FullReconAllowed(DateTime.Now, _config.ReconciliationNightlyOnly, _config.ReconciliationWindow);
            }

            // The lock keeps the saved timing and reason consistent when this is called from
            // several threads.
            lock (_uptimeLogLock)
            {
                if (_lastReconTiming != decision.Timing)
                {
                    _lastReconTiming = decision.Timing;
                    _lastReconReason = decision.Reason;
                    // Logs only when the timing category changes, and stays quiet for the two
                    // ordinary window states.
                    if (decision.Timing != ReconTiming.InWindow && decision.Timing != ReconTiming.OutsideWindow)
                        _logger.LogInformation("Full reconciliation timing: {Timing}, {Reason}", decision.Timing, decision.Reason);
                }
            }
            return decision.Allowed;
        }

        /// <summary>
        /// Per-company state file path.
        /// </summary>
        private static string UptimePath => CompanyContext.StatePath("uptime.json");

        /// <summary>
        /// Restores the saved uptime history if present, then records that the machine is up since
        /// its boot time, saves, and logs a summary. Any failure only logs a warning, and the
        /// in-memory history keeps whatever it held.
        /// </summary>
        private void LoadUptime()
        {
            try
            {
                if (File.Exists(UptimePath))
                    _uptime.Import(JsonSerializer.Deserialize<MachineUptimeState>(File.ReadAllText(UptimePath)));

                DateTime now = DateTime.UtcNow;
                _uptime.Touch(now, BootUtc(now));
                SaveUptime();
                _logger.LogInformation("Machine uptime: up since {Since:yyyy-MM-dd HH:mm} UTC, last seen before that {Off}; {Usual}",
                    _uptime.UpSinceUtc,
                    _uptime.LastOffUtc.HasValue ? _uptime.LastOffUtc.Value.ToString("yyyy-MM-dd HH:mm") + " UTC" : "never",
                    _uptime.Describe(now));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read the machine uptime file; starting a new history");
            }
        }

        /// <summary>
        /// Records that the machine is still up. It logs when Touch reports a new span, such as
        /// after a reboot.
        /// </summary>
        private void TouchUptime()
        {
            DateTime now = DateTime.UtcNow;
            bool newSpan = _uptime.Touch(now, BootUtc(now));
            if (newSpan)
            {
                _logger.LogInformation("Machine uptime: a new span from {Since:yyyy-MM-dd HH:mm} UTC (last seen before that {Off})",
                    _uptime.UpSinceUtc,
                    _uptime.LastOffUtc?.ToString("yyyy-MM-dd HH:mm") ?? "-");
            }
            // Saves at once on a new span, otherwise at most every five minutes.
            if (newSpan || now - _uptimeSavedUtc >= TimeSpan.FromMinutes(5))
                SaveUptime();
        }

        private void SaveUptime()
        {
            try
            {
                // The saved stamp moves only on success, so a failed write is retried on the next
                // touch.
                File.WriteAllText(UptimePath, JsonSerializer.Serialize(_uptime.Export()));
                _uptimeSavedUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Could not save the machine uptime file");
            }
        }

        /// <summary>
        /// Environment.TickCount64 counts milliseconds since system start. For example, now 12:00
        /// with a tick count of 7,200,000 gives a boot time of 10:00.
        /// </summary>
        private static DateTime BootUtc(DateTime nowUtc)
            => nowUtc - TimeSpan.FromMilliseconds(Environment.TickCount64);

        /// <summary>
        /// Builds a report from what the uptime history has learned. Each of the two learned values
        /// is formatted with Hm, or null when not yet known, together with the current span and the
        /// days of history.
        /// </summary>
        private UptimeReport UptimeNow()
        {
            DateTime now = DateTime.UtcNow;
            var learned = _uptime.Learn();
            return new UptimeReport(
                learned.Item1.HasValue ? MachineUptime.Hm(learned.Item1.Value) : null,
                learned.Item2.HasValue ? MachineUptime.Hm(learned.Item2.Value) : null,
                _uptime.UpSinceUtc,
                _uptime.LastOffUtc,
                _uptime.HistoryDays(now));
        }
    }
}
