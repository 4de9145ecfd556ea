/*
 * Handles print and printer requests pushed by the server, and watches the Sage SDO session,
 * restarting either the session or the whole company process when Sage stops working. Each print
 * handler is an async void event handler: it does its work, sends a reply through _socketService,
 * and on an exception logs it and tries to send a failure reply, logging again if that send also
 * throws. Label jobs go to the configured PrinterService or to a separate PrinterService per
 * host:port kept in _labelPrinters. On the SDO side, CheckSdoSessionAsync and
 * CheckHungSageCallAsync read the SageSdoService's SdoSessionHealth and lead to
 * RestartSdoSessionAsync or RequestFreshProcess. The shared flag _exitingForFreshProcess makes
 * later checks return early once an exit is under way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;

namespace SageConnector.Service
{
    public partial class SyncWorker : BackgroundService
    {
        /// <summary>
        /// Async void, so every exception is caught here. With no discovery service it still
        /// replies, with an empty list and an error text. Otherwise each discovered printer is
        /// enriched one after another before the whole list goes back with a null error. If one
        /// enrichment throws, the catch sends an empty list with that exception's message, so the
        /// printers found so far are not sent.
        /// </summary>
        private async void OnDiscoverPrintersRequested(object? sender, EventArgs e)
        {
            try
            {
                if (_printerDiscoveryService == null)
                {
                    await _socketService.SendDiscoveryResultAsync(new List<DiscoveredPrinter>(), "Discovery service not available");
                    return;
                }

                _logger.LogInformation("Running printer discovery (requested by server)...");
                var printers = await _printerDiscoveryService.DiscoverPrintersAsync(CancellationToken.None);
                foreach (var printer in printers)
                {
                    await _printerDiscoveryService.EnrichPrinterDetailsAsync(printer, CancellationToken.None);
                }
                await _socketService.SendDiscoveryResultAsync(printers, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling discover_printers request");
                try
                {
                    await _socketService.SendDiscoveryResultAsync(new List<DiscoveredPrinter>(), ex.Message);
                }
                catch (Exception sendEx)
                {
                    _logger.LogError(sendEx, "Could not report discover_printers failure");
                }
            }
        }

        /// <summary>
        /// Updates the printer address in config, saves it, restarts the printer service and then
        /// reports the new status. Any exception is only logged, so the server gets no error reply
        /// from this handler.
        /// </summary>
        private async void OnSetPrinterIpRequested(object? sender, (string Ip, int Port) args)
        {
            try
            {
                _logger.LogInformation("Setting printer to {Ip}:{Port} (requested by server)", args.Ip, args.Port);
                // The IP comparison ignores case. The MAC is looked up again only when the IP
                // changed, so a request that changes only the port keeps the stored MAC.
                var ipChanged = !string.Equals(_config.PrinterIp, args.Ip, StringComparison.OrdinalIgnoreCase);
                _config.PrinterIp = args.Ip;
                _config.PrinterPort = args.Port;
                _config.PrinterEnabled = true;
                if (ipChanged)
                {
                    // When no discovery service exists, NormalizeMac receives null.
                    _config.PrinterMacAddress = NormalizeMac(_printerDiscoveryService?.ResolveMacAddress(args.Ip));
                }
                _config.Save(null);

                // Offline tracking is reset so failures counted against the old address do not
                // carry over to the new one. MinValue marks the identity as never checked.
                _printerReportedOffline = false;
                _printerConsecutiveFailures = 0;
                _printerIdentityCheckedUtc = DateTime.MinValue;
                _printerService?.Start();

                // Gives the restarted printer service two seconds before its status is queried and
                // sent to the server.
                await Task.Delay(TimeSpan.FromSeconds(2));
                await QueryAndSendPrinterStatusAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting printer to {Ip}:{Port}", args.Ip, args.Port);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: printer enabled, ZPL not blank, printer service present,
        /// then a supported target mode. The first failing check sends its rejection and returns. A
        /// successful enqueue sends nothing here. For queues made by LabelPrinterFor, the outcome
        /// is reported later through the PrintCompleted event and OnPrintCompleted.
        /// </summary>
        private async void OnPrintLabelRequested(object? sender, PrintLabelRequest request)
        {
            // The local function captures the request, so each rejection needs only its code and
            // message.
            Task RejectAsync(string errorCode, string message) =>
                RejectPrintAsync(request, errorCode, message);

            try
            {
                _logger.LogInformation("Processing print_label request for stock item {StockItemId}", request.StockItemId);

                if (!_config.PrinterEnabled)
                {
                    await RejectAsync("printer_disabled", "Printer not enabled on connector");
                    return;
                }
                if (string.IsNullOrWhiteSpace(request.Zpl))
                {
                    await RejectAsync("empty_zpl", "ZPL data is empty");
                    return;
                }
                if (_printerService == null)
                {
                    await RejectAsync("no_printer_service", "Printer service not available");
                    return;
                }

                // A label job may name its printer; one that names none goes to the configured printer.
                var printer = _printerService;
                var target = request.Target;
                if (target != null && !string.IsNullOrWhiteSpace(target.Host))
                {
                    // A null Mode counts as "tcp", and the match ignores case, so "TCP" is
                    // accepted. Any other mode is rejected as unsupported_target.
                    if (!string.Equals(target.Mode ?? "tcp", "tcp", StringComparison.OrdinalIgnoreCase))
                    {
                        await RejectAsync("unsupported_target", "Label printer mode '" + target.Mode + "' is not supported");
                        return;
                    }
                    printer = LabelPrinterFor(target.Host.Trim(), target.Port ?? 9100);
                }

                var job = new PrintJob
                {
                    StockItemId = request.StockItemId,
                    Zpl = request.Zpl,
                    Epc = request.Epc,
                    StockCode = request.StockCode,
                    LabelType = request.LabelType,
                    RequestedBy = request.RequestedBy.ToString(),
                    JobId = request.JobId,
                    LogId = request.LogId,
                    SubIndex = request.SubIndex,
                    SubCount = request.SubCount,
                };

                // A false return means the chosen queue would not take the job, and the server is
                // told queue_full. On success nothing is sent from this method.
                if (!printer.EnqueuePrintJob(job))
                {
                    await RejectAsync("queue_full", "Print queue is full");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing print_label request for stock item {StockItemId}", request.StockItemId);
                try
                {
                    // Unlike the checks above, an exception is reported through
                    // SendPrintResultAsync with success false and no error code, not through
                    // RejectPrintAsync.
                    await _socketService.SendPrintResultAsync(request.StockItemId, false, null, ex.Message);
                }
                catch (Exception sendEx)
                {
                    _logger.LogError(sendEx, "Could not report print_label failure for stock item {StockItemId}", request.StockItemId);
                }
            }
        }

        /// <summary>
        /// The printer service for a label printer named by a job: the configured printer when it is
        /// that one, else a queue of its own, created on first use.
        /// </summary>
        private PrinterService LabelPrinterFor(string host, int port)
        {
            // Both sides are trimmed and the IP comparison ignores case, and the port must match
            // too. A job naming the configured printer therefore shares its queue instead of
            // opening a second connection. This holds only while _printerService exists.
            if (_printerService != null
                && string.Equals(_config.PrinterIp?.Trim(), host, StringComparison.OrdinalIgnoreCase)
                && _config.PrinterPort == port)
            {
                return _printerService;
            }

            // Queues are keyed "host:port", so the same host on two ports gets two queues. A queue
            // created here stays in _labelPrinters and is reused by later jobs.
            return _labelPrinters.GetOrAdd($"{host}:{port}", _ =>
            {
                // The new queue gets a config of its own. It copies only PrinterConfirmPrinted
                // from the main config, and auto-discovery is off so it keeps the address it was
                // given.
                var printerConfig = new ConnectorConfig
                {
                    PrinterEnabled = true,
                    PrinterIp = host,
                    PrinterPort = port,
                    PrinterAutoDiscover = false,
                    PrinterConfirmPrinted = _config.PrinterConfirmPrinted,
                };
                var printer = new PrinterService(printerConfig, _logger);
                // Its completion, status and progress events go to this worker's handlers, so its
                // jobs are reported through the same paths. The queue is started before it is
                // returned.
                printer.PrintCompleted += OnPrintCompleted;
                printer.PrintingStatusChanged += OnPrintingStatusChanged;
                printer.PrintProgress += OnPrintProgress;
                printer.Start();
                _logger.LogInformation("Label printer {Host}:{Port} added (queue of its own)", host, port);
                return printer;
            });
        }

        /// <summary>
        /// Forwards a document print to the document print service and sends back whatever
        /// PrintDocumentResult it returns. When the service is missing, or the call throws, the
        /// handler builds a "failed" result that carries the request's JobId and PrintRef, with
        /// error code no_document_service or exception.
        /// </summary>
        private async void OnPrintDocumentRequested(object? sender, PrintDocumentRequest request)
        {
            try
            {
                // A request with no Parts list is logged as one part. A null PrintRef is logged as
                // "-".
                _logger.LogInformation(
                    "Processing print_document print_ref={PrintRef} job={JobId} delivery={Delivery} type={Type} parts={Parts}",
                    request.PrintRef ?? "-", request.JobId, request.DeliveryNumber, request.PaperworkType, request.Parts?.Count ?? 1);

                if (_documentPrintService == null)
                {
                    await _socketService.SendPrintDocumentResultAsync(new PrintDocumentResult
                    {
                        JobId = request.JobId,
                        PrintRef = request.PrintRef,
                        Status = "failed",
                        ErrorCode = "no_document_service",
                        ErrorMessage = "Document print service not available on this connector",
                    });
                    return;
                }

                var result = await _documentPrintService.PrintAsync(request, CancellationToken.None);
                await _socketService.SendPrintDocumentResultAsync(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing print_document print_ref={PrintRef} job={JobId}", request.PrintRef ?? "-", request.JobId);
                try
                {
                    await _socketService.SendPrintDocumentResultAsync(new PrintDocumentResult
                    {
                        JobId = request.JobId,
                        PrintRef = request.PrintRef,
                        Status = "failed",
                        ErrorCode = "exception",
                        ErrorMessage = ex.Message,
                    });
                }
                catch (Exception sendEx)
                {
                    _logger.LogError(sendEx, "Could not report print_document failure for print_ref={PrintRef} job={JobId}", request.PrintRef ?? "-", request.JobId);
                }
            }
        }

        /// <summary>
        /// Every reply, error replies included, carries the request's RequestId. Windows queues are
        /// listed first and counted in the log, then the network probe is awaited, and both lists
        /// go back together in one reply.
        /// </summary>
        private async void OnListPrintersRequested(object? sender, ListPrintersRequest request)
        {
            try
            {
                if (_documentPrintService == null)
                {
                    await _socketService.SendPrinterListAsync(request.RequestId, new List<WindowsPrintQueue>(),
                        new List<NetworkPrintDevice>(), "Document print service not available on this connector");
                    return;
                }

                var windows = _documentPrintService.ListWindowsQueues();
                _logger.LogInformation("list_printers: {Count} Windows queue(s), now probing the network", windows.Count);
                var network = await _documentPrintService.DiscoverNetworkDevicesAsync(CancellationToken.None);
                await _socketService.SendPrinterListAsync(request.RequestId, windows, network, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling list_printers request");
                try
                {
                    await _socketService.SendPrinterListAsync(request.RequestId, new List<WindowsPrintQueue>(),
                        new List<NetworkPrintDevice>(), ex.Message);
                }
                catch (Exception sendEx)
                {
                    _logger.LogError(sendEx, "Could not report list_printers failure");
                }
            }
        }

        /// <summary>
        /// Async void handler for finished print jobs. It forwards the result and only logs a send
        /// failure, so a lost connection does not raise an exception on the printer service's side.
        /// </summary>
        private async void OnPrintCompleted(object? sender, PrintJobResult result)
        {
            try
            {
                await _socketService.SendPrintResultAsync(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error sending print result for stock item {StockItemId}", result.StockItemId);
            }
        }

        /// <summary>
        /// Restart this company's process for a fresh Sage engine when the Sage login stays stuck -
        /// at most once per SelfRestartMinGap, recorded in the company's state folder.
        /// </summary>
        private bool TrySelfRestart()
        {
            // Works only when the process is scoped to a company and a host lifetime exists to
            // stop it. Otherwise it returns false and nothing is written.
            if (!CompanyContext.IsScoped || _lifetime == null)
            {
                return false;
            }

            // The file holds the time of the last self-restart in round-trip "O" format, in this
            // company's state folder.
            var path = CompanyContext.StatePath("selfrestart.txt");
            try
            {
                // Restarting is refused only when the file exists, parses as a date, and that time
                // is less than SelfRestartMinGap ago. A missing or unreadable timestamp lets the
                // restart go ahead.
                if (File.Exists(path)
                    && DateTime.TryParse(File.ReadAllText(path).Trim(), null, DateTimeStyles.RoundtripKind, out var last)
                    && DateTime.UtcNow - last < SelfRestartMinGap)
                {
                    _logger.LogWarning("Not restarting for the stuck Sage login again - last restart was {Last:u}", last);
                    return false;
                }
                // The new time is written before the restart is requested. The next process
                // therefore sees it even if this one is killed during shutdown.
                File.WriteAllText(path, DateTime.UtcNow.ToString("O"));
            }
            catch (Exception ex)
            {
                // If the file cannot be read or written, the restart is skipped. The gap cannot be
                // checked or recorded without it.
                _logger.LogWarning(ex, "Could not record the self-restart - not restarting");
                return false;
            }

            _logger.LogWarning(
                "Sage says {User} is already in use after {N} tries - restarting this company's process for a fresh Sage engine (exit code {Code}).",
                _config.SageUsername, _loginInUseStreak, SelfRestartExitCode);
            return RequestFreshProcess("Sage login stuck (username already in use)", "fresh_process");
        }

        /// <summary>
        /// Ask the host to stop so the supervisor starts this company's process again (exit code
        /// SelfRestartExitCode). Only the first ask counts; a background thread ends the process
        /// outright if it has not exited in time.
        /// </summary>
        private bool RequestFreshProcess(string reason, string kind)
        {
            // A hung-Sage request sets _exitingForHungSage even when another caller already
            // started the exit.
            var hungSage = kind == "sdo_hang";
            if (!CompanyContext.IsScoped || _lifetime == null)
            {
                return false;
            }
            if (hungSage)
            {
                _exitingForHungSage = true;
            }
            // Exchange sets the flag to 1 atomically. A caller that finds it already at 1 returns
            // true without writing a second intent or starting a second exit thread. It also makes
            // CheckSdoSessionAsync and CheckHungSageCallAsync return early from then on.
            if (Interlocked.Exchange(ref _exitingForFreshProcess, 1) == 1)
            {
                return true;
            }

            // Set before StopApplication so that an ordinary shutdown also ends with
            // SelfRestartExitCode.
            Environment.ExitCode = SelfRestartExitCode;
            try
            {
                var intentPath = ExitIntent.PathFor(ConnectorConfig.AppDataDirectory, CompanyContext.Key);
                // The engine ProgID comes from the live SageSdoService when there is one.
                // Otherwise it is built from the configured version, e.g. SageVersion 29 gives
                // "SDOEngine.29", and it is null when the version is 0 or less.
                var record = new ExitIntentRecord
                {
                    Pid = Environment.ProcessId,
                    AtUtc = DateTime.UtcNow,
                    Reason = reason,
                    Kind = kind,
                    SdoProgId = (_sageService as SageSdoService)?.EngineProgId
                        ?? (_config.SageVersion > 0 ? $"SDOEngine.{_config.SageVersion}" : null),
                };
                ExitIntent.Write(intentPath, record);
            }
            catch (Exception ex)
            {
                // A failed intent write is logged only at debug level, and the exit goes ahead
                // without it.
                _logger.LogDebug(ex, "Could not write the exit intent file");
            }

            // The grace period depends on whether the exit is for a hung Sage call.
            var killAfter = ExitIntent.SelfKillAfterFor(hungSage);
            // A background thread, so a shutdown that finishes in time is not held up by it. If
            // the process is still alive after killAfter, the thread logs and ends it with
            // HardExit.
            var exitThread = new Thread(() =>
            {
                Thread.Sleep(killAfter);
                try
                {
                    // The log call is wrapped in an empty catch so that a logger failing during
                    // shutdown cannot stop HardExit from running.
                    _logger.LogError(
                        "This company's process did not exit within {Seconds:0} s of deciding to ({Reason}) - something is still stuck in Sage; ending it now (exit code {Code}).",
                        killAfter.TotalSeconds, reason, SelfRestartExitCode);
                }
                catch
                {
                }
                HardExit(SelfRestartExitCode);
            })
            {
                IsBackground = true,
                Name = "fresh-process-exit",
            };
            exitThread.Start();

            // Starts the host's graceful shutdown. The exit thread stays armed in case that
            // shutdown stalls.
            _lifetime.StopApplication();
            return true;
        }

        /// <summary>
        /// On Windows, TerminateProcess ends the current process at once with the given code and
        /// does not run shutdown code. Environment.Exit is the fallback off Windows, or if that
        /// call throws.
        /// </summary>
        private static void HardExit(int code)
        {
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    TerminateProcess(GetCurrentProcess(), (uint)code);
                }
                catch
                {
                }
            }
            Environment.Exit(code);
        }

        /// <summary>
        /// Runs only for a SageSdoService. It reports a recovery once per TakeRecovered, then
        /// decides whether a session restart goes ahead, waits, or gives up, and finally sends any
        /// owed alert and saves dirty state.
        /// </summary>
        private async Task CheckSdoSessionAsync(CancellationToken ct)
        {
            if (_sageService is not SageSdoService sdo)
            {
                return;
            }

            var health = sdo.SessionHealth;
            // Publishes the restart count to the status before any decision, so it stays current
            // even when this check returns early.
            _status.SdoSessionRestartsLastHour = health.RestartsInLastHour;

            if (health.TakeRecovered())
            {
                _logger.LogWarning("SDO: Sage creates SDO objects again after the connector had given up");
                await SendSdoSessionAsync("back", SdoCompanyLabel() + "'s connector can open Sage again.", health);
            }

            // A recorded hung step is handled by CheckHungSageCallAsync, and once an exit is under
            // way no new restart is started.
            if (health.HungStep != null || Volatile.Read(ref _exitingForFreshProcess) == 1)
            {
                return;
            }

            // A session restart waits for a Sage write in flight, but not beyond SdoRestartWriteWait.
            if (health.Peek() != SdoSessionAction.RestartSession)
            {
                // No restart is pending, so any earlier deferral is cleared and the next wait
                // starts fresh.
                _sdoRestartDeferredSince = null;
            }
            else if (_writeService.IsWriteInProgress)
            {
                // The ??= keeps the first stamp, so the wait is measured from when the deferral
                // began and not from the latest check.
                _sdoRestartDeferredSince ??= DateTime.UtcNow;
                if (DateTime.UtcNow - _sdoRestartDeferredSince.Value < SdoRestartWriteWait)
                {
                    _logger.LogDebug("SDO: session restart waiting for the Sage write in flight");
                    // Owed alerts are still sent while the restart waits.
                    await TellOwedSdoAlertAsync(health);
                    return;
                }
                _logger.LogWarning("SDO: a Sage write has been in flight for {Min} min on a dead session - restarting anyway",
                    SdoRestartWriteWait.TotalMinutes);
            }

            // Read before Evaluate so that the stop log fires only on the check where the state
            // turns to stopped.
            var wasStopped = health.Stopped;
            switch (health.Evaluate())
            {
                case SdoSessionAction.RestartSession:
                    _sdoRestartDeferredSince = null;
                    if (health.GaveUp)
                    {
                        // One is added because this retry is about to run and RetriesAfterGiveUp
                        // does not count it yet.
                        _logger.LogWarning("SDO: retry {N} of {Max} after giving up", health.RetriesAfterGiveUp + 1, SdoSessionHealth.MaxRetriesAfterGiveUp);
                    }
                    await RestartSdoSessionAsync(health, ct);
                    break;
                case SdoSessionAction.GiveUp:
                    _logger.LogError(
                        "SDO: the Sage session was restarted {N} times in the last hour and still cannot create SDO objects. It will try at most {Max} more times, as the hour moves on, then stop. Check the Sage services on {Machine}.",
                        health.RestartsInLastHour, SdoSessionHealth.MaxRetriesAfterGiveUp, Environment.MachineName);
                    break;
            }

            if (!wasStopped && health.Stopped)
            {
                LogSdoStopped(health);
            }
            await TellOwedSdoAlertAsync(health);
        }

        private void LogSdoStopped(SdoSessionHealth health)
        {
            _logger.LogError(
                "SDO: stopped restarting the Sage session after {N} attempts ({Max} after giving up). It will not try again until Sage works or the Sage Connector service is restarted. Check the Sage 50 services on {Machine}.",
                health.EpisodeRestarts, SdoSessionHealth.MaxRetriesAfterGiveUp, Environment.MachineName);
        }

        /// <summary>
        /// The semaphore lets only one caller at a time read OwedAlert, send it and mark it told.
        /// Without it, two overlapping checks could send the same alert twice.
        /// </summary>
        private async Task TellOwedSdoAlertAsync(SdoSessionHealth health)
        {
            await _sdoAlertGate.WaitAsync();
            try
            {
                await TellOwedSdoAlertCoreAsync(health);
            }
            finally
            {
                _sdoAlertGate.Release();
            }
        }

        private async Task TellOwedSdoAlertCoreAsync(SdoSessionHealth health)
        {
            // "stopped" gets the stopped text. Any other owed value gets the gave-up text with the
            // hourly restart count.
            var owed = health.OwedAlert;
            if (owed != null)
            {
                var company = SdoCompanyLabel();
                var machine = Environment.MachineName;
                var message = owed == "stopped"
                    ? $"{company}'s Sage connector can't open Sage and has stopped retrying after {health.EpisodeRestarts} attempts. "
                      + $"Check the Sage 50 services on {machine}, then restart the Sage Connector service."
                    : $"{company}'s Sage connector can't open Sage: check the Sage 50 services on {machine}. "
                      + $"It restarted its Sage session {health.RestartsInLastHour} times in the last hour and Sage still would "
                      + "not create SDO objects, so nothing is reaching Sage or coming from it. It will try up to "
                      + $"{SdoSessionHealth.MaxRetriesAfterGiveUp} more times, about every 20 minutes, then stop.";
                // MarkTold runs only after a successful send. A failed send leaves the alert owed,
                // so a later check tries it again.
                if (await SendSdoSessionAsync(owed, message, health))
                {
                    health.MarkTold(owed);
                }
            }

            // Health state is written only when TakeDirty reports a change since the last save.
            if (health.TakeDirty())
            {
                SaveSdoState(health);
            }
        }

        /// <summary>
        /// Drop the Sage session and log in again (two tries). A Sage call that hangs while doing so
        /// restarts the process instead; a login that keeps failing does too when a supervisor is there.
        /// </summary>
        private async Task RestartSdoSessionAsync(SdoSessionHealth health, CancellationToken ct)
        {
            // Captured first so the logs use the failure count as it stood when the restart began.
            var failures = health.ConsecutiveFailures;
            health.BeginRestart();
            if (health.TakeDirty())
            {
                SaveSdoState(health);
            }
            _status.SdoSessionRestartsLastHour = health.RestartsInLastHour;

            _logger.LogWarning(
                "SDO: Sage would not create SDO objects {N} time(s) in a row and the StockRecords probe failed - dropping the Sage session and logging in again in {Delay}s",
                failures, SdoSessionHealth.ReloginDelay.TotalSeconds);

            // Marks a Sage login as under way for the whole drop and re-login.
            _sageConnectInProgress = true;
            var loggedIn = false;
            string? hungStep = null;
            Task? hungCall = null;
            try
            {
                // The status is saved before any Sage call, so it shows the restart even if the
                // calls below hang.
                _status.IsSageConnected = false;
                _status.SageError = "Restarting the Sage session: Sage would not create SDO objects";
                _status.SageErrorKind = "sdo_session";
                _status.Save();

                // Disconnect runs under a timeout. A timeout counts as a hung step and keeps the
                // Task that is still running, while an error is only logged and the re-login still
                // goes ahead.
                var dropped = await SageCallGuard.RunAsync(() => { _sageService.Disconnect(); },
                    SageCallGuard.SdoCallTimeout, "drop the Sage session", ct);
                if (dropped.TimedOut)
                {
                    hungStep = "dropping the Sage session";
                    hungCall = dropped.Call;
                }
                else if (dropped.Error != null)
                {
                    _logger.LogWarning(dropped.Error, "SDO: error dropping the Sage session");
                }

                // Each attempt first waits ReloginDelay. The loop ends on success, on a hang, or
                // after ReloginAttempts tries, so two failed tries leave loggedIn false.
                for (var attempt = 1; hungStep == null && attempt <= SdoSessionHealth.ReloginAttempts && !loggedIn; attempt++)
                {
                    await Task.Delay(SdoSessionHealth.ReloginDelay, ct);
                    var login = await SageCallGuard.RunAsync<bool>(TryEstablishSageConnection,
                        SageCallGuard.SdoCallTimeout, "log in to Sage", ct);
                    if (login.TimedOut)
                    {
                        hungStep = "logging in to Sage again";
                        hungCall = login.Call;
                        break;
                    }

                    loggedIn = login.Value;
                    if (!loggedIn)
                    {
                        // The guard's exception message is used if there is one, otherwise the
                        // Sage service's LastError.
                        _logger.LogWarning("SDO: logging in to Sage again failed (attempt {A}/{Max}): {Error}",
                            attempt, SdoSessionHealth.ReloginAttempts, login.Error?.Message ?? _sageService.LastError);
                    }
                }
            }
            finally
            {
                // In finally, so health leaves the restarting state even when cancellation throws
                // out of Task.Delay or the guard.
                health.EndRestart(loggedIn);
                if (hungCall != null)
                {
                    // The hung call still owns Sage - the login is in progress until it returns.
                    hungCall.ContinueWith(_ => { _sageConnectInProgress = false; }, TaskScheduler.Default);
                }
                else
                {
                    // Nothing is still running against Sage, so the flag clears at once.
                    _sageConnectInProgress = false;
                }
            }

            // Success: dirty state is saved and the method returns without any process restart.
            if (loggedIn)
            {
                if (health.TakeDirty())
                {
                    SaveSdoState(health);
                }
                _logger.LogWarning("SDO session restarted after {N} failures", failures);
                return;
            }

            if (hungStep != null)
            {
                _status.IsSageConnected = false;
                _status.Save();
                // When the hang used up the last retry, health is stopped. The connector then
                // logs, sends the stopped alert and keeps the process running, because a process
                // restart would not be retried further.
                if (SdoHangWatch.AfterRestartStepTimedOut(health) == SdoHangAction.Stopped)
                {
                    _logger.LogError(
                        "Sage call hung for {Seconds:0}s during {Step}; that was the last retry, so the connector stops restarting this company's Sage session.",
                        SageCallGuard.SdoCallTimeout.TotalSeconds, hungStep);
                    LogSdoStopped(health);
                    await TellOwedSdoAlertAsync(health);
                    return;
                }
                if (health.TakeDirty())
                {
                    SaveSdoState(health);
                }
                // Otherwise state is saved first, so the next process reads it, and the process
                // exits for a fresh Sage engine.
                ExitForHungSageCall(hungStep, SageCallGuard.SdoCallTimeout);
                return;
            }

            // A re-login that failed with health now stopped does not restart the process. The
            // main loop keeps trying on its own interval.
            if (health.Stopped)
            {
                LogSdoStopped(health);
                await TellOwedSdoAlertAsync(health);
                _logger.LogWarning("SDO: not restarting this company's process either; the main loop keeps trying the ordinary Sage login on its usual interval.");
                return;
            }

            if (health.TakeDirty())
            {
                SaveSdoState(health);
            }

            // Same conditions that RequestFreshProcess checks. Without a supervisor only a warning
            // is logged.
            if (CompanyContext.IsScoped && _lifetime != null)
            {
                _logger.LogWarning(
                    "SDO: could not log in to Sage again after {Max} tries - restarting this company's process for a fresh Sage engine (exit code {Code}).",
                    SdoSessionHealth.ReloginAttempts, SelfRestartExitCode);
                RequestFreshProcess("could not log in to Sage again after an SDO session restart", "fresh_process");
            }
            else
            {
                _logger.LogWarning(
                    "SDO: could not log in to Sage again after {Max} tries, and there is no supervisor to restart this process - the main loop keeps trying the login.",
                    SdoSessionHealth.ReloginAttempts);
            }
        }

        /// <summary>
        /// Only SDO sessions track hangs. The hang start is worked back as now minus the elapsed
        /// time, and a warning is logged only when RecordHung returns true.
        /// </summary>
        private void RecordHungSageCall(string step, TimeSpan after)
        {
            if (_sageService is not SageSdoService sdo)
            {
                return;
            }

            if (sdo.SessionHealth.RecordHung(step, DateTime.UtcNow - after))
            {
                _logger.LogWarning("Sage call hung for {Seconds:0}s during {Step}; counting it as a dead SDO session",
                    after.TotalSeconds, step);
            }
        }

        /// <summary>
        /// Turns a recorded hung Sage call into an action: nothing, wait for a write, exit for a
        /// fresh process, or log that it gave up or stopped. Any owed alert is then sent.
        /// </summary>
        private async Task CheckHungSageCallAsync()
        {
            if (_sageService is not SageSdoService sdo)
            {
                return;
            }
            if (Volatile.Read(ref _exitingForFreshProcess) == 1)
            {
                return;
            }

            var health = sdo.SessionHealth;
            // Created on first use and kept for later checks.
            _hangWatch ??= new SdoHangWatch(health, null);

            var action = _hangWatch.Check(_writeService.IsWriteInProgress);
            // Leaving the write wait re-arms the log, so a later wait is logged again once.
            if (action != SdoHangAction.WaitForWrite)
            {
                _hangWriteWaitLogged = false;
            }

            switch (action)
            {
                case SdoHangAction.None:
                    return;
                case SdoHangAction.WaitForWrite:
                    // Logs once per stretch of waiting instead of on every check.
                    if (!_hangWriteWaitLogged)
                    {
                        _logger.LogWarning(
                            "Sage call hung during {Step}; waiting up to {Min} min for the Sage write in flight before restarting this company's process",
                            health.HungStep, SdoHangWatch.WriteWait.TotalMinutes);
                    }
                    _hangWriteWaitLogged = true;
                    return;
                case SdoHangAction.ExitForFreshProcess:
                    _status.SdoSessionRestartsLastHour = health.RestartsInLastHour;
                    if (health.GaveUp)
                    {
                        _logger.LogWarning("SDO: retry {N} of {Max} after giving up", health.RetriesAfterGiveUp, SdoSessionHealth.MaxRetriesAfterGiveUp);
                    }
                    if (health.TakeDirty())
                    {
                        SaveSdoState(health);
                    }
                    // The hang duration is measured from HungSinceUtc. When no start time is
                    // recorded, ProbeHangAfter is used instead.
                    var hungSince = health.HungSinceUtc;
                    if (!ExitForHungSageCall(health.HungStep ?? "a Sage call",
                            hungSince.HasValue ? DateTime.UtcNow - hungSince.Value : SageCallGuard.ProbeHangAfter))
                    {
                        // The exit could not be requested because there is no supervisor. The
                        // restart is closed as failed in health and saved.
                        health.EndRestart(false);
                        if (health.TakeDirty())
                        {
                            SaveSdoState(health);
                        }
                    }
                    return;
                case SdoHangAction.GaveUp:
                    _logger.LogError(
                        "SDO: the Sage session was restarted {N} times in the last hour and a Sage call is hung again. It will try at most {Max} more times, as the hour moves on, then stop. Check the Sage services on {Machine}.",
                        health.RestartsInLastHour, SdoSessionHealth.MaxRetriesAfterGiveUp, Environment.MachineName);
                    break;
                case SdoHangAction.Stopped:
                    LogSdoStopped(health);
                    break;
            }

            await TellOwedSdoAlertAsync(health);
        }

        /// <summary>
        /// Marks Sage as disconnected, with the hung step as the error, and asks for a fresh
        /// process. It returns false when there is no supervisor to restart it.
        /// </summary>
        private bool ExitForHungSageCall(string step, TimeSpan after)
        {
            _status.IsSageConnected = false;
            _status.SageError = "Restarting: a Sage call hung during " + step;
            _status.SageErrorKind = "sdo_session";
            try
            {
                // A failed status save is ignored, so the exit request below still runs.
                _status.Save();
            }
            catch
            {
            }

            // The "sdo_hang" kind sets _exitingForHungSage and selects the hung-Sage grace period
            // in RequestFreshProcess.
            if (RequestFreshProcess("Sage call hung during " + step, "sdo_hang"))
            {
                _logger.LogError("Sage call hung for {Seconds:0}s during {Step}; restarting this company's process (exit code {Code}).",
                    after.TotalSeconds, step, SelfRestartExitCode);
                return true;
            }

            _logger.LogError("Sage call hung for {Seconds:0}s during {Step}, and there is no supervisor to restart this process. Restart the Sage Connector service.",
                after.TotalSeconds, step);
            return false;
        }

        /// <summary>
        /// Names the company in SDO alerts: the last Sage company name when it is not blank, else
        /// the ConnectorId, else the word "This".
        /// </summary>
        private string SdoCompanyLabel()
        {
            if (!string.IsNullOrWhiteSpace(_lastSageCompanyName))
            {
                return _lastSageCompanyName;
            }
            return string.IsNullOrWhiteSpace(_config.ConnectorId) ? "This" : _config.ConnectorId;
        }
    }
}
