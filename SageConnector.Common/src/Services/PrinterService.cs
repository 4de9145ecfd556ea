using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>Queues and sends ZPL label jobs to the configured network label printer.</summary>
public class PrinterService {
    private readonly ConnectorConfig _config;
    private readonly ILogger? _logger;
    private readonly Channel<PrintJob> _queue;
    private Task? _consumerTask;
    private Task? _stoppedConsumer;
    private CancellationTokenSource? _cts;

    private const int PollMilliseconds = 150;

    public event EventHandler<PrintJobResult>? PrintCompleted;

    /// <summary>
    /// Fires whenever the printer's busy state changes (a job starts, a job
    /// finishes, or the queue is cancelled).
    /// </summary>
    public event EventHandler<PrintingStatusEventArgs>? PrintingStatusChanged;

    // In-flight counter: incremented when a job is taken for printing, decremented when
    // its print attempt finishes.
    private int _jobsInHand;
    /// <summary>
    /// This includes gathered jobs because the consumer moves everything off the channel into
    /// _gathered as soon as it runs.
    /// </summary>
    public int QueueDepth => _queue.Reader.Count + GatheredCount;
    public bool IsBusy => QueueDepth > 0 || Volatile.Read(ref _jobsInHand) > 0;

    private DateTime _lastJobFinishedUtc = DateTime.MinValue;
    /// <summary>UTC timestamp when the most recent print attempt finished.</summary>
    public DateTime LastJobFinishedUtc => _lastJobFinishedUtc;

    public PrinterService(ConnectorConfig config, ILogger<PrinterService>? logger = null)
        : this(config, (ILogger?)logger) { }

    public PrinterService(ConnectorConfig config, ILogger? logger) {
        _config = config;
        _logger = logger;
        // Bounded so a misbehaving caller can't blow up memory.
        _queue = Channel.CreateBounded<PrintJob>(new BoundedChannelOptions(2000) {
            FullMode = BoundedChannelFullMode.Wait,
        });
    }

    public void Start() {
        // Start does nothing while a consumer task is set. Stop clears it so Start can run again;
        // the new consumer then begins once the stopped one has finished the job in its hands.
        if (_consumerTask != null) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var stopped = _stoppedConsumer ?? Task.CompletedTask;
        _consumerTask = Task.Run(async () => { await stopped; await ConsumeAsync(token); });
        _logger?.LogInformation("PrinterService started (printer: {Ip}:{Port}, enabled: {Enabled})",
            _config.PrinterIp, _config.PrinterPort, _config.PrinterEnabled);
    }

    public bool EnqueuePrintJob(PrintJob job) {
        if (_queue.Writer.TryWrite(job)) {
            _logger?.LogInformation("Print job enqueued for stock item {StockItemId}", job.StockItemId);
            return true;
        }
        _logger?.LogWarning("Print queue full, rejecting job for stock item {StockItemId}", job.StockItemId);
        return false;
    }

    // Generation counter bumped on every Cancel All; a job loop that sees it change
    // aborts instead of printing into the freshly cleared buffer.
    private int _bufferClearedGeneration;

    /// <summary>Drain the local queue AND send a Cancel-All (~JA) to the printer
    /// so any job already sitting in its memory buffer is dropped.</summary>
    public async Task<(bool Success, int Drained, string Message)> CancelAllJobsAsync() {
        var drained = 0;
        while (_queue.Reader.TryRead(out _)) drained++;
        // Also drain any jobs we've already pulled off the channel into the print
        // gather buffer but not printed yet.
        lock (_gathered) {
            // Bumped under the lock the consumer takes a job under, so a job taken before the wipe
            // sees it and one taken after it was queued after it.
            Interlocked.Increment(ref _bufferClearedGeneration);
            // Jobs the consumer has already removed from _gathered are not counted here. They are
            // stopped through the generation check instead.
            drained += _gathered.Count;
            _gathered.Clear();
        }
        _logger?.LogInformation("Drained {Count} job(s) from print queue", drained);
        // The ~JA here is the printer-side cleanup that pairs with the local drain above.
        var (sent, message) = await SendRawCommandAsync("~JA\r\n");
        if (sent) {
            _logger?.LogInformation("Cancel All (~JA) sent to printer, {Drained} queued job(s) cleared", drained);
            // The idle event fires only when ~JA was sent. The drained count is returned either
            // way, and drained jobs never raise PrintCompleted.
            PrintingStatusChanged?.Invoke(this, new PrintingStatusEventArgs { Printing = false, QueueDepth = 0 });
        }
        else {
            _logger?.LogWarning("Failed to send Cancel All to printer: {Message}", message);
        }
        return (sent, drained, message);
    }

    /// <summary>
    /// Snapshot of the printer's current state: online/error, plus — when
    /// reachable — its printhead density (dpi) and installed label stock size,
    /// read from the printer itself.
    /// </summary>
    public async Task<PrinterStatus> QueryPrinterStatusAsync() {
        if (string.IsNullOrWhiteSpace(_config.PrinterIp)) {
            return new PrinterStatus { QueriedAt = DateTime.UtcNow, ErrorMessage = "Printer IP not configured" };
        }
        try {
            return await PrinterGate.RunAsync(_config.PrinterIp, _config.PrinterPort,
                QueryPrinterStatusUngatedAsync, _logger, "status query", TimeSpan.FromSeconds(30));
        }
        catch (TimeoutException ex) {
            // Another command still has the session — the printer is mid-job, i.e. busy but fine.
            return new PrinterStatus {
                QueriedAt = DateTime.UtcNow,
                Online = true,
                Busy = true,
                ErrorMessage = ex.Message,
            };
        }
    }

    private async Task<PrinterStatus> QueryPrinterStatusUngatedAsync() {
        var status = new PrinterStatus { QueriedAt = DateTime.UtcNow };
        try {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(_config.PrinterIp, _config.PrinterPort, cts.Token);

            var stream = client.GetStream();
            stream.ReadTimeout = 3000;
            stream.WriteTimeout = 3000;
            status.Online = true;

            // ~HI returns model + firmware
            ParseHostIdentification(await SendCommandAsync(stream, "~HI\r\n"), status);

            // ~HS is the headline status read: paper/ribbon/head/pause flags and the label length
            ParseHostStatus(await SendCommandAsync(stream, "~HS\r\n"), status);

            // Optional depth reads — SGD on printers that implement it,
            // silently skipped (timeout / empty) on ones that don't.
            if (int.TryParse(CleanSgdValue(await SendSgdGetvarAsync(stream, "head.resolution.in_dpi")), out var dpi))
                status.Dpi = dpi;
            if (int.TryParse(CleanSgdValue(await SendSgdGetvarAsync(stream, "zpl.label_length")), out var labelLength))
                status.LabelHeightDots = labelLength; // overrides the ~HS value
            if (int.TryParse(CleanSgdValue(await SendSgdGetvarAsync(stream, "ezpl.print_width")), out var width))
                status.LabelWidthDots = width;
            var mediaType = CleanSgdValue(await SendSgdGetvarAsync(stream, "ezpl.media_type"));
            if (!string.IsNullOrEmpty(mediaType))
                status.MediaType = mediaType;

            _logger?.LogInformation(
                "Printer status {Ip}:{Port}: {Model} {Dpi}dpi, media={Width}x{Height}mm ({MediaType}), paperOut={PaperOut}, ribbonOut={RibbonOut}, headOpen={HeadOpen}",
                _config.PrinterIp, _config.PrinterPort, status.ModelName, status.Dpi,
                status.LabelWidthMm, status.LabelHeightMm, status.MediaType,
                status.PaperOut, status.RibbonOut, status.HeadOpen);
        }
        catch (OperationCanceledException) {
            // Only the 5 s connect token raises this. Reads and writes fail through the general
            // catch instead.
            status.Online = false;
            status.ErrorMessage = $"Connection timed out ({_config.PrinterIp}:{_config.PrinterPort})";
            _logger?.LogWarning("Printer status query timed out");
        }
        catch (Exception ex) {
            status.Online = false;
            status.ErrorMessage = $"Connection failed: {ex.Message}";
            _logger?.LogWarning(ex, "Printer status query failed");
        }
        return status;
    }

    /// <summary>
    /// Send a command, wait a short poll interval and return whatever reply is
    /// already available (empty when nothing arrived or the stream failed).
    /// </summary>
    private async Task<string> SendCommandAsync(NetworkStream stream, string command) {
        try {
            var commandBytes = Encoding.ASCII.GetBytes(command);
            await stream.WriteAsync(commandBytes);
            await stream.FlushAsync();
            // Each command waits a fixed 150 ms and then takes a single read of at most 2048
            // bytes. A slower or longer reply comes back empty or cut short.
            await Task.Delay(PollMilliseconds);

            var buffer = new byte[2048];
            var n = 0;
            // ReadAsync is called only when data is already waiting, so this never blocks on a
            // silent printer.
            if (stream.DataAvailable) n = await stream.ReadAsync(buffer, 0, buffer.Length);
            return n > 0 ? Encoding.ASCII.GetString(buffer, 0, n).Trim() : "";
        }
        catch (IOException) {
            // An I/O failure yields an empty string, which every caller treats as "no answer" and
            // skips.
            return "";
        }
    }

    /// <summary>Generic SGD read — response is raw ASCII (typically a quoted string).</summary>
    private async Task<string> SendSgdGetvarAsync(NetworkStream stream, string variable)
        => await SendCommandAsync(stream, $"! U1 getvar \"{variable}\"\r\n");

    /// <summary>Strip surrounding quotes and whitespace from an SGD getvar response.</summary>
    private static string CleanSgdValue(string response) {
        if (string.IsNullOrWhiteSpace(response)) return "";
        // For example, a reply of "\"203\"" becomes 203 and an empty reply becomes "", which the
        // callers skip.
        return response.Trim().Trim('"').Trim();
    }

    /// <summary>Parse a ZPL Host Identification (~HI) response: model,firmware,... comma-separated.</summary>
    internal static void ParseHostIdentification(string response, PrinterStatus status) {
        if (string.IsNullOrWhiteSpace(response)) return;
        var fields = response.Trim('\u0002', '\u0003', ' ', '\r', '\n').Split(',');
        // The model is the first comma field and the firmware is the second. A reply without
        // commas fills only the model.
        if (fields.Length >= 1) status.ModelName = fields[0].Trim().Trim('"');
        if (fields.Length >= 2) status.Firmware = fields[1].Trim().Trim('"');
    }

    /// <summary>
    /// Parse a Host Status Return (~HS) response: STX/ETX-framed, comma-separated
    /// lines — line 1 paper out, pause, label length, formats in buffer, buffer full,
    /// partial format; line 2 head open, ribbon out and labels remaining.
    /// Flags are read by field index, never character offset.
    /// </summary>
    internal static void ParseHostStatus(string response, PrinterStatus status) {
        if (string.IsNullOrWhiteSpace(response)) return;
        // Control characters (STX/ETX) become line breaks: sentences are
        // comma-separated, so no structural content is lost.
        var lines = response
            .Replace("\u0002", "").Replace("\u0003", "\n")
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Contains(','))
            .ToArray();
        if (lines.Length < 1) return;
        // The field indexes are positional. For example, with "030,1,0,1218,002,0,0,1" PaperOut is
        // true, the height becomes 1218 if still unset, FormatsInBuffer is 2 and PartialFormat is
        // true.
        var fields = lines[0].Split(',');
        status.PaperOut = Flag(fields, 1);
        status.Paused = Flag(fields, 2);
        // Stock height from ~HS fills only an unset height. Any value already present wins.
        if (fields.Length > 3 && int.TryParse(fields[3].Trim(), out var stockHeight)
            && status.LabelHeightDots == 0) {
            status.LabelHeightDots = stockHeight;
        }
        status.FormatsInBuffer = Number(fields, 4);
        status.BufferFull = Flag(fields, 5);
        status.PartialFormat = Flag(fields, 7);
        // If the second sentence is missing, HeadOpen, RibbonOut and LabelsRemaining keep their
        // defaults, which IsIdle reads as nothing remaining.
        if (lines.Length > 1) {
            var error = lines[1].Split(',');
            status.HeadOpen = Flag(error, 2);
            status.RibbonOut = Flag(error, 3);
            status.LabelsRemaining = Number(error, 8);
        }
    }

    /// <summary>
    /// Only an exact "1" counts as set. A missing field reads as false.
    /// </summary>
    private static bool Flag(string[] fields, int i) => fields.Length > i && fields[i].Trim() == "1";

    /// <summary>
    /// A missing or non-numeric field reads as 0, which IsIdle treats as empty.
    /// </summary>
    private static int Number(string[] fields, int i) =>
        fields.Length > i && int.TryParse(fields[i].Trim(), out var n) ? n : 0;

    /// <summary>
    /// Send a raw command to the printer (for admin/sync operations like GETVAR checks).
    /// </summary>
    public async Task<(bool Success, string Message)> SendRawCommandAsync(string command) {
        if (string.IsNullOrWhiteSpace(_config.PrinterIp)) {
            return (false, "Printer IP not configured");
        }
        try {
            // No explicit gate timeout is passed here, unlike the status query (30 s) and the
            // connection test (15 s).
            return await PrinterGate.RunAsync(_config.PrinterIp, _config.PrinterPort, () => SendRawCommandUngatedAsync(command), _logger, "raw command");
        }
        catch (TimeoutException ex) {
            // Another print owns the printer's one session.
            _logger?.LogError("Print gate timed out sending a raw command: {Message}", ex.Message);
            return (false, ex.Message);
        }
    }

    private async Task<(bool Success, string Message)> SendRawCommandUngatedAsync(string command) {
        try {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(_config.PrinterIp, _config.PrinterPort, cts.Token);

            var stream = client.GetStream();
            stream.WriteTimeout = 5000;
            var cmdBytes = Encoding.ASCII.GetBytes(command);
            await stream.WriteAsync(cmdBytes, cts.Token);
            await stream.FlushAsync(cts.Token);

            _logger?.LogInformation("Sent raw command to printer ({Bytes} bytes)", cmdBytes.Length);
            // Success means only that the bytes were written. No reply is read.
            return (true, "Command sent successfully");
        }
        catch (OperationCanceledException) {
            _logger?.LogWarning("Raw command send timed out");
            return (false, $"Connection timed out ({_config.PrinterIp}:{_config.PrinterPort})");
        }
        catch (Exception ex) {
            _logger?.LogError(ex, "Raw command send failed");
            return (false, $"Send failed: {ex.Message}");
        }
    }

    /// <summary>Probe the printer's TCP endpoint. Returns true if it accepts the connection within 5s.</summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync() {
        if (string.IsNullOrWhiteSpace(_config.PrinterIp)) {
            return (false, "Printer IP not configured");
        }
        try {
            return await PrinterGate.RunAsync(_config.PrinterIp, _config.PrinterPort, TestConnectionUngatedAsync,
                _logger, "connection test", TimeSpan.FromSeconds(15));
        }
        catch (TimeoutException) {
            // The link is live but another operation owns the printer's one session right now.
            return (true, $"Printer {_config.PrinterIp}:{_config.PrinterPort} is reachable but busy printing");
        }
    }

    private async Task<(bool Success, string Message)> TestConnectionUngatedAsync() {
        try {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(_config.PrinterIp, _config.PrinterPort, cts.Token);
            return (true, $"Connected to {_config.PrinterIp}:{_config.PrinterPort}");
        }
        catch (OperationCanceledException) {
            return (false, $"Connection timed out ({_config.PrinterIp}:{_config.PrinterPort})");
        }
        catch (Exception ex) {
            return (false, $"Connection failed: {ex.Message}");
        }
    }

    // Print-gather buffer: jobs pulled off the channel but not printed yet. The consumer
    // drains the channel into it and prints in (LogId, SubIndex, EnqueuedAt) order.
    private readonly List<PrintJob> _gathered = new();
    private static readonly TimeSpan UnreachableCeiling = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan StoppedCeiling = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan PrintingCeiling = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan InGateSlice = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan BetweenSlices = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan HeartbeatEvery = TimeSpan.FromSeconds(10);

    /// <summary>Emitted while a job is waiting on the printer — paper out, ribbon out, buffer full,
    /// printer unreachable — so the tray can show "waiting" and the reason.</summary>
    public event EventHandler<PrintProgressEventArgs>? PrintProgress;

    private sealed class SliceOutcome {
        public SliceStep Step { get; init; }
        public PrintJobResult? Result { get; init; }
        public string Reason { get; init; } = "";
        public bool Sent { get; init; }
        public int FormatsInBuffer { get; init; }
    }

    private enum SliceStep {
        Done,    // finished one way or another — Result
        Wait,    // gate released; the caller waits, reports, re-checks the wipe generation, and slices again
        Legacy,  // printer did not answer ~HS — legacy send path
    }

    private static SliceOutcome Wait(string reason, bool sent, PrinterStatus? st = null) =>
        new SliceOutcome { Step = SliceStep.Wait, Reason = reason, Sent = sent, FormatsInBuffer = st?.FormatsInBuffer ?? 0 };

    /// <summary>The reason the printer cannot take a label right now, or null when it is ready.</summary>
    internal static string? StopReason(PrinterStatus st) {
        // The checks run in priority order and only the first match is reported. For example,
        // paper out with the head open reports "paper_out".
        if (st.PaperOut) return "paper_out";
        if (st.RibbonOut) return "ribbon_out";
        if (st.HeadOpen) return "head_open";
        if (st.Paused) return "paused";
        return null;
    }

    /// <summary>Idle: nothing held at the printer — no format in the buffer, no labels remaining
    /// and no partially-printed format.</summary>
    internal static bool IsIdle(PrinterStatus st) =>
        st.FormatsInBuffer == 0 && st.LabelsRemaining == 0 && !st.PartialFormat;

    // generation is the Cancel All generation captured when the job was taken from the buffer. It
    // is checked again after every slice and before the label is sent, so a Cancel All while this
    // job waits stops it from printing into the wiped buffer.
    private async Task<PrintJobResult> ProcessJobAsync(PrintJob job, int generation) {
        // Without print confirmation (disabled, no printer, or a printer without ~HS)
        // the job goes through the fire-and-forget legacy path.
        if (!_config.PrinterConfirmPrinted
            || string.IsNullOrWhiteSpace(_config.PrinterIp)
            || DateTime.UtcNow < _hostStatusUnsupportedUntil) {
            return await ProcessJobLegacyAsync(job, generation);
        }
        var what = $"label for {job.StockCode ?? job.StockItemId.ToString()}";
        var sent = false;
        var reason = "";
        var reasonSince = DateTime.UtcNow;
        var lastBeat = DateTime.MinValue;
        var everHeld = false;
        _logger?.LogInformation("Printing label for stock item {StockItemId} job={JobId} sub={Sub} ({LabelType})",
            job.StockItemId, job.JobId ?? "n/a", job.SubIndex, job.LabelType ?? "standard");
        for (; ;) {
            // After a Cancel-All this job must NOT print.
            if (Volatile.Read(ref _bufferClearedGeneration) != generation) {
                return BufferCleared(job);
            }
            SliceOutcome slice;
            try {
                var alreadySent = sent; // a ref local cannot be captured inside the slice lambda
                slice = await PrinterGate.RunAsync(_config.PrinterIp, _config.PrinterPort,
                    () => PrintSliceAsync(job, alreadySent, generation), _logger, what);
            }
            catch (TimeoutException) {
                // The session stayed with someone else for the whole slice — the label waits its turn.
                slice = Wait("busy", sent);
            }
            if (slice.Step == SliceStep.Legacy) {
                return await ProcessJobLegacyAsync(job, generation);
            }
            // This check uses the value of sent from before this slice, so it covers only a label
            // sent in an earlier slice. A label sent within this slice is folded in at the next
            // line and caught by the check at the top of the loop.
            if (sent && Volatile.Read(ref _bufferClearedGeneration) != generation) {
                // Cancelled while the label was already at the printer — report it as not printed.
                return BufferCleared(job);
            }
            // This must follow the cancel check above. Folding slice.Sent in first would make a
            // label sent in this very slice count as already at the printer.
            if (slice.Sent) sent = true;
            if (slice.Step == SliceStep.Done) {
                if (everHeld) {
                    // Clears the tray's "Waiting" notice; a job that printed on the first try stays silent
                    RaiseProgress(job, "printing", "printing", sent, 0, 0);
                }
                return slice.Result!;
            }
            // Waiting: another command may go in now; the label is not lost and nothing prints into a bad state
            var now = DateTime.UtcNow;
            // The ceiling clock restarts whenever the reason changes. For example, 8 min of
            // paper_out followed by "printing" starts a fresh 10 min window, so a job whose
            // reasons keep alternating never reaches a ceiling.
            if (slice.Reason != reason) {
                _logger?.LogWarning("Label {JobId}/{Sub} waiting on the printer: {Reason} (sent={Sent}, formats in buffer={Formats})",
                    job.JobId ?? "n/a", job.SubIndex, slice.Reason, sent, slice.FormatsInBuffer);
                reason = slice.Reason;
                reasonSince = now;
                lastBeat = DateTime.MinValue;
            }
            // These reason strings must match the ones produced by StopReason and Wait. An unknown
            // reason such as "busy", "printing" or "buffer_full" falls to PrintingCeiling.
            var ceiling = reason switch {
                "unreachable" => UnreachableCeiling,
                "paper_out" or "ribbon_out" or "head_open" or "paused" => StoppedCeiling,
                _ => PrintingCeiling,
            };
            if (now - reasonSince > ceiling) {
                // Past the ceiling the job fails; a label that was already sent is never resent.
                return sent
                    ? Failed(job, "print_unconfirmed",
                        $"Sent to the printer but not confirmed printed after {ceiling.TotalMinutes:0} min ({reason}). Print again to resend it.")
                    : Failed(job, reason == "unreachable" ? "printer_unreachable" : "printer_stopped",
                        $"Printer could not take the label for {ceiling.TotalMinutes:0} min ({reason}). Nothing was sent.");
            }
            // lastBeat starts at DateTime.MinValue, so the first wait reports at once and later
            // ones every 10 s. everHeld is set only once an event has gone out.
            if (now - lastBeat >= HeartbeatEvery) {
                everHeld = true;
                // The seconds count from when the current reason began. For example, 95 s into
                // paper_out reports 95.
                RaiseProgress(job, "waiting", reason, sent, slice.FormatsInBuffer, (int)(now - reasonSince).TotalSeconds);
                lastBeat = now;
            }
            await Task.Delay(BetweenSlices); // the gate is released in between, so other commands can go in
        }
    }

    /// <summary>
    /// One bounded slice of the confirmed-print protocol, holding the printer gate. Before the
    /// label is sent it checks ~HS and sends only when the printer is ready and idle; after the
    /// label is in it polls ~HS until two idle reads in a row confirm the print. RFID labels
    /// have their readback verified on the same connection.
    /// </summary>
    private async Task<SliceOutcome> PrintSliceAsync(PrintJob job, bool alreadySent, int generation) {
        using var client = new TcpClient();
        try {
            using (var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
                await client.ConnectAsync(_config.PrinterIp, _config.PrinterPort, connectCts.Token);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException) {
            // Only connect failures map to "unreachable". Any other exception leaves the slice and
            // the gate.
            return Wait("unreachable", sent: alreadySent);
        }
        var stream = client.GetStream();
        stream.WriteTimeout = 10000;
        var st = await ReadHostStatusAsync(stream);
        // A printer that never answered ~HS, with nothing sent yet, switches every job to the
        // legacy path for 5 minutes. This job also goes legacy right away through the Legacy step.
        if (st == null) {
            if (alreadySent) {
                // The printer is part-way through this label — never launch a second one
                return Wait("unreachable", sent: true);
            }
            _logger?.LogWarning("Printer {Ip}:{Port} did not answer ~HS - printing WITHOUT confirmation for the next 5 minutes.",
                _config.PrinterIp, _config.PrinterPort);
            // This is the window checked at the top of ProcessJobAsync. After 5 minutes ~HS is
            // tried again.
            _hostStatusUnsupportedUntil = DateTime.UtcNow.AddMinutes(5);
            return new SliceOutcome { Step = SliceStep.Legacy };
        }
        var sent = alreadySent;
        // One deadline covers both the pre-send idle wait and the post-send confirmation polling,
        // so a single slice holds the gate for at most about 20 s plus one ~HS read.
        var sliceEnd = DateTime.UtcNow + InGateSlice;
        if (!sent) {
            var wait = StopReason(st);
            if (wait != null) return Wait(wait, sent: false, st);
            // The label is sent only once the printer holds nothing. That way a confirmed idle
            // state afterwards belongs to this label and not to an earlier format.
            while (!IsIdle(st)) {
                if (DateTime.UtcNow >= sliceEnd) {
                    // Holding the gate the whole time would starve everything behind this slice
                    return Wait(st.BufferFull ? "buffer_full" : "printing", sent: false, st);
                }
                await Task.Delay(PollMilliseconds);
                st = await ReadHostStatusAsync(stream);
                // Here the printer answered ~HS earlier in this slice, so a missing reply is
                // treated as a transient wait and does not trigger the legacy fallback.
                if (st == null) return Wait("unreachable", sent: false);
                wait = StopReason(st);
                if (wait != null) return Wait(wait, sent: false, st);
            }
            // A Cancel All while this slice waited for the gate or for the printer: nothing is sent.
            if (Volatile.Read(ref _bufferClearedGeneration) != generation) {
                return new SliceOutcome { Step = SliceStep.Done, Result = BufferCleared(job) };
            }
            // Known ready and idle — now send the label.
            var zplBytes = Encoding.UTF8.GetBytes(job.Zpl);
            await stream.WriteAsync(zplBytes);
            await stream.FlushAsync();
            sent = true;
            _logger?.LogDebug("Sent {Bytes} bytes of ZPL to printer", zplBytes.Length);
            if (ExpectsReadback(job)) {
                var readback = await ReadRfidReadbackAsync(stream, job);
                // A readback failure ends the job as Done with Sent true, so it is never retried.
                // Resending would encode a second tag.
                if (!readback.Success) return new SliceOutcome { Step = SliceStep.Done, Result = readback, Sent = sent };
            }
        }
        var idleSeen = 0;
        while (DateTime.UtcNow < sliceEnd) {
            await Task.Delay(PollMilliseconds);
            st = await ReadHostStatusAsync(stream);
            if (st == null) return Wait("unreachable", sent);
            if (IsIdle(st)) {
                // Both reads must be idle in a row, so confirmation takes at least two polls,
                // about 300 ms plus reply time. Any busy read in between resets the count.
                if (++idleSeen < 2) continue; // two idle reads in a row — the job is finished, not momentarily between formats
                var printed = NewResult(job);
                printed.Success = true;
                printed.LabelsPrinted = 1;
                return new SliceOutcome {
                    Step = SliceStep.Done, Result = printed, Sent = sent,
                };
            }
            idleSeen = 0;
            if (StopReason(st) is { } reason) return Wait(reason, sent, st);
        }
        // The printer is still busy past the slice: the label is held safely
        return Wait(st?.BufferFull == true ? "buffer_full" : "printing", sent, st);
    }

    /// <summary>Send ~HS and read one reply on the same connection. Returns null when the
    /// printer does not answer with a framed host-status reply (STX and at least two ETX).</summary>
    private async Task<PrinterStatus?> ReadHostStatusAsync(NetworkStream stream) {
        try {
            var cmdBytes = Encoding.ASCII.GetBytes("~HS\r\n");
            await stream.WriteAsync(cmdBytes);
            await stream.FlushAsync();
            var sb = new StringBuilder();
            var buffer = new byte[1024];
            using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // The 3 s window covers the whole reply, not each read.
            while (!readCts.IsCancellationRequested) {
                int n;
                try { n = await stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token); }
                catch (OperationCanceledException) { break; }   // read timeout
                if (n <= 0) break;
                sb.Append(Encoding.ASCII.GetString(buffer, 0, n));
                // A complete reply has three ETX, so reading stops there instead of waiting out
                // the 3 s window.
                if (CountEtx(sb) >= 3) break;
            }
            var response = sb.ToString();
            var stx = response.IndexOf('\u0002');
            // No STX at all means connect-ok-but-silent — not a host-status reply. Two ETX are the
            // minimum framing; a full reply carries three.
            if (stx < 0 || CountEtx(sb) < 2) return null;
            var st = new PrinterStatus { QueriedAt = DateTime.UtcNow, Online = true };
            // Parsing starts at STX so any bytes that arrived before the frame are ignored.
            ParseHostStatus(response[stx..], st);
            return st;
        }
        catch (IOException) { return null; }
        catch (ObjectDisposedException) { return null; }
    }

    private static int CountEtx(StringBuilder sb) {
        var n = 0;
        for (var i = 0; i < sb.Length; i++) if (sb[i] == '\u0003') n++;
        return n;
    }

    private static bool ExpectsReadback(PrintJob job) =>
        job.Zpl.Contains("^RFR", StringComparison.OrdinalIgnoreCase) ||
        job.Zpl.Contains("^HV", StringComparison.OrdinalIgnoreCase);

    /// <summary>Read and verify the EPC readback from an RFID encode.</summary>
    private async Task<PrintJobResult> ReadRfidReadbackAsync(NetworkStream stream, PrintJob job) {
        var responseBuilder = new StringBuilder();
        var buffer = new byte[1024];
        using (var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(5))) {
            while (!readCts.IsCancellationRequested) {
                int n;
                try { n = await stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token); }
                catch (OperationCanceledException) { break; }
                catch (IOException) { break; }
                if (n <= 0) break;
                responseBuilder.Append(Encoding.ASCII.GetString(buffer, 0, n));
                // Reading stops once an "RFV:" line has ended, or after 8000 characters or 5 s, so a
                // line split across reads is read to its end before its hex digits are taken.
                if (Regex.IsMatch(responseBuilder.ToString(), "RFV:[^\n]*\n")
                    || responseBuilder.Length > 8000) break;
            }
        }

        var result = NewResult(job);
        var response = responseBuilder.ToString();
        result.PrinterResponseRaw = string.IsNullOrEmpty(response) ? null : response;
        result.Success = true;
        result.LabelsPrinted = 1;
        // Without an expected EPC, any readback is kept only as raw text and the label counts as
        // printed.
        if (string.IsNullOrEmpty(job.Epc)) return result; // no EPC expected (plain label)

        // The last RFV: line with hex data wins; no readback at all is not treated as a failure.
        string? gotEpc = null;
        foreach (var rawLine in response.Split('\n')) {
            var trimmed = rawLine.Trim().TrimEnd('\r');
            var rfvIdx = trimmed.IndexOf("RFV:", StringComparison.Ordinal);
            if (rfvIdx >= 0) {
                var after = trimmed[(rfvIdx + 4)..].Trim();
                // Only the leading hex run is taken. For example, "RFV: 3034ABCD,1" yields
                // 3034ABCD.
                var hex = Regex.Match(after, @"^[0-9A-Fa-f]+");
                if (hex.Success) gotEpc = hex.Value.ToUpperInvariant();
            }
        }

        // A readback that did not arrive leaves gotEpc null and the label counts as printed. Only
        // a readback that differs voids it.
        if (gotEpc != null && !gotEpc.Equals(job.Epc, StringComparison.OrdinalIgnoreCase)) {
            result.Success = false;
            result.LabelsPrinted = 0;
            result.LabelsVoided = 1;
            result.ErrorCode = "rfid_mismatch";
            result.Error = $"RFID readback mismatch: expected {job.Epc.ToUpperInvariant()}, got {gotEpc}";
        }

        return result;
    }

    private PrintJobResult BufferCleared(PrintJob job) =>
        Failed(job, "buffer_cleared", "The printer buffer was cleared while this label was waiting - it was not printed.");

    private PrintJobResult Failed(PrintJob job, string code, string message) {
        _logger?.LogWarning("Label {JobId}/{Sub} failed: {Code} - {Message}",
            job.JobId ?? "n/a", job.SubIndex, code, message);
        var result = NewResult(job);
        result.Success = false;
        result.ErrorCode = code;
        result.Error = message;
        return result;
    }

    private void RaiseStatus(PrintingStatusEventArgs e) {
        try {
            // Swallowed like a progress handler's, so a status subscriber cannot end the consumer.
            PrintingStatusChanged?.Invoke(this, e);
        }
        catch (Exception ex) {
            _logger?.LogDebug(ex, "printing_status handler threw");
        }
    }

    private void RaiseProgress(PrintJob job, string state, string reason, bool sent, int formats, int waitingSeconds) {
        try {
            // Handler exceptions are swallowed so a progress subscriber cannot end the job's wait
            // loop.
            PrintProgress?.Invoke(this, new PrintProgressEventArgs {
                JobId = job.JobId, LogId = job.LogId, SubIndex = job.SubIndex, StockCode = job.StockCode,
                State = state, Reason = reason, Sent = sent,
                FormatsInBuffer = formats, WaitingSeconds = waitingSeconds,
            });
        }
        catch (Exception ex) {
            _logger?.LogDebug(ex, "print_progress handler threw");
        }
    }

    /// <summary>
    /// Remembers a printer that answers commands but not ~HS, so jobs use the legacy
    /// path without re-waiting for a reply every time. Re-probed after the window expires.
    /// </summary>
    private DateTime _hostStatusUnsupportedUntil = DateTime.MinValue;

    private async Task<PrintJobResult> ProcessJobLegacyAsync(PrintJob job, int generation) {
        try {
            // All printer access goes through the same gate. A Cancel All while the job waited for
            // it leaves the label unsent.
            return await PrinterGate.RunAsync(
                _config.PrinterIp, _config.PrinterPort,
                () => Volatile.Read(ref _bufferClearedGeneration) != generation
                    ? Task.FromResult(BufferCleared(job)) : ProcessJobUngatedAsync(job), _logger,
                $"label for {job.StockCode ?? job.StockItemId.ToString()}");
        }
        catch (TimeoutException ex) {
            _logger?.LogError("Print gate timed out for stock item {StockItemId}: {Message}",
                job.StockItemId, ex.Message);
            // A gate timeout means nothing was sent, so printer_busy marks a job that can be sent
            // again.
            return new PrintJobResult {
                StockItemId = job.StockItemId,
                JobId = job.JobId,
                LogId = job.LogId,
                SubIndex = job.SubIndex,
                SubCount = job.SubCount,
                Success = false,
                Error = ex.Message,
                ErrorCode = "printer_busy",
            };
        }
    }

    private async Task<PrintJobResult> ProcessJobUngatedAsync(PrintJob job) {
        _logger?.LogInformation("Printing label for stock item {StockItemId} job={JobId} ({LabelType})",
            job.StockItemId, job.JobId ?? "n/a", job.LabelType ?? "standard");

        try {
            using var client = new TcpClient();

            // The whole job gets a 30s budget; the connect gets at most 5s of it
            using var jobCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(jobCts.Token);
            connectCts.CancelAfter(TimeSpan.FromSeconds(5));
            await client.ConnectAsync(_config.PrinterIp, _config.PrinterPort, connectCts.Token);

            var stream = client.GetStream();
            stream.WriteTimeout = 10000; // 10 seconds
            var zplBytes = Encoding.UTF8.GetBytes(job.Zpl);
            await stream.WriteAsync(zplBytes, jobCts.Token);
            await stream.FlushAsync(jobCts.Token);

            _logger?.LogDebug("Sent {Bytes} bytes of ZPL to printer", zplBytes.Length);

            // If ZPL asks for a response (RFID command), read it
            if (!job.Zpl.Contains("^RFR", StringComparison.OrdinalIgnoreCase) &&
                !job.Zpl.Contains("^HV", StringComparison.OrdinalIgnoreCase)) {
                var plain = NewResult(job);
                plain.Success = true;
                plain.LabelsPrinted = 1;
                return plain;
            }

            // Read the printer response until the read window closes or the stream ends.
            var responseBuilder = new StringBuilder();
            try {
                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(jobCts.Token);
                readCts.CancelAfter(TimeSpan.FromSeconds(5));
                stream.ReadTimeout = 5000; // 5 seconds
                var buffer = new byte[1024];

                while (!readCts.IsCancellationRequested) {
                    int bytesRead;
                    try {
                        bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, readCts.Token);
                    }
                    catch (OperationCanceledException) {
                        // Outer job budget can fire first; read timeout means no more data.
                        break;
                    }
                    catch (IOException) {
                        break;
                    }
                    if (bytesRead <= 0) break;

                    responseBuilder.Append(Encoding.ASCII.GetString(buffer, 0, bytesRead));
                    // The 8000-character cap bounds the buffer if the printer keeps sending.
                    if (responseBuilder.Length > 8000) break;
                }
            }
            catch (Exception ex) {
                _logger?.LogDebug(ex, "Printer response read failed");
            }

            var response = responseBuilder.ToString();
            if (!string.IsNullOrEmpty(response)) {
                _logger?.LogInformation("Printer response ({Bytes} bytes): {Response}", response.Length, response.Replace("\r", "\\r").Replace("\n", "\\n"));
            }

            var result = NewResult(job);
            result.PrinterResponseRaw = string.IsNullOrEmpty(response) ? null : response;

            // No EPC to verify (plain label print or command without RFID encoding).
            if (string.IsNullOrEmpty(job.Epc)) {
                result.Success = true;
                result.LabelsPrinted = 1;
                return result;
            }

            // Parse every line: the LAST RFV: line with hex data wins, and the first
            // free-standing hex line of 16-32 characters is taken as the TID.
            string? gotEpc = null;
            var rfvLines = 0;
            foreach (var rawLine in response.Split('\n')) {
                var trimmed = rawLine.Trim().TrimEnd('\r');
                var rfvIdx = trimmed.IndexOf("RFV:", StringComparison.Ordinal);
                if (rfvIdx >= 0) {
                    rfvLines++;
                    var after = trimmed[(rfvIdx + 4)..].Trim();
                    var hex = Regex.Match(after, @"^[0-9A-Fa-f]+");
                    if (hex.Success) gotEpc = hex.Value.ToUpperInvariant();
                }

                // A TID is the first bare line of 16 to 32 hex characters. RFV lines contain ':'
                // and so never match.
                if (result.TidRead == null && trimmed.Length >= 16 && trimmed.Length <= 32 &&
                    Regex.IsMatch(trimmed, @"^[0-9A-Fa-f]+$")) {
                    result.TidRead = trimmed; // first one wins
                }
            }

            var expected = job.Epc.ToUpperInvariant();

            if (string.IsNullOrEmpty(gotEpc)) {
                _logger?.LogInformation("RFID: no RFV readback line — assuming encode succeeded (no ^RFR in ZPL)");
                result.Success = true;
                result.LabelsPrinted = 1;
            }
            else if (!gotEpc.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
                result.Success = false;
                result.ErrorCode = "rfid_mismatch";
                result.Error = $"RFID readback mismatch: expected {expected}, got {gotEpc}";
                result.LabelsVoided = 1;
                _logger?.LogWarning("RFID mismatch: expected {Expected}, got {Actual}", expected, gotEpc);
            }
            else {
                result.Success = true;
                result.LabelsPrinted = 1;
                result.LabelsVoided = 0;
            }

            return result;
        }
        catch (OperationCanceledException) {
            var msg = $"Printer connection timed out ({_config.PrinterIp}:{_config.PrinterPort})";
            _logger?.LogWarning(msg);
            var result = NewResult(job);
            result.Success = false;
            result.Error = msg;
            result.ErrorCode = "connect_timeout";
            return result;
        }
        catch (Exception ex) {
            _logger?.LogError(ex, "Print job failed for stock item {StockItemId}", job.StockItemId);
            var result = NewResult(job);
            result.Success = false;
            result.Error = ex.Message;
            result.ErrorCode = "exception";
            return result;
        }
    }

    public void Stop() {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        _stoppedConsumer = _consumerTask;
        _consumerTask = null;
    }

    private async Task ConsumeAsync(CancellationToken cancellationToken) {
        _logger?.LogDebug("Print queue consumer started");
        // pending is the same list as _gathered, so CancelAllJobsAsync clears it under the same
        // lock.
        var pending = _gathered;
        try {
            while (!cancellationToken.IsCancellationRequested) {
                bool empty;
                lock (pending) {
                    empty = pending.Count == 0;
                }
                if (empty) {
                    // Empty buffer: wait until a job arrives
                    var first = await _queue.Reader.ReadAsync(cancellationToken);
                    lock (pending) {
                        pending.Add(first);
                    }
                }

                // Take everything queued behind it too, then print in
                // (LogId, SubIndex, EnqueuedAt) order; jobs without a LogId
                // or SubIndex sort last.
                PrintJob? job;
                int generation;
                lock (pending) {
                    // Read under the lock Cancel All bumps it under, so a wipe after this take is seen.
                    generation = Volatile.Read(ref _bufferClearedGeneration);
                    while (_queue.Reader.TryRead(out var more)) {
                        pending.Add(more);
                    }
                    // The buffer is re-sorted on every pass, so a later job with a lower LogId
                    // goes ahead of earlier ones. For example, with 7/2, 5/null and 5/1 held, the
                    // order is 5/1, 5/null, 7/2.
                    job = pending
                        .OrderBy(j => j.LogId ?? int.MaxValue)
                        .ThenBy(j => j.SubIndex ?? int.MaxValue)
                        .ThenBy(j => j.EnqueuedAt)
                        .FirstOrDefault();
                    if (job != null) pending.Remove(job);
                }
                // This is null when a Cancel All emptied the buffer between the two locks, so the
                // loop goes back and waits again.
                if (job == null) continue;
                var depth = _queue.Reader.Count + GatheredCount;
                RaiseStatus(new PrintingStatusEventArgs {
                    Printing = true,
                    QueueDepth = depth,
                    StockCode = job.StockCode,
                    RequestedBy = job.RequestedBy,
                });
                Interlocked.Increment(ref _jobsInHand);
                try {
                    // ProcessJobAsync is not given the token, so a job already underway after Stop
                    // runs to the end of its own ceilings.
                    PrintJobResult result;
                    try { result = await ProcessJobAsync(job, generation); }
                    catch (Exception ex) {
                        // A failed write to the printer ends this job as failed, not the consumer
                        _logger?.LogError(ex, "Print job failed for stock item {StockItemId}", job.StockItemId);
                        result = Failed(job, "exception", ex.Message);
                    }
                    PrintCompleted?.Invoke(this, result);
                }
                catch (Exception ex) {
                    _logger?.LogError(ex, "print_completed handler threw");
                }
                finally {
                    Interlocked.Decrement(ref _jobsInHand);
                    // This is set in finally, so it updates even when the print attempt throws.
                    _lastJobFinishedUtc = DateTime.UtcNow;
                }
                // Re-emit the busy state after the job's done — "printing" only when there's more queued.
                RaiseStatus(new PrintingStatusEventArgs {
                    Printing = (_queue.Reader.Count + GatheredCount) > 0,
                    QueueDepth = _queue.Reader.Count + GatheredCount,
                });
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            _logger?.LogDebug("Print queue consumer stopping");
        }
        catch (Exception ex) {
            _logger?.LogError(ex, "Print queue consumer crashed");
        }
    }

    private PrintJobResult NewResult(PrintJob job) => new() {
        StockItemId = job.StockItemId,
        JobId = job.JobId,
        LogId = job.LogId,
        SubIndex = job.SubIndex,
        SubCount = job.SubCount,
    };

    /// <summary>Count of jobs currently held in the gather buffer (not yet printed).</summary>
    private int GatheredCount { get { lock (_gathered) return _gathered.Count; } }
}
