using System.Collections.Concurrent;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using Serilog;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SageConnector.Service;

public partial class SyncWorker : BackgroundService
{
    /// <summary>Raised whenever the printer status is read, so the UI can show it.</summary>
    public event EventHandler<PrinterStatus>? PrinterStatusChanged;

    private async Task PrinterStatusLoopAsync(CancellationToken stoppingToken)
    {
        // Wait for the socket to connect first
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // No reading is taken while the socket is down or there is no printer service. The
                // failure count stays where it is during that time.
                if (_socketService.IsConnected && _printerService != null)
                {
                    var status = await _printerService.QueryPrinterStatusAsync();

                    // Busy (a~) = the media sensor can't be read while a job is running - not failed, there just isn't a reading right now. Skip this round rather than reporting "0 labels" or going hunting.
                    if (status.Busy)
                    {
                        // This delay replaces the end-of-loop one, because continue skips it, so a
                        // busy printer is still read about once a minute. A busy reading neither
                        // counts as a failure nor resets the count.
                        await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
                        continue;
                    }

                    // The site is updated first, then the local event is raised.
                    await _socketService.SendPrinterStatusAsync(status);
                    PrinterStatusChanged?.Invoke(this, status);

                    if (status.Online)
                    {
                        _printerConsecutiveFailures = 0;
                        await OnOwnPrinterAnsweringAsync(status, stoppingToken);
                    }
                    else
                    {
                        // The counter grows only on offline readings; busy rounds, polls that
                        // throw and polls made while the socket is down leave it unchanged. It is
                        // reset by an online reading or by taking over a moved printer. With one
                        // poll a minute, discovery runs at failures 3, 10, 20, 30 and so on: about
                        // 3, 10, 20 and 30 minutes into an outage. The first search happens only
                        // at exactly 3, and after that only at multiples of 10.
                        _printerConsecutiveFailures++;

                        // After 3 consecutive failures (3 minutes), try auto-discovery
                        if (_printerConsecutiveFailures == 3 && _config.PrinterAutoDiscover && _printerDiscoveryService != null)
                        {
                            _logger.LogWarning("Printer unreachable at {Ip} after {Count} attempts, running auto-discovery...",
                                _config.PrinterIp, _printerConsecutiveFailures);
                            await RediscoverPrinterAsync(stoppingToken);
                        }
                        // Periodically retry discovery every 10 failures (10 minutes)
                        else if (_printerConsecutiveFailures > 3 && _printerConsecutiveFailures % 10 == 0
                            && _config.PrinterAutoDiscover && _printerDiscoveryService != null)
                        {
                            _logger.LogInformation("Periodic printer re-discovery (failure #{Count})...", _printerConsecutiveFailures);
                            await RediscoverPrinterAsync(stoppingToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A poll that throws is logged only at Debug, and it is not counted as a failure.
                _logger.LogDebug(ex, "Printer status poll failed");
            }

            // This delay is outside the try. When the service stops, the cancelled delay throws
            // and ends the loop by exception. A cancelled delay inside the try is only logged at
            // Debug, and the loop then ends here.
            await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
        }
    }

    /// <summary>The site sent its cabinet settings: apply the shared "check for changes" interval to this connector and report back what was applied.</summary>
    private void OnSiteSentinelIntervalReceived(object? sender, int? seconds)
    {
        // The report back is fire-and-forget: this handler does not wait for it, and does not see
        // if it fails.
        var before = _config.EffectiveSentinelIntervalSeconds;
        _config.SiteSentinelIntervalSeconds = seconds;
        var after = _config.EffectiveSentinelIntervalSeconds;
        // The effective value is read before and after the assignment because it depends on both
        // settings. A null from the site means our own config applies again.
        _logger.LogInformation("Change check every {Seconds}s ({Source}; was {Before}s, config says {Config}s)",
            after, seconds.HasValue ? "the site's setting" : "our own config",
            before, _config.SentinelIntervalSeconds);
        // Report back so the site can show what was ACTUALLY applied, and whether its own setting was the source.
        _ = _socketService.SendConnectorSettingsAppliedAsync(after, _config.SentinelIntervalSeconds, seconds != null);
    }

    /// <summary>The site sent the locations of the other label printers in this cabinet: check those too, so the dispatcher sees which one is actually printing.</summary>
    private void OnWatchLabelPrintersRequested(object? sender, IReadOnlyList<(string Host, int Port)> printers)
    {
        var own = (Host: _config.PrinterIp?.Trim() ?? "", Port: _config.PrinterPort);
        // The configured printer is dropped by host (case-insensitive) and port together. Example:
        // with our own PRN1:9100, the list PRN1:9100, prn1:9101 leaves only prn1:9101. The
        // incoming host is not trimmed, but ours is.
        var watched = printers
            .Where(p => !string.Equals(p.Host, own.Host, StringComparison.OrdinalIgnoreCase) || p.Port != own.Port)
            .ToList();
        // The whole list is swapped, never edited in place. A round already in progress keeps
        // iterating the list it started with.
        _watchedLabelPrinters = watched;
        _logger.LogInformation("Watching {Count} label printer(s) besides our own: {List}",
            watched.Count, watched.Count == 0 ? "none" : string.Join(", ", watched.Select(p => $"{p.Host}:{p.Port}")));
        // Report the first reading now rather than after a full poll cycle.
        _ = CheckWatchedLabelPrintersAsync();
    }

    /// <summary>Keeps the site's picture of its other label printers current: a reading every minute, run separately from the printer-status loop.</summary>
    private async Task WatchedLabelPrintersLoopAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Cancellation while waiting or between rounds ends the loop quietly.
            await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                await CheckWatchedLabelPrintersAsync();
                await Task.Delay(TimeSpan.FromSeconds(60), stoppingToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CheckWatchedLabelPrintersAsync()
    {
        // A caller that finds a round already running returns at once, without queueing. A first
        // reading asked for by a new list is then taken on the next minute's round.
        if (!_socketService.IsConnected || _watchedLabelPrinters.Count == 0)
            return;
        // One round at a time: a printer that does not answer should not be probed twice at once.
        if (!await _watchRound.WaitAsync(0))
            return;
        try
        {
            foreach (var (host, port) in _watchedLabelPrinters)
            {
                // Each printer has its own try, so one that does not answer does not stop the rest
                // of the round.
                try
                {
                    var status = await LabelPrinterFor(host, port).QueryPrinterStatusAsync();
                    // A busy printer has no media reading - the site keeps its last good reading rather than hearing a guess.
                    if (status.Busy)
                        continue;
                    await _socketService.SendLabelPrinterStatusAsync(host, port, status);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Status check of label printer {Host}:{Port} failed", host, port);
                }
            }
        }
        finally
        {
            // The release is in finally, so a failing round cannot block all later ones.
            _watchRound.Release();
        }
    }

    /// <summary>Query printer status and send to site immediately (for request-response pattern).</summary>
    private async Task QueryAndSendPrinterStatusAsync()
    {
        // Without a printer service, this returns without a reply to the site.
        if (_printerService == null) return;
        var status = await _printerService.QueryPrinterStatusAsync();
        await _socketService.SendPrinterStatusAsync(status);
        PrinterStatusChanged?.Invoke(this, status);
    }

    /// <summary>The site asked for the printer's status: answer now rather than waiting for the next poll.</summary>
    private async void OnPrinterStatusRequested(object? sender, EventArgs e)
    {
        try { await QueryAndSendPrinterStatusAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Error handling printer_status_request"); }
    }

    private async void OnCalibrateRequested(object? sender, EventArgs e)
    {
        try
        {
            if (_printerService == null)
            {
                await _socketService.SendCalibrateResultAsync(false, "Printer service not available");
                return;
            }

            _logger.LogInformation("Calibrating printer (~JC)...");
            var (success, message) = await _printerService.SendRawCommandAsync("~JC\r\n");
            // The result is reported before the status is re-read, so the site hears the outcome
            // even if the re-read fails.
            await _socketService.SendCalibrateResultAsync(success, success ? null : message);

            // After calibration, query and send updated labels remaining
            if (success)
            {
                // Calibration gets five seconds before the re-read, while pause, resume and cancel
                // get one. The delay is not tied to the stopping token.
                await Task.Delay(TimeSpan.FromSeconds(5));
                await QueryAndSendPrinterStatusAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling calibrate_printer request");
        }
    }

    private async void OnPausePrinterRequested(object? sender, EventArgs e)
    {
        try
        {
            if (_printerService == null)
            {
                _logger.LogWarning("Pause requested but printer service not available");
                return;
            }

            _logger.LogInformation("Pausing printer (~PP)...");
            var (success, message) = await _printerService.SendRawCommandAsync("~PP\r\n");
            if (success)
            {
                // A failed pause sends nothing to the site; it is only logged.
                await Task.Delay(TimeSpan.FromSeconds(1));
                await QueryAndSendPrinterStatusAsync();
            }
            else
            {
                _logger.LogWarning("Failed to pause printer: {Message}", message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling pause_printer request");
        }
    }

    private async void OnResumeRequested(object? sender, EventArgs e)
    {
        try
        {
            if (_printerService == null)
            {
                _logger.LogWarning("Resume requested but printer service not available");
                return;
            }

            _logger.LogInformation("Resuming printer (~PS)...");
            var (success, message) = await _printerService.SendRawCommandAsync("~PS\r\n");
            if (success)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await QueryAndSendPrinterStatusAsync();
            }
            else
            {
                _logger.LogWarning("Failed to resume printer: {Message}", message);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling resume_printer request");
        }
    }

    /// <summary>A control-panel action aimed at a specific label printer on the network: the command is sent to that printer and its status reported back afterwards.</summary>
    private async void OnPrinterControlRequested(object? sender, PrinterControlRequest request)
    {
        try
        {
            var target = request.Target;
            // Only printers reached over TCP (port 9100 unless another is given) can be driven from here.
            if (!string.Equals(target.Mode ?? "tcp", "tcp", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("printer_control: label printer mode '{Mode}' is not supported", target.Mode);
                return;
            }
            var host = target.Host.Trim();
            // When no port is given, 9100 is used.
            var port = target.Port ?? 9100;
            // The printer object comes from LabelPrinterFor for every action, including the
            // configured printer's own host and port.
            var printer = LabelPrinterFor(host, port);

            // The action is trimmed and lower-cased, so " Pause " matches "pause".
            switch ((request.Action ?? "").Trim().ToLowerInvariant())
            {
                case "pause":
                {
                    _logger.LogInformation("Pausing label printer {Host}:{Port} (~PP)...", host, port);
                    var (ok, message) = await printer.SendRawCommandAsync("~PP\r\n");
                    if (!ok) _logger.LogWarning("Failed to pause {Host}:{Port}: {Message}", host, port, message);
                    break;
                }
                case "resume":
                {
                    _logger.LogInformation("Resuming label printer {Host}:{Port} (~PS)...", host, port);
                    var (ok, message) = await printer.SendRawCommandAsync("~PS\r\n");
                    if (!ok) _logger.LogWarning("Failed to resume {Host}:{Port}: {Message}", host, port, message);
                    break;
                }
                case "cancel_all":
                {
                    _logger.LogInformation("Cancelling all print jobs on {Host}:{Port}...", host, port);
                    var (ok, cancelled, message) = await printer.CancelAllJobsAsync();
                    // The result goes out on the same cancel-print message as the configured
                    // printer's result, and it carries no host or port.
                    await _socketService.SendCancelPrintResultAsync(ok, cancelled, ok ? null : message);
                    break;
                }
                default:
                    // An unknown action returns before the status refresh, so nothing is sent back
                    // to the site.
                    _logger.LogWarning("printer_control: unknown action '{Action}'", request.Action);
                    return;
            }

            await Task.Delay(TimeSpan.FromSeconds(1));
            // The configured printer reports through its usual path. Another printer is reported only when it is not busy: a busy printer has no media reading, and sending one would overwrite the site's last reading with 0.
            if (printer == _printerService)
            {
                // The usual path is taken only when LabelPrinterFor returned the very
                // _printerService instance (reference comparison). It updates the printer-status
                // event as well as the site.
                await QueryAndSendPrinterStatusAsync();
            }
            else
            {
                var status = await printer.QueryPrinterStatusAsync();
                if (!status.Busy)
                    await _socketService.SendLabelPrinterStatusAsync(host, port, status);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling printer_control request");
        }
    }

    private async void OnCancelPrintRequested(object? sender, EventArgs e)
    {
        try
        {
            if (_printerService == null)
            {
                await _socketService.SendCancelPrintResultAsync(false, 0, "Printer service not available");
                return;
            }

            _logger.LogInformation("Cancelling all print jobs...");
            var (success, jobsCancelled, message) = await _printerService.CancelAllJobsAsync();
            await _socketService.SendCancelPrintResultAsync(success, jobsCancelled, success ? null : message);

            // After cancellation, query and send updated labels remaining
            if (success)
            {
                await Task.Delay(TimeSpan.FromSeconds(1));
                await QueryAndSendPrinterStatusAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling cancel_print request");
        }
    }

    private async void OnPrintProgress(object? sender, PrintProgressEventArgs e)
    {
        try
        {
            await _socketService.SendPrintProgressAsync(e);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending print progress");
        }
    }

    private async void OnPrintingStatusChanged(object? sender, PrintingStatusEventArgs e)
    {
        try
        {
            await _socketService.SendPrintingStatusAsync(e.Printing, e.QueueDepth, e.StockCode, e.RequestedBy);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error sending printing status");
        }
    }

    private async Task RediscoverPrinterAsync(CancellationToken stoppingToken)
    {
        if (_printerDiscoveryService == null) return;
        var oldIp = _config.PrinterIp ?? "";
        // An empty or missing stored MAC normalises to "". That is the "never learned" case below.
        var knownMac = NormalizeMac(_config.PrinterMacAddress);

        try
        {
            // No known MAC means there is nothing to identify the printer by: rather than guessing, say so and keep looking at the address that was known.
            if (knownMac.Length == 0)
            {
                _logger.LogWarning("Printer at {Ip} is not answering and its MAC was never learned, so no other printer will be taken in its place. It is treated as offline; set it again on the Label Printer page once it is back.", oldIp);
                await ReportPrinterOfflineAsync(oldIp, "");
                return;
            }

            var printers = await _printerDiscoveryService.DiscoverPrintersAsync(stoppingToken);

            // Discovery entries without a MAC are resolved here.
            foreach (var candidate in printers)
            {
                // A MAC that cannot be resolved becomes "". That normalises to "", which never
                // equals the known MAC, because a known MAC is never empty at this point.
                if (string.IsNullOrEmpty(candidate.MacAddress))
                    candidate.MacAddress = _printerDiscoveryService.ResolveMacAddress(candidate.IpAddress) ?? "";
            }

            // Both sides are normalised before comparing. Example: "AA-BB-CC-DD-EE-FF" and
            // "aa:bb:cc:dd:ee:ff" match. If several candidates share the MAC, the first one wins.
            var match = printers.FirstOrDefault(p => NormalizeMac(p.MacAddress) == knownMac);
            if (match == null)
            {
                _logger.LogWarning("Printer {Mac} (last at {Ip}) is not on the network ({Count} other Zebra(s) answered). Treated as offline; keeping {Ip} and looking again in 10 minutes.",
                    knownMac, oldIp, printers.Count, oldIp);
                await ReportPrinterOfflineAsync(oldIp, knownMac);
                return;
            }

            // If the printer is still at the same address, nothing changes. The failure count is
            // not reset, so the periodic searches go on while it stays offline.
            if (string.Equals(match.IpAddress, oldIp, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation("Re-discovery found printer {Mac} still at {Ip} (answered on {Found}); keeping port {Port}.",
                    knownMac, oldIp, match.Port, _config.PrinterPort);
                return;
            }

            // The printer moved: adopt its new address.
            await _printerDiscoveryService.EnrichPrinterDetailsAsync(match, stoppingToken);
            // Only the address is taken over. The configured port is kept, even if the printer was
            // found on another port.
            _config.PrinterIp = match.IpAddress;
            _config.PrinterEnabled = true;
            _config.Save();
            // The new address is saved before the service is restarted.
            _printerService?.Start();
            // Resetting the failure count, the offline flag and the identity-check time stops an
            // immediate second search or identity check against the new address.
            _printerConsecutiveFailures = 0;
            _printerReportedOffline = false;
            _printerIdentityCheckedUtc = DateTime.UtcNow;

            var note = $"The label printer {match.ModelName} ({knownMac}) moved from {oldIp} to {match.IpAddress}; "
                       + $"the connector found it by its MAC and prints to the new address.";
            _logger.LogWarning("Printer re-adopted: {OldIp} -> {NewIp} ({Model}, MAC {Mac})", oldIp, match.IpAddress, match.ModelName, knownMac);
            if (_socketService.IsConnected)
            {
                // The move is reported only while the socket is connected. If it is down, the move
                // is not sent later.
                await _socketService.SendPrinterRecoveryAsync("moved", oldIp, _config.PrinterPort, match.IpAddress, knownMac, match.ModelName, note);
                // Refresh the site's candidate list too, so whoever is reassigning the connector sees the printer where it now is.
                await _socketService.SendDiscoveryResultAsync(printers);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Printer re-discovery failed");
        }
    }

    /// <summary>Tells the site the printer is not there any more - said once, so a dispatcher is not flooded with the same message every ten minutes while it stays away.</summary>
    private async Task ReportPrinterOfflineAsync(string ip, string mac)
    {
        if (_printerReportedOffline) return;
        // The flag is set even when the socket is down, so the offline notice is sent at most once
        // per outage. It is cleared when the printer answers again or is found at a new address.
        _printerReportedOffline = true;

        if (!_socketService.IsConnected) return;

        var note = mac.Length == 0
            ? $"The label printer at {ip} is not answering. Its identity was never learned, so the connector will not switch to another printer; once it is back, press Save on the Label Printer page."
            : $"The label printer at {ip} ({mac}) is not answering and is not anywhere else on the network. Labels wait until it is back; the connector keeps looking.";
        await _socketService.SendPrinterRecoveryAsync("offline", ip, _config.PrinterPort, null, mac, "", note);
    }

    /// <summary>On a normal poll: clears an offline warning once the printer answers again, and every PrinterIdentityInterval makes sure the printer at the configured address is still the one that was set up there. A different device there means the printer has moved; searching fixes the address rather than waiting for an operator to.</summary>
    private async Task OnOwnPrinterAnsweringAsync(PrinterStatus status, CancellationToken stoppingToken)
    {
        var ip = _config.PrinterIp ?? "";

        // The "back" notice is sent only after an offline notice was recorded. It comes before the
        // identity check.
        if (_printerReportedOffline)
        {
            _printerReportedOffline = false;
            if (_socketService.IsConnected)
            {
                await _socketService.SendPrinterRecoveryAsync("back", ip, _config.PrinterPort, null,
                    NormalizeMac(_config.PrinterMacAddress), status.ModelName ?? "", $"The label printer at {ip} is answering again.");
            }
        }

        // Without a discovery service or a configured address, only the offline flag is handled.
        if (_printerDiscoveryService == null || ip.Length == 0) return;
        if (DateTime.UtcNow - _printerIdentityCheckedUtc < PrinterIdentityInterval) return;
        // The time is stamped before the check itself, so a check that resolves nothing or
        // triggers a search is not repeated on every poll.
        _printerIdentityCheckedUtc = DateTime.UtcNow;

        var seenMac = NormalizeMac(_printerDiscoveryService.ResolveMacAddress(ip));
        if (seenMac.Length == 0) return; // not on this LAN (printer behind a router) - cannot verify identity this way

        var knownMac = NormalizeMac(_config.PrinterMacAddress);
        if (knownMac.Length == 0)
        {
            // The printer was set up without its MAC - learn it now rather than needing a re-discovery.
            _config.PrinterMacAddress = seenMac;
            // The MAC is learned once, from whatever device answers at the configured address at
            // the first check.
            _config.Save();
            _logger.LogInformation("Learned the label printer's MAC: {Ip} is {Mac}", ip, seenMac);
            return;
        }

        if (seenMac != knownMac)
        {
            // While a different device keeps answering here, this warning and the notice below are
            // repeated once every identity interval.
            _logger.LogWarning("A different device ({Seen}) answers at {Ip}, where printer {Known} should be. Looking for it.", seenMac, ip, knownMac);
            if (_socketService.IsConnected)
                await _socketService.SendPrinterRecoveryAsync("wrong_device", ip, _config.PrinterPort, null, knownMac,
                    status.ModelName ?? "", $"A different device ({seenMac}, {status.ModelName}) answers at {ip}, where the label printer {knownMac} should be.");
            // The search either adopts the printer at its new address or reports it offline. The
            // address itself is only changed by the search.
            await RediscoverPrinterAsync(stoppingToken);
        }
    }

    /// <summary>
    /// Example: " AA-BB-CC-DD-EE-FF " becomes "aa:bb:cc:dd:ee:ff", and null becomes "".
    /// </summary>
    private static string NormalizeMac(string? mac) =>
        (mac ?? "").Trim().Replace('-', ':').ToLowerInvariant();

    private async Task AutoDiscoverPrinterAsync(CancellationToken stoppingToken)
    {
        // Wait a moment for services to start
        await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
        // This runs after the ten-second wait, so a missing discovery service just ends setup with
        // nothing logged.
        if (_printerDiscoveryService == null) return;

        try
        {
            _logger.LogInformation("Auto-discovering printer (PrinterIp is empty)...");
            var printers = await _printerDiscoveryService.DiscoverPrintersAsync(stoppingToken);
            if (printers.Count > 0)
            {
                // The first printer that answered is taken. Nothing else is compared.
                var best = printers[0];
                await _printerDiscoveryService.EnrichPrinterDetailsAsync(best, stoppingToken);
                _logger.LogInformation("Auto-discovered printer at {Ip} ({Model}), configuring...", best.IpAddress, best.ModelName);

                // Resolve MAC address
                var mac = _printerDiscoveryService.ResolveMacAddress(best.IpAddress);
                if (!string.IsNullOrEmpty(mac))
                    best.MacAddress = mac;

                _config.PrinterIp = best.IpAddress;
                // Unlike re-discovery, first-time setup takes the port the printer was found on.
                _config.PrinterPort = best.Port;
                _config.PrinterEnabled = true;
                // If no MAC is resolved, the stored MAC is left unchanged. An empty MAC is learned
                // later by the identity check on a normal poll.
                if (!string.IsNullOrEmpty(best.MacAddress))
                    _config.PrinterMacAddress = best.MacAddress;
                _config.Save();
                _logger.LogInformation("Printer MAC: {Mac}", best.MacAddress);
                _printerService?.Start();

                // The candidate list is sent only if the socket is already connected.
                if (_socketService.IsConnected)
                    await _socketService.SendDiscoveryResultAsync(printers);
            }
            else
            {
                _logger.LogWarning("Auto-discovery found no printers");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Auto-discovery failed");
        }
    }

}
