/*
 * Runs a background loop that pulls pending write items from the server's queue API over HTTP,
 * applies each one to Sage, and reports the outcome back as completed, failed, waiting or
 * superseded. Start launches PollLoopAsync, which polls on a fixed interval or sooner when
 * TriggerPoll releases a one-slot semaphore; StopAsync cancels the loop and awaits it. A batch is
 * skipped while Sage fails an availability probe, and a transient Sage error mid-batch ends the
 * batch with the remaining items unreported. ExecuteWrite checks ledger dates first and then
 * routes the item by entity type to a handler that returns ok, an error and a Sage reference.
 * Interlocked counters, read from other threads, show whether a batch or a single write is under
 * way.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>
/// Polls the server's write queue and executes pending writes to Sage.
/// Replaces inbound WebSocket commands for writes — the server enqueues write items,
/// and this service picks them up, executes them via the existing Sage service,
/// and reports results back via the server API.
/// </summary>
public class SageWriteService : IDisposable
{
    /// <summary>
    /// Optional. Every log call goes through the null-conditional operator, so a service built
    /// without a logger runs silently.
    /// </summary>
    private readonly ILogger<SageWriteService>? _logger;
    private readonly ConnectorConfig _config;
    private readonly ISageService _sageService;
    private readonly CertificateAuth _auth;
    /// <summary>
    /// One client serves every queue API call, and this service owns and disposes it. Its 30-second
    /// timeout shows up as a TaskCanceledException, which the fetch and the poll loop treat as a
    /// retryable timeout rather than a shutdown.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Upper bound in seconds between polls. TriggerPoll can cut any wait short.
    /// </summary>
    private readonly int _pollIntervalSeconds;
    /// <summary>
    /// Set by the first Dispose so that later calls return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// _cts and _pollTask are set together by Start and cleared together by StopAsync, or by a
    /// Start that finds the previous loop already finished. A non-null, unfinished _pollTask means
    /// a loop is running.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _pollTask;

    // Busy/idle tracking for callers that wait until the queue is idle.
    // Read by other threads.
    private int _writesInFlight;   // > 0 while a Sage write is mid-ExecuteWrite
    /// <summary>
    /// Raised only after a fetched batch has passed the availability probe. The fetch itself and
    /// the probe do not count as work in hand.
    /// </summary>
    private int _batchesInHand;    // > 0 while a fetched batch is being processed
    /// <summary>
    /// Covers queue writes and open BeginExternalWrite scopes alike, because both share
    /// _writesInFlight.
    /// </summary>
    public bool IsWriteInProgress => Volatile.Read(ref _writesInFlight) > 0;
    /// <summary>
    /// True while a batch is being worked through, including the gaps between items when no single
    /// write is running.
    /// </summary>
    public bool HasWritesInHand => Volatile.Read(ref _batchesInHand) > 0 || IsWriteInProgress;
    /// <summary>
    /// Stays at DateTime.MinValue until the first batch that passed the probe finishes. Empty polls
    /// and deferred polls never move it.
    /// </summary>
    public DateTime LastWritesFinishedUtc => _lastBatchFinishedUtc;

    /// <summary>
    /// Marks a Sage write made outside the queue as in progress until the returned
    /// scope is disposed, so <see cref="IsWriteInProgress"/> reports it too.
    /// </summary>
    public IDisposable BeginExternalWrite()
    {
        // The counter is raised before the scope exists, and only the scope's Dispose lowers it. A
        // caller that never disposes the returned scope leaves IsWriteInProgress true.
        Interlocked.Increment(ref _writesInFlight);
        return new ExternalWriteScope(this);
    }

    /// <summary>
    /// Scope object handed to callers of BeginExternalWrite. It holds the owner only until the
    /// first Dispose.
    /// </summary>
    private sealed class ExternalWriteScope : IDisposable
    {
        /// <summary>
        /// Nulled atomically on the first Dispose. A second Dispose finds null and does nothing, so
        /// each scope lowers the counter exactly once.
        /// </summary>
        private SageWriteService? _owner;
        public ExternalWriteScope(SageWriteService owner) { _owner = owner; }
        public void Dispose()
        {
            var o = Interlocked.Exchange(ref _owner, null);  // idempotent
            if (o != null) Interlocked.Decrement(ref o._writesInFlight);
        }
    }
    /// <summary>
    /// Starts at zero with a maximum of one. Any number of TriggerPoll calls made between waits
    /// therefore collapse into a single early poll.
    /// </summary>
    private readonly SemaphoreSlim _triggerSignal = new SemaphoreSlim(0, 1);

    // Time the last batch finished (UTC).
    private DateTime _lastBatchFinishedUtc = DateTime.MinValue;

    // Whether Sage answered the availability probe on the last poll, so the
    // unavailable/available transitions are logged once.
    private bool _sageWasAvailable = true;

    /// <summary>
    /// Stores the dependencies and derives the HTTP base URL once. The WebSocket URL is parsed with
    /// Uri, so a malformed configured value throws here. When no URL is configured, a built-in
    /// default is parsed instead.
    /// </summary>
    public SageWriteService(
        ConnectorConfig config,
        ISageService sageService,
        CertificateAuth auth,
        ILogger<SageWriteService>? logger = null,
        int pollIntervalSeconds = 60)
    {
        _config = config;
        _sageService = sageService;
        _auth = auth;
        _logger = logger;
        _pollIntervalSeconds = pollIntervalSeconds;

        // Applies to every queue API request, including the reporting calls, and not to Sage
        // itself.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        // Derive HTTP base URL from WebSocket URL
        // wss://connector.example/ws/sage → https://connector.example
        // ws://localhost:3001/ws/sage → http://localhost:3001
        var uri = new Uri(config.WebSocketUrl ?? "wss://connector.example/ws/sage");
        // Only the wss scheme maps to https. Plain ws, and any other scheme, becomes http.
        var scheme = uri.Scheme == "wss" ? "https" : "http";
        // The path of the WebSocket URL is dropped and only scheme, host and port are kept. Ports
        // 80 and 443 are left off whatever the scheme. For example, ws on port 3001 gives an http
        // base ending in :3001, while wss on 443 gives an https base with no port.
        _baseUrl = $"{scheme}://{uri.Host}";
        if (uri.Port != 443 && uri.Port != 80)
            _baseUrl += $":{uri.Port}";
    }

    /// <summary>
    /// The root for every queue call. Each request appends its own fixed path under
    /// /quality/api/sage-queue.
    /// </summary>
    private readonly string _baseUrl;

    #region Public Methods

    /// <summary>
    /// Launches the poll loop without awaiting it. Calling Start while a loop is still running does
    /// nothing.
    /// </summary>
    public void Start()
    {
        // If a previous run has completed, dispose its CTS and reset its task so
        // Start() can restart cleanly.
        if (_pollTask != null && _pollTask.IsCompleted)
        {
            // A loop that has already ended, however it ended, leaves its token source behind. It
            // is disposed here so that a fresh one can be created below.
            _cts?.Dispose();
            _cts = null;
            _pollTask = null;
        }
        // A still-running loop is left alone, so a second Start never spawns a parallel poller.
        if (_pollTask != null) return;

        _cts = new CancellationTokenSource();
        // PollLoopAsync runs synchronously only until its first await, the startup delay, so Start
        // returns at once.
        _pollTask = PollLoopAsync(_cts.Token);
        _logger?.LogInformation("SageWriteService started (poll every {Interval}s, base URL: {Url})", _pollIntervalSeconds, _baseUrl);
    }

    /// <summary>
    /// Cancels the loop and waits for it to exit. ExecuteWrite is synchronous and is not
    /// interrupted, so a Sage write already under way finishes before this returns. Cancellation is
    /// otherwise seen between items and inside HTTP calls and delays.
    /// </summary>
    public async Task StopAsync()
    {
        // Never started, or already stopped: there is nothing to cancel.
        if (_cts == null) return;

        // Cancelling first lets the loop's wait or delay end at once instead of running out its
        // interval.
        _cts.Cancel();
        try
        {
            if (_pollTask != null)
                await _pollTask;
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs even when the loop faulted. In that case the state is cleared, the exception
            // still reaches the caller, and the stopped message is not logged.
            _cts.Dispose();
            _cts = null;
            _pollTask = null;
        }

        _logger?.LogInformation("SageWriteService stopped");
    }

    /// <summary>
    /// Signal the poll loop to check for pending items immediately.
    /// </summary>
    public void TriggerPoll()
    {
        // Release the semaphore (only if not already signalled)
        if (_triggerSignal.CurrentCount == 0)
        {
            // CurrentCount is checked first so that the exception is rare. Two callers can still
            // both see zero, and the loser's SemaphoreFullException is ignored because one pending
            // signal is enough.
            try { _triggerSignal.Release(); }
            catch (SemaphoreFullException) { }
        }

        // Logged on every call, including calls that found a signal already pending.
        _logger?.LogInformation("Write queue poll triggered immediately");
    }

    #endregion

    #region Poll Loop

    /// <summary>
    /// If cancellation arrives during the ten-second startup delay, the exception leaves the
    /// method, so the task ends cancelled without ever polling.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        // Initial delay to let connector start up
        await Task.Delay(TimeSpan.FromSeconds(10), ct);

        // Each round polls once and then waits. A trigger released while a batch was running makes
        // the next wait return at once.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // All batch work, including probing Sage and reporting results, happens inside
                // this call.
                await PollAndProcessAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancel on this loop's own token ends the loop. The filter lets other
                // cancellations fall through to the timeout handler below.
                break;
            }
            catch (OperationCanceledException)
            {
                // Internal HttpClient timeout — not a real shutdown, just log and continue
                _logger?.LogDebug("Write queue poll timed out, will retry");
            }
            catch (Exception ex)
            {
                // Any other failure, such as a malformed pending-items response, is logged, and
                // the loop goes on to its next wait instead of ending.
                _logger?.LogError(ex, "Error in write queue poll loop");
            }

            // Wait for next poll or immediate trigger
            try
            {
                // Whichever comes first starts the next round: the interval or a TriggerPoll. A
                // wait that times out leaves no waiter behind to swallow the next trigger.
                await _triggerSignal.WaitAsync(TimeSpan.FromSeconds(_pollIntervalSeconds), ct);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Fetches one batch, gates it on Sage availability, then processes the items in server order.
    /// </summary>
    private async Task PollAndProcessAsync(CancellationToken ct)
    {
        var items = await FetchPendingItemsAsync(ct);
        // Null means the fetch failed and was already logged. In both cases Sage is not probed, so
        // probes happen only when there is work to do.
        if (items == null || items.Count == 0)
            return;

        // Don't touch Sage while it's unavailable. Leave the items pending on the server;
        // the next poll (or trigger) picks them up once Sage responds.
        if (!IsSageAvailable())
        {
            // Warns only on the transition from available to unavailable. Repeated deferrals are
            // logged at debug level.
            if (_sageWasAvailable)
                _logger?.LogWarning("Sage unavailable (maintenance/backup/lock?) — deferring {Count} pending write(s); will retry when it returns", items.Count);
            else
                _logger?.LogDebug("Sage still unavailable — {Count} write(s) still deferred", items.Count);
            // The items get no report at all, so they remain as the server holds them for the next
            // poll.
            _sageWasAvailable = false;
            return;
        }

        // Logs recovery once, after an outage found either by the probe or by a transient error
        // mid-batch.
        if (!_sageWasAvailable)
            _logger?.LogInformation("Sage available again — resuming {Count} deferred write(s)", items.Count);
        _sageWasAvailable = true;

        // Logged only after the probe has passed, so the count refers to work actually started.
        _logger?.LogInformation("Processing {Count} pending write queue items", items.Count);

        // Counted only from here, after the probe; the finally below is the matching decrement.
        Interlocked.Increment(ref _batchesInHand);
        try
        {
            foreach (var item in items)
            {
                // Checked between items only. On shutdown the items not yet reached get no report.
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Transient Sage errors escape ProcessItemAsync and reach the filter below,
                    // while ordinary write errors are already reported inside it.
                    await ProcessItemAsync(item, ct);
                }
                catch (Exception ex) when (IsTransientSageError(ex))
                {
                    // Sage became unavailable mid-batch — defer the rest rather than failing them.
                    _logger?.LogWarning("Sage became unavailable while processing queue item {Id} ({EntityType}/{Operation}): {Msg} — deferring this and the remaining items",
                        item.Id, item.EntityType, item.Operation, ex.Message);
                    // Marks Sage as down so that the next poll's successful probe logs the
                    // recovery. The failing item and the rest of the batch get no report.
                    _sageWasAvailable = false;
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception from the item, for example one raised while opening the
                    // discount scope, is reported as failed with its message, and the batch moves
                    // on.
                    _logger?.LogError(ex, "Error processing queue item {Id} ({EntityType}/{Operation})",
                        item.Id, item.EntityType, item.Operation);
                    // The batch token is passed through. If it is already cancelled, the reporter
                    // catches and logs that as well.
                    await ReportFailedAsync(item.Id, ex.Message, ct);
                }
            }
        }
        finally
        {
            // Runs on every exit, including a shutdown break and a transient break, so
            // HasWritesInHand drops and the finish time is stamped.
            Interlocked.Decrement(ref _batchesInHand);
            _lastBatchFinishedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Probe Sage availability. False while the service is not connected, while the
    /// probe fails, or while the probe throws.
    /// </summary>
    private bool IsSageAvailable()
    {
        // Any exception from either call counts as unavailable instead of escaping into the poll
        // loop.
        try
        {
            // A disconnected service is treated as unavailable without calling TestConnection.
            if (!_sageService.IsConnected)
                return false;
            // The stopwatch covers only TestConnection, not the IsConnected check.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var ok = _sageService.TestConnection();
            // Feed the shared load monitor with the probe time.
            var elapsedMs = sw.Elapsed.TotalMilliseconds;
            // Only successful probes feed the monitor. The time of a failed probe is discarded.
            if (ok) SageLoadMonitor.Shared.RecordProbe(elapsedMs);
            return ok;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("Sage availability probe threw: {Msg}", ex.Message);
            // Logged at debug level only, since the poll loop simply tries again on its next
            // round.
            return false;
        }
    }

    /// <summary>
    /// True when the exception (or anything in its chain) indicates Sage is temporarily
    /// unavailable rather than the work being genuinely wrong.
    /// </summary>
    private static bool IsTransientSageError(Exception ex)
    {
        // Walks the exception and then each InnerException in turn. A case-insensitive substring
        // match on any message counts, and the two hex codes are matched as plain text like the
        // phrases. For example, a wrapper exception whose inner message contains "NOT CONNECTED"
        // is transient, because case is ignored.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            // A null message is read as empty, which matches none of the phrases.
            var m = e.Message ?? "";
            if (m.IndexOf("already in use", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("Cannot find all files in data path", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("being used by another", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("exclusive", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("cannot access the file", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("Failed to connect to Sage", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("not connected", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("wrong version", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("0x00000017", StringComparison.OrdinalIgnoreCase) >= 0
             || m.IndexOf("0x0000001A", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        // Every other error is treated as a real failure of the item, and the caller reports it as
        // failed.
        return false;
    }

    /// <summary>
    /// Returns the server's pending items, or null when the call fails or cannot be read. Failures
    /// are logged quietly because the loop retries on its next poll.
    /// </summary>
    private async Task<List<WriteQueueItem>?> FetchPendingItemsAsync(CancellationToken ct)
    {
        try
        {
            var url = $"{_baseUrl}/quality/api/sage-queue/pending";
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddAuthHeaders(request);
            // The version header is sent on this fetch only; the reporting calls do not carry it.
            request.Headers.TryAddWithoutValidation("X-Connector-Version", ConnectorVersion.Current);

            var response = await _httpClient.SendAsync(request, ct);
            // A non-success status is logged together with the body and treated the same as an
            // empty queue.
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                _logger?.LogWarning("Failed to fetch pending items: {Status} {Body}", response.StatusCode, body);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(ct);
            // DateParseHandling.None: payload date strings stay strings and reach Sage unchanged.
            var data = JsonConvert.DeserializeObject<PendingItemsResponse>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            // A body that deserializes to null yields null, and the poll ends quietly.
            return data?.Items;
        }
        catch (HttpRequestException ex)
        {
            // Server unreachable - not a real error
            _logger?.LogDebug("Queue API unreachable: {Message}", ex.Message);
            // Unreachable means no batch this round. The next interval or trigger tries again.
            return null;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Actual HTTP timeout
            _logger?.LogDebug("Queue API request timed out");
            // Only a cancellation not caused by our own token is swallowed here. A shutdown cancel
            // propagates so that the poll loop can stop.
            return null;
        }
    }

    /// <summary>
    /// Handles one item: it enforces the attempt limit, runs the supersede check, performs the
    /// write and sends exactly one report. A transient Sage exception is the exception to this and
    /// leaves without a report.
    /// </summary>
    private async Task ProcessItemAsync(WriteQueueItem item, CancellationToken ct)
    {
        _logger?.LogInformation("Processing queue item {Id}: {Operation} {EntityType} (code={Code}, attempt={Attempt}/{Max})",
            item.Id, item.Operation, item.EntityType, item.EntityCode, item.Attempts, item.MaxAttempts);

        // Checked before any Sage work. For example, with attempts 3 and max 3 the item is failed
        // outright. The attempt count comes from the server, and nothing here increments it.
        if (item.Attempts >= item.MaxAttempts)
        {
            _logger?.LogWarning("Queue item {Id} exceeded max attempts ({Max}), marking permanently failed", item.Id, item.MaxAttempts);
            await ReportFailedAsync(item.Id, "Max retry attempts exceeded", ct);
            return;
        }

        // Check if this item has been superseded (newer Sage update already applied)
        if (item.EntityCode != null && item.CreatedAt.HasValue && ShouldCheckModifyDate(item.EntityType))
        {
            // Discount-only customer updates skip the RECORD_MODIFY_DATE check and always push through.
            if (!IsDiscountOnlyCustomerUpdate(item))
            {
                // A failed or empty lookup returns null, and the item then goes ahead as not
                // superseded.
                var sageModifyDate = GetRecordModifyDate(item.EntityType, item.EntityCode);
                // Only a strictly later time counts. A Sage modify time equal to the queue
                // creation time still lets the write go ahead. A later one means the record
                // changed in Sage after this item was queued, so the older queued write is
                // dropped.
                if (sageModifyDate.HasValue && sageModifyDate.Value > item.CreatedAt.Value)
                {
                    _logger?.LogInformation("Queue item {Id} superseded: Sage record modified at {SageDate} > queue created at {QueueDate}",
                        item.Id, sageModifyDate.Value, item.CreatedAt.Value);
                    // Superseded items carry no body, and no write is attempted.
                    await ReportSupersededAsync(item.Id, ct);
                    return;
                }
            }
        }

        // These outputs are gathered from the write and its side channels before reporting. The
        // post verification is cleared first, so a value left over from an earlier item is never
        // reported with this one.
        string? sageRef = null;
        string? error = null;
        string? verification = null;
        string? ledgerNote = null;
        (_sageService as SageSdoService)?.ClearPostVerification();
        List<Dictionary<string, object?>>? discountMismatches = null;
        // Opened before the write so that line-discount mismatches raised during it are collected.
        // The using declaration keeps the scope open until this method returns, which is after the
        // report has been sent.
        using var discountScope = (_sageService as SageSdoService)?.BeginLineDiscountScope();

        // Assigned on every path that reaches the reporting below. A transient exception leaves
        // the method before ok is read.
        bool ok;
        try
        {
            // Raised inside the try so that the finally's decrement always pairs with it.
            Interlocked.Increment(ref _writesInFlight);
            (ok, error, sageRef) = ExecuteWrite(item, out ledgerNote);
            // Verification and mismatches are read only from the SDO service. Other
            // implementations report neither.
            if (_sageService is SageSdoService sdo)
            {
                // Post-write verification and line discount mismatches, if any.
                verification = sdo.LastPostVerification;
                var mismatches = discountScope?.Mismatches;
                // An empty mismatch list is treated like none, so the completion body then omits
                // that key.
                if (mismatches != null && mismatches.Count > 0)
                    discountMismatches = mismatches;
            }
        }
        catch (Exception ex) when (!IsTransientSageError(ex))
        {
            // An exception thrown by the write is caught here and reported as a failure carrying
            // its message. A transient one (Sage locked or gone) goes on to the batch loop, which
            // defers this item and the rest.
            ok = false;
            // The exception message becomes the failure text, and any ledger note is appended
            // below.
            error = ex.Message;
        }
        finally
        {
            // Runs even when a transient exception escapes to the batch loop, so IsWriteInProgress
            // is always lowered again.
            Interlocked.Decrement(ref _writesInFlight);
        }

        if (ok)
        {
            // Any ledger note is sent along as the completion note, and any verification text goes
            // with it.
            await ReportCompletedAsync(item.Id, sageRef, verification, ct, discountMismatches, ledgerNote);
            return;
        }

        // An error starting with the wait prefix parks the item in the server's wait state. For
        // example, error "WAIT:X" with ledger note "Y" is reported as the note "X; Y".
        if (error != null && error.StartsWith(WaitPrefix, StringComparison.Ordinal))
        {
            // Park and retry, no attempt burned.
            await ReportWaitAsync(item.Id, error.Substring(WaitPrefix.Length) + (ledgerNote == null ? "" : $"; {ledgerNote}"), ct);
            return;
        }

        // Any other failure is reported as failed. For example, a null error with no ledger note
        // is sent as "Unknown error", and error "E" with note "N" as "E; N".
        await ReportFailedAsync(item.Id, (error ?? "Unknown error") + (ledgerNote == null ? "" : $"; {ledgerNote}"), ct);
    }

    #endregion

    #region Write Execution

    // ledgerNote returns the ledger state's note for the date check, or null.
    private (bool ok, string? error, string? sageRef) ExecuteWrite(WriteQueueItem item, out string? ledgerNote)
    {
        // Starts null on every path, so the early returns report no ledger note.
        ledgerNote = null;
        var payload = item.Payload;
        // A missing payload fails the item before any ledger state is read.
        if (payload == null)
            return (false, "Empty payload", null);

        // Date fields written by this entity type — validated against Sage's open
        // period before anything touches the dataset. An empty list checks today's date.
        string[]? dateFields = item.EntityType switch
        {
            "sales_order"       => new[] { "order_date", "despatch_date" },
            "po_delivery"       => Array.Empty<string>(),
            "so_dispatch"       => new[] { "despatch_date", "order_date" },
            "credit_note"       => Array.Empty<string>(),
            "purchase_order"    => new[] { "order_date" },
            "invoice_create"    => new[] { "invoice_date" },
            "stock_movement"    => Array.Empty<string>(),
            "stock_adjustment"  => Array.Empty<string>(),
            "sales_order_post"  => new[] { "invoice_date" },
            "invoice_post_standalone" => new[] { "invoice_date" },
            "credit_allocate"   => Array.Empty<string>(),
            _ => null,
        };

        // A null date-field list skips the ledger check entirely; product, customer, supplier, the
        // price types and any type not listed take this path. checker and closedTo then stay null
        // for the handlers.
        LedgerDateCheck? checker = null;
        string? closedTo = null;
        if (dateFields != null)
        {
            // The ledger state is read once per item and shared by every date check and by the two
            // posting handlers.
            checker = new LedgerDateCheck(_sageService.GetLedgerState(false));
            // The note is reported with the item whatever the outcome, including success.
            ledgerNote = checker.Note;
            if (ledgerNote != null)
                _logger?.LogWarning("Queue item {Id}: {Note}", item.Id, ledgerNote);

            // Validate every date field first — one bad date anywhere in the
            // command rejects the whole thing (nothing partially written).
            var closedToken = payload["closed_to"];
            // closed_to is optional. When it is missing or JSON null, each check gets null; any
            // other token is passed as its text.
            closedTo = closedToken == null || closedToken.Type == JTokenType.Null ? null : closedToken.ToString();
            var checkDates = new List<DateTime>();
            foreach (var field in dateFields)
            {
                var raw = payload[field];
                // Missing, null or blank fields are skipped rather than rejected.
                if (raw == null || raw.Type == JTokenType.Null || string.IsNullOrWhiteSpace(raw.ToString())) continue;
                // Only the date part is kept, so the time of day never changes which period a date
                // falls in.
                if (raw.Type == JTokenType.Date) checkDates.Add(raw.Value<DateTime>().Date);
                else if (DateTime.TryParse(raw.ToString(), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var pd)) checkDates.Add(pd.Date);
                else
                    return (false, $"ledger_period_closed: Invalid {field}; nothing was written to Sage.", null);
            }
            // A sales order without an order date is checked against today.
            if (checkDates.Count == 0 || (item.EntityType == "sales_order" && (payload["order_date"] == null
                || payload["order_date"]!.Type == JTokenType.Null || string.IsNullOrWhiteSpace(payload["order_date"]!.ToString()))))
                checkDates.Add(DateTime.Today);

            // The first date that fails the check aborts with its reason before anything is
            // written. For example, a sales_order with only a despatch_date checks that date and
            // today, while an so_dispatch with neither date checks today alone.
            foreach (var d in checkDates)
            {
                var reason = checker.Check(d, closedTo);
                if (reason != null) return (false, reason, null);
            }

            // Posts keyed by a reference: check an existing draft with the same reference first.
            if (item.EntityType == "sales_order_post" || item.EntityType == "invoice_post_standalone")
            {
                // Runs only with the SDO service; with any other service the existing-draft check
                // is skipped.
                if (_sageService is SageSdoService sdoDup)
                {
                    // A sales order post is keyed by order_number, falling back to
                    // sage_order_number. A standalone invoice is keyed by web_order_ref, falling
                    // back to the integer ref_number as text. Either key is trimmed before the
                    // check.
                    var refStr = item.EntityType == "sales_order_post"
                        ? payload.Value<string>("order_number") ?? payload.Value<string>("sage_order_number") ?? ""
                        : payload.Value<string>("web_order_ref") ?? payload.Value<int?>("ref_number")?.ToString() ?? "";
                    var dupReason = sdoDup.CheckExistingDraftDate(item.EntityType, refStr.Trim(), checker, closedTo);
                    // A non-null reason from the existing draft's date check rejects the item just
                    // as a closed-period date does.
                    if (dupReason != null)
                        return (false, dupReason, null);
                }
            }
        }

        // Every handler returns (ok, error, sageRef). The error is used only on failure, and
        // sageRef is what the completion report sends. price_line is always written as an upsert
        // whatever its operation, and only the two posting types receive checker and closedTo.
        return item.EntityType switch
        {
            "product"       => ExecuteProductWrite(item.Operation, payload, item.EntityCode),
            "purchase_order" => ExecutePurchaseOrderWrite(item.Operation, payload, item.EntityCode),
            "sales_order"   => ExecuteSalesOrderWrite(item.Operation, payload, item.EntityCode),
            "customer"      => ExecuteCustomerWrite(item.Operation, payload, item.EntityCode),
            "stock_adjustment" => ExecuteStockAdjustment(payload),
            "stock_movement" => ExecuteStockMovement(payload),
            "invoice_create" => ExecuteInvoiceCreate(payload),
            "price_record"  => ExecutePriceRecordWrite(item.Operation, payload, item.EntityCode),
            "price_list"    => ExecutePriceListWrite(item.Operation, payload, item.EntityCode),
            "price_line"    => ExecutePriceRecordWrite("upsert", payload, item.EntityCode),
            "customer_price_list" => ExecuteCustomerPriceList(payload, item.EntityCode),
            "product_discounts" => _sageService is SageSdoService sdo
                ? sdo.ExecuteProductDiscountsQueueItem(item.Operation, payload, item.EntityCode)
                : (false, "SDO service required for product_discounts", (string?)null),
            "discount_settings" => _sageService is SageSdoService sdoDiscount
                ? sdoDiscount.ExecuteDiscountSettingsQueueItem(item.Operation, payload)
                : (false, "SDO service required for discount_settings", (string?)null),
            "supplier"       => ExecuteSupplierWrite(item.Operation, payload, item.EntityCode),
            "po_delivery"    => ExecutePODelivery(payload),
            "so_dispatch"    => ExecuteSODispatch(payload),
            "credit_note"    => ExecuteCreditNote(payload),
            "sales_order_post" => ExecuteSalesOrderPost(payload, checker, closedTo),
            "so_ref_stamp" => ExecuteSORefStamp(payload),
            "invoice_post_standalone" => ExecuteInvoicePostStandalone(payload, checker, closedTo),
            "credit_allocate" => ExecuteCreditAllocate(payload),
            _ => (false, $"Unknown entity type: {item.EntityType}", null)
        };
    }

    /// <summary>
    /// Deserializes the whole payload as a product for both operations. Neither operation returns a
    /// Sage reference.
    /// </summary>
    private (bool, string?, string?) ExecuteProductWrite(string operation, JObject payload, string? entityCode)
    {
        var product = payload.ToObject<SageProduct>();
        if (product == null)
            return (false, "Failed to deserialize product payload", null);

        if (operation == "insert")
        {
            // On failure the service's LastError becomes the reported error.
            var result = _sageService.CreateProduct(product);
            return (result, result ? null : _sageService.LastError, null);
        }
        else if (operation == "update")
        {
            // Use entity_code as stock code if not specified in payload
            if (string.IsNullOrEmpty(product.SageStockCode) && !string.IsNullOrEmpty(entityCode))
                product.SageStockCode = entityCode;

            // On update a stock code present in the payload wins over entity_code.
            var result = _sageService.UpdateProduct(product);
            return (result, result ? null : _sageService.LastError, null);
        }

        // Operations other than insert and update fail without touching Sage.
        return (false, $"Unsupported product operation: {operation}", null);
    }

    /// <summary>
    /// Insert works on any service; update and delete need the SDO service.
    /// </summary>
    private (bool, string?, string?) ExecutePurchaseOrderWrite(string operation, JObject payload, string? entityCode)
    {
        if (operation == "insert")
        {
            var po = payload.ToObject<SagePurchaseOrder>();
            if (po == null)
                return (false, "Failed to deserialize PO payload", null);

            var poNumber = _sageService.CreatePurchaseOrder(po);
            // On success the new PO number is returned as the Sage reference. A null number means
            // failure, and LastError is reported.
            return (poNumber != null, poNumber != null ? null : _sageService.LastError, poNumber);
        }
        else if (operation == "update")
        {
            if (_sageService is not SageSdoService sdo)
                return (false, "SDO service required for PO update", null);

            // entity_code takes precedence over the payload's sage_order_number here, the reverse
            // of the product and customer fallbacks.
            var poNumber = entityCode ?? payload.Value<string>("sage_order_number") ?? "";
            // The whole payload, including any key fields, is passed as the update dictionary. An
            // empty payload gives an empty dictionary.
            var updates = payload.ToObject<Dictionary<string, object>>() ?? new();
            var result = sdo.UpdatePurchaseOrder(poNumber, updates);
            return (result, result ? null : sdo.LastError, null);
        }
        else if (operation == "delete")
        {
            if (_sageService is not SageSdoService sdo)
                return (false, "SDO service required for PO delete", null);

            var poNumber = entityCode ?? payload.Value<string>("sage_order_number") ?? "";
            // Delete rejects an empty order number before calling Sage.
            if (string.IsNullOrEmpty(poNumber))
                return (false, "sage_order_number required for PO delete", null);

            var result = sdo.DeletePurchaseOrder(poNumber);
            return (result, result ? null : sdo.LastError, null);
        }

        return (false, $"Unsupported PO operation: {operation}", null);
    }

    /// <summary>
    /// Insert and update deserialize the full order. Delete needs only the order number.
    /// </summary>
    private (bool, string?, string?) ExecuteSalesOrderWrite(string operation, JObject payload, string? entityCode)
    {
        if (operation == "insert")
        {
            var so = payload.ToObject<SageSalesOrder>();
            if (so == null)
                return (false, "Failed to deserialize SO payload", null);

            var soNumber = _sageService.CreateSalesOrder(so);
            // On success the new order number becomes the Sage reference.
            return (soNumber != null, soNumber != null ? null : _sageService.LastError, soNumber);
        }
        else if (operation == "update")
        {
            var so = payload.ToObject<SageSalesOrder>();
            if (so == null)
                return (false, "Failed to deserialize SO payload", null);

            // The order number is taken from the deserialized order first, then entity_code, then
            // the raw sage_order_number field.
            if (string.IsNullOrEmpty(so.SageOrderNumber))
                so.SageOrderNumber = entityCode ?? payload.Value<string>("sage_order_number") ?? "";

            if (string.IsNullOrEmpty(so.SageOrderNumber))
                return (false, "sage_order_number required for SO update", null);

            var result = _sageService.UpdateSalesOrderFull(so);
            return (result, result ? null : _sageService.LastError, null);
        }
        else if (operation == "delete")
        {
            // Delete prefers entity_code over the payload field.
            var soNumber = entityCode ?? payload.Value<string>("sage_order_number") ?? "";
            if (string.IsNullOrEmpty(soNumber))
                return (false, "sage_order_number required for SO delete", null);

            var result = _sageService.DeleteSalesOrder(soNumber);
            return (result, result ? null : _sageService.LastError, null);
        }

        return (false, $"Unsupported SO operation: {operation}", null);
    }

    /// <summary>
    /// The account reference from the payload wins; entity_code fills it only when the payload has
    /// none.
    /// </summary>
    private (bool, string?, string?) ExecuteCustomerWrite(string operation, JObject payload, string? entityCode)
    {
        var customer = payload.ToObject<SageCustomer>();
        if (customer == null)
            return (false, "Failed to deserialize customer payload", null);

        // Use entity_code as account ref if not specified in payload
        if (string.IsNullOrEmpty(customer.SageAccountRef) && !string.IsNullOrEmpty(entityCode))
            customer.SageAccountRef = entityCode;

        if (operation == "insert")
        {
            var result = _sageService.CreateCustomer(customer);
            return (result, result ? null : _sageService.LastError, null);
        }
        else if (operation == "update")
        {
            // Holds the names of the properties the payload actually carries, compared without
            // regard to case, so UpdateCustomer can tell which fields the update includes.
            var changedFields = new HashSet<string>(payload.Properties().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var result = _sageService.UpdateCustomer(customer, changedFields);
            return (result, result ? null : _sageService.LastError, null);
        }

        return (false, $"Unsupported customer operation: {operation}", null);
    }

    /// <summary>
    /// Upsert and delete return the record reference as the Sage reference on success.
    /// </summary>
    private (bool, string?, string?) ExecutePriceRecordWrite(string operation, JObject payload, string? entityCode)
    {
        if (operation == "upsert")
        {
            var pw = payload.ToObject<SagePriceWrite>();
            if (pw == null) return (false, "Failed to deserialize price_record payload", null);
            // A blank payload reference falls back to entity_code, and to an empty string when
            // that is null.
            if (string.IsNullOrWhiteSpace(pw.Reference)) pw.Reference = entityCode ?? "";
            // With a list currency and an external list reference, the price list is
            // upserted before the record itself.
            if (pw.ListCurrencySdo.HasValue && !string.IsNullOrWhiteSpace(pw.ExtRef))
            {
                // The list is upserted only when both a list currency and an external reference
                // are given. A failed list upsert stops before the record is written and reports
                // LastError.
                if (!_sageService.UpsertPriceList(pw.ExtRef!, null, pw.ListCurrencySdo, pw.ListStatic, null))
                    return (false, _sageService.LastError, null);
            }
            var okP = _sageService.UpsertPriceRecord(pw);
            // On success the record reference, possibly filled from entity_code, becomes the Sage
            // reference.
            return (okP, okP ? null : _sageService.LastError, okP ? pw.Reference : null);
        }
        if (operation == "delete")
        {
            // For delete the payload's reference comes before entity_code.
            var refD = payload.Value<string>("reference") ?? entityCode ?? "";
            if (string.IsNullOrWhiteSpace(refD))
                return (false, "reference required for price_record delete", null);
            var okD = _sageService.DeletePriceRecord(refD);
            return (okD, okD ? null : _sageService.LastError, okD ? refD : null);
        }
        return (false, $"Unsupported price_record operation: {operation}", null);
    }

    private (bool, string?, string?) ExecutePriceListWrite(string operation, JObject payload, string? entityCode)
    {
        // upsert|update write the list header; delete removes the list with the items in `lines`.
        // Success returns the list code as sage_ref.
        var listRef = payload.Value<string>("reference") ?? entityCode ?? "";
        // Every operation, including an unsupported one, first needs a non-blank list reference.
        if (string.IsNullOrWhiteSpace(listRef))
            return (false, "reference required for price_list", null);
        if (operation == "upsert" || operation == "update")
        {
            DateTime? lastUpdated = null;
            var luRaw = payload.Value<string>("last_updated");
            // Parsed with the current culture. An unreadable value is dropped rather than failing
            // the item.
            if (!string.IsNullOrWhiteSpace(luRaw) && DateTime.TryParse(luRaw, out var luDt))
                lastUpdated = luDt;
            var ok = _sageService.UpsertPriceList(listRef,
                payload.Value<string>("description"), payload.Value<int?>("currency"),
                payload.Value<bool?>("has_static_prices"), lastUpdated);
            return (ok, ok ? null : _sageService.LastError, ok ? listRef : null);
        }
        if (operation == "delete")
        {
            var lines = payload["lines"] as JArray;
            // A lines value that is missing or not an array gives an empty removal list. Each
            // element is sent as its text.
            var itemsToRemove = lines?.Select(t => t.ToString()).ToList() ?? new List<string>();
            var ok = _sageService.DeletePriceList(listRef, itemsToRemove);
            return (ok, ok ? null : _sageService.LastError, ok ? listRef : null);
        }
        return (false, $"Unsupported price_list operation: {operation}", null);
    }

    private (bool, string?, string?) ExecuteCustomerPriceList(JObject payload, string? entityCode)
    {
        // Switch an account onto a price list.
        var account = payload.Value<string>("sage_account_ref") ?? entityCode ?? "";
        // The account comes from the payload first, then entity_code.
        if (string.IsNullOrWhiteSpace(account))
            return (false, "sage_account_ref required for customer_price_list", null);
        // A missing price_list_ref is passed on as an empty string, not rejected.
        var ok = _sageService.SetCustomerPriceList(account, payload.Value<string>("price_list_ref") ?? "");
        return (ok, ok ? null : _sageService.LastError, ok ? account : null);
    }

    private (bool, string?, string?) ExecuteSupplierWrite(string operation, JObject payload, string? entityCode)
    {
        // Delete is handled before deserializing, so it needs only the account reference, and
        // entity_code is preferred there.
        if (operation == "delete")
        {
            var accountRef = entityCode ?? payload.Value<string>("sage_account_ref") ?? "";
            if (string.IsNullOrEmpty(accountRef))
                return (false, "sage_account_ref required for supplier delete", null);

            var result = _sageService.DeleteSupplier(accountRef);
            return (result, result ? null : _sageService.LastError, null);
        }

        var supplier = payload.ToObject<SageSupplier>();
        if (supplier == null)
            return (false, "Failed to deserialize supplier payload", null);

        // Use entity_code as account ref if not specified in payload
        if (string.IsNullOrEmpty(supplier.SageAccountRef) && !string.IsNullOrEmpty(entityCode))
            supplier.SageAccountRef = entityCode;

        if (operation == "insert")
        {
            var result = _sageService.CreateSupplier(supplier);
            return (result, result ? null : _sageService.LastError, null);
        }
        else if (operation == "update")
        {
            // As for customers, the payload's property names, compared without regard to case, are
            // passed as the set of fields this update carries.
            var changedFields = new HashSet<string>(payload.Properties().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            var result = _sageService.UpdateSupplier(supplier, changedFields);
            return (result, result ? null : _sageService.LastError, null);
        }

        return (false, $"Unsupported supplier operation: {operation}", null);
    }

    /// <summary>
    /// Posts a stock adjustment, flipping the sign for outgoing types. For example, adjustment_type
    /// "scrap" with quantity 5 posts -5, while a missing type defaults to "in" and posts 5.
    /// </summary>
    private (bool, string?, string?) ExecuteStockAdjustment(JObject payload)
    {
        var stockCode = payload.Value<string>("stock_code") ?? "";
        var quantity = payload.Value<decimal>("quantity");
        var adjustmentType = payload.Value<string>("adjustment_type") ?? "in";
        // The reference falls back to the reason field, then to an empty string.
        var reference = payload.Value<string>("reference") ?? payload.Value<string>("reason") ?? "";
        decimal? costPrice = payload.Value<decimal?>("cost_price");

        if (string.IsNullOrEmpty(stockCode))
            return (false, "Stock code is required for adjustment", null);

        // Outgoing adjustment types book a negative quantity.
        if (adjustmentType == "out" || adjustmentType == "scrap" || adjustmentType == "damaged")
            quantity = -quantity;

        _logger?.LogInformation("Stock adjustment via StockPost: {StockCode} qty={Qty} type={Type} ref={Reference} cost={CostPrice}",
            stockCode, quantity, adjustmentType, reference, costPrice);
        // The cost price stays null when it is absent and is passed through as such.
        var result = _sageService.PostStockAdjustment(stockCode, quantity, reference, costPrice);
        return (result, result ? null : _sageService.LastError, null);
    }

    /// <summary>
    /// Stock movement booked as a stock adjustment. Payload carries stock_code,
    /// a signed quantity and a reference; no cost price.
    /// </summary>
    private (bool, string?, string?) ExecuteStockMovement(JObject payload)
    {
        // The sign of the quantity is used as given, because there is no type field to flip it.
        var stockCode = payload.Value<string>("stock_code") ?? "";
        var quantity = payload.Value<decimal>("quantity");
        var reference = payload.Value<string>("reference") ?? "";

        if (string.IsNullOrEmpty(stockCode))
            return (false, "Stock code is required for stock movement", null);

        _logger?.LogInformation("Stock movement via StockPost: {StockCode} qty={Qty} ref={Reference}",
            stockCode, quantity, reference);
        var result = _sageService.PostStockAdjustment(stockCode, quantity, reference);
        return (result, result ? null : _sageService.LastError, null);
    }

    /// <summary>
    /// Sends the payload as an invoice and returns the new invoice number as the Sage reference.
    /// </summary>
    private (bool, string?, string?) ExecuteInvoiceCreate(JObject payload)
    {
        var invoice = payload.ToObject<SageInvoice>();
        if (invoice == null)
            return (false, "Failed to deserialize invoice payload", null);

        // Check for serial number overrides
        var serialsByStockCode = payload["serials_by_stock_code"] as JObject;
        // The serial path needs the SDO service. Without it the serials object is not used, and
        // the plain create below runs.
        if (serialsByStockCode != null)
        {
            if (_sageService is SageSdoService sdoService)
            {
                var serials = serialsByStockCode.ToObject<Dictionary<string, string>>() ?? new();
                var resultNumber = sdoService.CreateInvoiceWithSerials(invoice, serials);
                return (resultNumber != null, resultNumber != null ? null : sdoService.LastError, resultNumber);
            }
        }

        // A null invoice number means failure and reports LastError.
        var invoiceNumber = _sageService.CreateInvoice(invoice);
        return (invoiceNumber != null, invoiceNumber != null ? null : _sageService.LastError, invoiceNumber);
    }

    /// <summary>
    /// Turns each line into a stock-code and quantity pair and marks those amounts delivered on the
    /// PO.
    /// </summary>
    private (bool, string?, string?) ExecutePODelivery(JObject payload)
    {
        var poNumber = payload.Value<string>("po_number") ?? "";
        var lines = payload["lines"] as JArray;

        // A missing po_number or a lines value that is not an array fails before the SDO check, so
        // that message comes first.
        if (string.IsNullOrEmpty(poNumber) || lines == null)
            return (false, "po_number and lines are required for PO delivery", null);

        // A line without a stock code becomes an empty code rather than being skipped.
        var deltas = lines.Select(l => (
            stockCode: l.Value<string>("stock_code") ?? "",
            quantity: l.Value<decimal>("quantity")
        )).ToList();

        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for PO delivery", null);

        var result = sdo.MarkPOItemsDelivered(poNumber, deltas);
        return (result, result ? null : sdo.LastError, null);
    }

    /// <summary>
    /// Stamp a reference number onto a sales order header.
    /// </summary>
    private (bool, string?, string?) ExecuteSORefStamp(JObject payload)
    {
        // Both the order number and the reference are required, and a whitespace-only reference
        // counts as missing.
        var soNumber = payload.Value<string>("so_number") ?? "";
        var refNumber = payload.Value<string>("ref_number");
        if (string.IsNullOrEmpty(soNumber) || string.IsNullOrWhiteSpace(refNumber))
            return (false, "so_number and ref_number are required for SO ref stamp", null);
        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for SO ref stamp", null);

        var result = sdo.StampSOHeader(soNumber, refNumber);
        return (result, result ? null : sdo.LastError, null);
    }

    /// <summary>
    /// Reads a yyyy-MM-dd date (any time part ignored) from the payload; null when
    /// missing or unreadable.
    /// </summary>
    private DateTime? PayloadDate(JObject payload, string key)
    {
        // Used by the dispatch and posting handlers. It is stricter than ExecuteWrite's ledger
        // check, because it accepts only the year-month-day form.
        var raw = payload.Value<string>(key);
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var trimmed = raw.Trim();
        // Only the first ten characters are parsed, so a value with a time part keeps just its
        // date. A value shorter than ten characters is parsed whole and must match the format
        // exactly.
        var datePart = trimmed.Length >= 10 ? trimmed.Substring(0, 10) : trimmed;
        if (DateTime.TryParseExact(datePart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed.Date;

        // An unreadable date is logged and dropped, so the handler goes on without it instead of
        // failing.
        _logger?.LogWarning("Ignoring unreadable {Key} '{Raw}' in queue payload", key, raw);
        return null;
    }

    /// <summary>
    /// Passes the dispatched quantities along with the optional reference, tracking number, serial
    /// note, serials map and dates.
    /// </summary>
    private (bool, string?, string?) ExecuteSODispatch(JObject payload)
    {
        var soNumber = payload.Value<string>("so_number") ?? "";
        var lines = payload["lines"] as JArray;

        if (string.IsNullOrEmpty(soNumber) || lines == null)
            return (false, "so_number and lines are required for SO dispatch", null);

        var deltas = lines.Select(l => (
            stockCode: l.Value<string>("stock_code") ?? "",
            quantity: l.Value<decimal>("quantity")
        )).ToList();
        var refNumber = payload.Value<string>("ref_number");
        var tracking = payload.Value<string>("tracking_number");
        var serialsNote = payload.Value<string>("serials_note");
        Dictionary<string, string>? serialsByStockCode = null;
        if (payload["serials_by_stock_code"] is JObject serialsObj)
            serialsByStockCode = serialsObj.ToObject<Dictionary<string, string>>();

        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for SO dispatch", null);

        // Either date may come back null when it is missing or unreadable, and it is passed on as
        // null.
        var despatchDate = PayloadDate(payload, "despatch_date");
        var orderDate = PayloadDate(payload, "order_date");
        var result = sdo.MarkSOItemsDispatched(soNumber, deltas, refNumber, tracking, serialsNote, serialsByStockCode, despatchDate, orderDate);
        return (result, result ? null : sdo.LastError, null);
    }

    /// <summary>
    /// Posts a saved sales order, identified by its number, to the ledger.
    /// Queue payload: order_number (non-digits ignored) plus an optional invoice_date.
    /// </summary>
    private (bool, string?, string?) ExecuteSalesOrderPost(JObject payload, LedgerDateCheck? checker, string? closedTo)
    {
        var orderNumberRaw = payload.Value<string>("order_number") ?? payload.Value<string>("sage_order_number") ?? "";
        // Non-digits are stripped before parsing. For example, "SO-0042" becomes "0042" and then
        // 42.
        var digits = new string(orderNumberRaw.Where(char.IsDigit).ToArray());
        // Fails on an empty value, on no digits, on a digit run too large for int, and on zero.
        if (string.IsNullOrEmpty(orderNumberRaw) || !int.TryParse(digits, out var orderNumber) || orderNumber <= 0)
            return (false, $"sales_order_post requires a numeric order_number (got '{orderNumberRaw}')", null);

        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for sales_order_post", null);

        var ok = sdo.PostSalesOrderToLedger(orderNumber, out var salesNumber, PayloadDate(payload, "invoice_date"), checker, closedTo);
        // On failure the sales number, when set, is used as the error text, and LastError
        // otherwise. On success the sales number becomes the Sage reference.
        return (ok, ok ? null : (string.IsNullOrEmpty(salesNumber) ? sdo.LastError : salesNumber), salesNumber);
    }

    /// <summary>
    /// Posts a standalone invoice built from the payload; web_order_ref/ref_number
    /// is the idempotency key.
    /// </summary>
    private (bool, string?, string?) ExecuteInvoicePostStandalone(JObject payload, LedgerDateCheck? checker, string? closedTo)
    {
        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for invoice_post_standalone", null);

        // The integer ref_number is used only when web_order_ref is absent, and the key is
        // trimmed.
        var refStr = (payload.Value<string>("web_order_ref") ?? payload.Value<int?>("ref_number")?.ToString() ?? "").Trim();
        if (string.IsNullOrEmpty(refStr))
            return (false, "invoice_post_standalone requires web_order_ref/ref_number (idempotency key)", null);

        var accountRef = payload.Value<string>("sage_account_ref") ?? "";
        if (string.IsNullOrEmpty(accountRef))
            return (false, $"invoice_post_standalone requires sage_account_ref (ref {refStr})", null);

        // Product lines with a positive quantity; serial-number lines are skipped.
        var outItems = new List<SageInvoiceItem>();
        if (payload["items"] is JArray invItems)
        {
            foreach (var li in invItems)
            {
                var stockCode = li.Value<string>("stock_code") ?? "";
                // Lines without a stock code and serial-number lines are skipped.
                if (string.IsNullOrEmpty(stockCode) || stockCode.Equals("SERIAL-NO", StringComparison.OrdinalIgnoreCase)) continue;
                var qty = li.Value<decimal?>("quantity") ?? 0m;
                // Lines with a zero, negative or missing quantity are skipped.
                if (qty <= 0m) continue;
                var unit = li.Value<decimal?>("unit_price") ?? 0m;
                var net = li.Value<decimal?>("net_amount") ?? 0m;
                // A zero or missing net is worked out from quantity times unit price. For example,
                // quantity 2 at 7.50 gives 15.00.
                if (net == 0m) net = qty * unit;
                outItems.Add(new SageInvoiceItem
                {
                    StockCode = stockCode,
                    Description = li.Value<string>("description") ?? "",
                    Quantity = qty,
                    UnitPrice = unit,
                    NetAmount = net,
                    TaxAmount = li.Value<decimal?>("tax_amount") ?? 0m,
                    TaxCode = li.Value<string>("tax_code") ?? "",
                    NominalCode = li.Value<string>("nominal_code") ?? "",
                    DiscountRateExpected = li.Value<decimal?>("discount_rate_expected"),
                    SchemeRate = li.Value<decimal?>("scheme_rate"),
                    FullNet = li.Value<decimal?>("full_net"),
                    DiscountAmount = li.Value<decimal?>("discount_amount"),
                    AddDiscRate = li.Value<decimal?>("add_disc_rate"),
                });
            }
        }
        // Fails when filtering leaves no lines, for example when every line is a serial line.
        if (outItems.Count == 0)
            return (false, $"invoice_post_standalone: no postable product lines (ref {refStr})", null);

        // Blank notes are replaced below by "Order" followed by the reference.
        var notesFallback = (payload.Value<string>("notes") ?? "").Trim();
        // The header is always an SI invoice. A missing or unreadable invoice_date falls back to
        // the local current time.
        var invoice = new SageInvoice
        {
            SageAccountRef = accountRef,
            InvoiceType = "SI",
            OrderNumber = refStr,
            InvoiceDate = PayloadDate(payload, "invoice_date") ?? DateTime.Now,
            Notes = string.IsNullOrEmpty(notesFallback) ? $"Order {refStr}" : notesFallback,
            CarriageNet = payload.Value<decimal?>("carriage_net") ?? 0m,
            NetAmount = payload.Value<decimal?>("net_amount") ?? 0m,
            TaxAmount = payload.Value<decimal?>("tax_amount") ?? 0m,
            GrossAmount = payload.Value<decimal?>("gross_amount") ?? 0m,
            CustomerOrderNumber = payload.Value<string>("customer_order_number") ?? "",
            DeliveryName = payload.Value<string>("delivery_name") ?? "",
            DeliveryAddress1 = payload.Value<string>("delivery_address_1") ?? "",
            DeliveryAddress2 = payload.Value<string>("delivery_address_2") ?? "",
            DeliveryAddress3 = payload.Value<string>("delivery_address_3") ?? "",
            DeliveryAddress4 = payload.Value<string>("delivery_address_4") ?? "",
            DeliveryPostcode = payload.Value<string>("delivery_postcode") ?? "",
            BillingName = payload.Value<string>("billing_name") ?? "",
            BillingAddress1 = payload.Value<string>("billing_address_1") ?? "",
            BillingAddress2 = payload.Value<string>("billing_address_2") ?? "",
            BillingAddress3 = payload.Value<string>("billing_address_3") ?? "",
            BillingAddress4 = payload.Value<string>("billing_address_4") ?? "",
            BillingAddress5 = payload.Value<string>("billing_address_5") ?? "",
            Items = outItems,
        };

        Dictionary<string, string>? serialsByLine = null;
        if (payload["serials_by_stock_code"] is JObject serialsObj)
        {
            serialsByLine = new Dictionary<string, string>();
            // Each serial entry is stored as its text, keyed by the payload property name.
            foreach (var kv in serialsObj)
                if (kv.Value != null) serialsByLine[kv.Key] = kv.Value.ToString() ?? "";
        }

        // Updating the ledgers is on unless the payload turns it off.
        var updateLedgers = payload.Value<bool?>("update_ledgers") ?? true;
        var tracking = payload.Value<string>("tracking_number") ?? "";

        // Stock auto-correction is opt-in via the payload and capped per line.
        var autoCorrectStock = payload.Value<bool?>("auto_correct_stock") ?? false;
        // Auto-correction is off unless requested, and the per-line cap defaults to 100 when not
        // given.
        var autoCorrectMaxQty = payload.Value<decimal?>("auto_correct_max_qty") ?? 100m;
        if (autoCorrectStock)
            _logger?.LogInformation("invoice_post_standalone ref {Ref}: stock auto-correction ENABLED (cap {Cap}/line)",
                refStr, autoCorrectMaxQty);

        var ok = sdo.PostStandaloneInvoiceFromData(invoice, refStr, tracking,
            serialsByLine, updateLedgers, out var salesNumber, out var transNo,
            autoCorrectStock, autoCorrectMaxQty,
            checker, closedTo);
        // The transaction number becomes the Sage reference only when the post succeeded and the
        // number is positive; otherwise none is sent.
        var resultNo = ok && transNo > 0 ? transNo.ToString() : null;
        // On failure the sales number, when set, is the error text, as in ExecuteSalesOrderPost.
        return (ok, ok ? null : (string.IsNullOrEmpty(salesNumber) ? sdo.LastError : salesNumber), resultNo);
    }

    /// <summary>
    /// Creates a credit note from an RMA payload.
    /// Header fields: rma_number (required — idempotency key), sage_account_ref,
    /// order_reference, details, carriage_net, carriage_nominal_code, items[].
    /// </summary>
    private (bool, string?, string?) ExecuteCreditNote(JObject payload)
    {
        if (_sageService is not SageSdoService sdo)
            return (false, "SDO service required for credit_note", null);

        // ex_ref stands in for rma_number when that is absent, and the key is trimmed.
        var rmaNumber = (payload.Value<string>("rma_number") ?? payload.Value<string>("ex_ref") ?? "").Trim();
        if (string.IsNullOrEmpty(rmaNumber))
            return (false, "credit_note requires rma_number (idempotency key)", null);

        var accountRef = (payload.Value<string>("sage_account_ref") ?? "").Trim();
        if (string.IsNullOrEmpty(accountRef))
            return (false, $"credit_note requires sage_account_ref ({rmaNumber})", null);

        var lines = new List<SageInvoiceItem>();
        if (payload["items"] is JArray ciItems)
        {
            foreach (var li in ciItems)
            {
                var stockCode = li.Value<string>("stock_code") ?? "";
                // Unlike the standalone invoice, serial lines are not filtered here; only lines
                // with no stock code are skipped.
                if (string.IsNullOrEmpty(stockCode)) continue;
                var qty = li.Value<decimal?>("quantity") ?? 0m;
                if (qty <= 0m) continue;
                var unit = li.Value<decimal?>("unit_price") ?? 0m;
                var net = li.Value<decimal?>("net_amount") ?? 0m;
                // A zero net falls back to quantity times unit price, the same as for invoice
                // lines.
                if (net == 0m) net = qty * unit;
                lines.Add(new SageInvoiceItem
                {
                    StockCode = stockCode,
                    Description = li.Value<string>("description") ?? "",
                    Quantity = qty,
                    UnitPrice = unit,
                    NetAmount = net,
                    TaxAmount = li.Value<decimal?>("tax_amount") ?? 0m,
                    TaxCode = li.Value<string>("tax_code") ?? "",
                    NominalCode = li.Value<string>("nominal_code") ?? "",
                    DiscountRateExpected = li.Value<decimal?>("discount_rate_expected"),
                    SchemeRate = li.Value<decimal?>("scheme_rate"),
                    FullNet = li.Value<decimal?>("full_net"),
                    DiscountAmount = li.Value<decimal?>("discount_amount"),
                    AddDiscRate = li.Value<decimal?>("add_disc_rate"),
                });
            }
        }
        var carriageNet = payload.Value<decimal?>("carriage_net") ?? 0m;
        // A credit needs at least one product line or positive carriage. For example, no lines
        // with carriage 0 fails, while no lines with carriage 5 goes ahead as a carriage-only
        // credit.
        if (lines.Count == 0 && carriageNet <= 0m)
            return (false, $"credit_note {rmaNumber}: nothing to credit — no product lines and no carriage", null);

        // The header is an SC credit dated at the local current time. The notes default to the RMA
        // number when details are absent.
        var invoice = new SageInvoice
        {
            SageAccountRef = accountRef,
            InvoiceType = "SC",
            OrderNumber = payload.Value<string>("order_reference") ?? "",
            InvoiceDate = DateTime.Now,
            Notes = payload.Value<string>("details") ?? rmaNumber,
            CarriageNet = carriageNet,
            CarriageNominalCode = payload.Value<string>("carriage_nominal_code") ?? "",
            Items = lines,
        };

        // On failure the result text, when set, is reported as the error, and LastError otherwise.
        var ok = sdo.CreateCreditNoteFromRma(invoice, rmaNumber, out var resultText, out var transNo);
        var resultNo = ok && transNo > 0 ? transNo.ToString() : null;
        return (ok, ok ? null : (string.IsNullOrEmpty(resultText) ? sdo.LastError : resultText), resultNo);
    }

    /// <summary>
    /// Allocates a credit note to an invoice.
    /// Outcomes: not_posted → parked to wait; failed → reported as an error;
    /// anything else → completed with outcome|allocated|outstanding as sage_ref.
    /// </summary>
    private (bool, string?, string?) ExecuteCreditAllocate(JObject payload)
    {
        if (_sageService is not SageSdoService sdo)
            return (false, "Credit allocation needs the SDO connection", null);

        var accountRef = payload.Value<string>("account_ref") ?? "";
        var creditNoteNumber = payload.Value<string>("credit_note_number") ?? "";
        var invoiceNumber = payload.Value<string>("invoice_number") ?? "";

        // ProcessItemAsync reads LastPostVerification after this returns, so the allocation report
        // goes to the server only when the allocation completes.
        var result = sdo.AllocateCreditToInvoice(accountRef, creditNoteNumber, invoiceNumber, null, true);
        // Keep the allocation report as the post verification for this item.
        sdo.SetPostVerification(result.Report);

        switch (result.Outcome)
        {
            case "not_posted":
                // The wait prefix makes ProcessItemAsync strip it and send the rest as the wait
                // note, so the item is retried later instead of being marked failed.
                return (false, WaitPrefix + $"Credit note {creditNoteNumber} is not posted in Sage yet — it is allocated to invoice {invoiceNumber} once the office posts it.", null);
            case "failed":
                // The report text itself becomes the failure message.
                return (false, result.Report, null);
            default: // applied | already_allocated | underallocated
                // Token format: outcome|allocated|outstanding.
                return (true, null, $"{result.Outcome}|{result.Allocated:0.00}|{result.InvoiceOutstanding:0.00}");
        }
    }

    #endregion

    #region Helpers

    /// <summary>Prefix marking an error that parks the item in the server's wait state
    /// instead of failing it.</summary>
    private const string WaitPrefix = "WAIT:";

    /// <summary>
    /// Reports an item parked in the wait state to the server, asking for a retry after 30 seconds.
    /// </summary>
    private async Task ReportWaitAsync(int queueId, string note, CancellationToken ct)
    {
        // Like the other reporters, it catches and logs every error, including cancellation, so
        // reporting never fails the batch. An item whose report was lost keeps whatever state the
        // server already holds.
        try
        {
            var url = $"{_baseUrl}/quality/api/sage-queue/{queueId}/wait";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            AddAuthHeaders(request);
            // The body carries the note and a fixed retry delay of 30 seconds.
            request.Content = new StringContent(
                JsonConvert.SerializeObject(new { note, retry_after_seconds = 30 }),
                Encoding.UTF8,
                "application/json"
            );
            var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _logger?.LogWarning("Failed to report wait for item {Id}: {Status}", queueId, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to report wait for item {Id}: {Error}", queueId, ex.Message);
        }
    }

    private async Task ReportCompletedAsync(int queueId, string? sageRef, string? verification, CancellationToken ct,
        List<Dictionary<string, object?>>? discountMismatches = null, string? note = null)
    {
        try
        {
            var url = $"{_baseUrl}/quality/api/sage-queue/{queueId}/complete";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            AddAuthHeaders(request);
            // sage_ref and verification are always present, as JSON null when unset.
            var body = new Dictionary<string, object?>
            {
                ["sage_ref"] = sageRef,
                ["verification"] = verification
            };
            // Mismatches are sent only when there are some, and the note only when it is non-null.
            if (discountMismatches != null && discountMismatches.Count > 0)
                body["discount_mismatches"] = discountMismatches;
            if (note != null)
                body["note"] = note;

            request.Content = new StringContent(
                JsonConvert.SerializeObject(body),
                Encoding.UTF8,
                "application/json"
            );
            var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _logger?.LogWarning("Failed to report completion for item {Id}: {Status}", queueId, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to report completion for item {Id}: {Error}", queueId, ex.Message);
        }
    }

    private async Task ReportFailedAsync(int queueId, string errorMessage, CancellationToken ct)
    {
        try
        {
            var url = $"{_baseUrl}/quality/api/sage-queue/{queueId}/failed";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            AddAuthHeaders(request);
            // The body carries only the error text, including any ledger note appended by
            // ProcessItemAsync.
            request.Content = new StringContent(
                JsonConvert.SerializeObject(new { error = errorMessage }),
                Encoding.UTF8,
                "application/json"
            );
            var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _logger?.LogWarning("Failed to report failure for item {Id}: {Status}", queueId, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to report failure for item {Id}: {Error}", queueId, ex.Message);
        }
    }

    private async Task ReportSupersededAsync(int queueId, CancellationToken ct)
    {
        try
        {
            var url = $"{_baseUrl}/quality/api/sage-queue/{queueId}/superseded";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            AddAuthHeaders(request);
            // The superseded call has no body; the item id in the path is all it sends.
            var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                _logger?.LogWarning("Failed to report superseded for item {Id}: {Status}", queueId, response.StatusCode);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to report superseded for item {Id}: {Error}", queueId, ex.Message);
        }
    }

    private void AddAuthHeaders(HttpRequestMessage request)
    {
        // Headers are added only when a certificate is loaded. Otherwise, and when token creation
        // throws, the request goes out without them.
        if (_auth.IsLoaded)
        {
            try
            {
                // A fresh token is created for every request.
                var token = _auth.CreateAuthToken(_config.ConnectorId, _config.Pin);
                request.Headers.Add("X-Connector-Id", _config.ConnectorId);
                request.Headers.Add("X-Connector-Token", token);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug("Failed to create auth token: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Entity types that use the superseding check via RECORD_MODIFY_DATE:
    /// products, customers and suppliers.
    /// </summary>
    private static readonly HashSet<string> _entitiesWithSupersedeCheck = new()
    {
        "product", "customer", "supplier",
        // discount_settings/product_discounts, sales_order and purchase_order are
        // intentionally NOT checked.
    };

    /// <summary>
    /// Only the three listed types get the supersede check. Any other type always proceeds to the
    /// write.
    /// </summary>
    private bool ShouldCheckModifyDate(string entityType) =>
        _entitiesWithSupersedeCheck.Contains(entityType);

    /// <summary>
    /// True only for a customer update whose payload keys, compared without regard to case, are
    /// limited to sage_account_ref, discount_rate and discount_type, with at least one discount
    /// key. For example, sage_account_ref plus discount_rate is true, adding a name key makes it
    /// false, and sage_account_ref alone is false.
    /// </summary>
    private static bool IsDiscountOnlyCustomerUpdate(WriteQueueItem item)
    {
        if (item.EntityType != "customer" || item.Operation != "update" || item.Payload == null)
            return false;
        var hasDiscountField = false;
        foreach (var p in item.Payload.Properties())
        {
            switch (p.Name.ToLowerInvariant())
            {
                // The account key is allowed but does not by itself make the update discount-only.
                case "sage_account_ref":
                    break;
                case "discount_rate" or "discount_type":
                    hasDiscountField = true;
                    break;
                default:
                    // Any other key means the update touches more than discounts, so the supersede
                    // check applies.
                    return false;
            }
        }
        return hasDiscountField;
    }

    /// <summary>
    /// Get the RECORD_MODIFY_DATE for a Sage record via direct ODBC query.
    /// Returns null if the query fails or the record doesn't exist.
    /// </summary>
    private DateTime? GetRecordModifyDate(string entityType, string entityCode)
    {
        try
        {
            // Maps each checked type to its table and key column. Any other type yields nulls.
            var (tableName, keyCol) = entityType switch
            {
                "product" => ("STOCK", "STOCK_CODE"),
                "customer" => ("SALES_LEDGER", "ACCOUNT_REF"),
                "supplier" => ("PURCHASE_LEDGER", "ACCOUNT_REF"),
                _ => ((string?)null, (string?)null)
            };

            // A type with no mapping is treated as not superseded.
            if (tableName == null || keyCol == null) return null;

            // The connection string is built from config on each call, and no connection is kept
            // between calls.
            var connStr = $"DSN={_config.SageOdbcDsn};" +
                          $"Dir={_config.SageDataPath};" +
                          $"Uid={_config.SageUsername};" +
                          $"Pwd={_config.SagePassword};";

            // The gate scope is taken before the connection opens. Using declarations dispose in
            // reverse order, so it is released only after the command and the connection.
            using var gate = OdbcGate.Enter();
            using var conn = new System.Data.Odbc.OdbcConnection(connStr);
            conn.Open();
            // The table and column come only from the fixed map above. The entity code is bound to
            // the ? marker as a positional ODBC parameter.
            using var cmd = new System.Data.Odbc.OdbcCommand(
                $"SELECT RECORD_MODIFY_DATE FROM {tableName} WHERE {keyCol} = ?", conn);
            cmd.Parameters.AddWithValue("@p", entityCode);
            var result = cmd.ExecuteScalar();

            // Any value that is not a DateTime, including DBNull and a missing row, gives null.
            if (result != null && result != DBNull.Value && result is DateTime dt)
                return dt;

            return null;
        }
        catch (Exception ex)
        {
            // A failed query is logged at debug level only, and the item then proceeds as not
            // superseded.
            _logger?.LogDebug("Failed to get RECORD_MODIFY_DATE for {Entity}/{Code}: {Error}",
                entityType, entityCode, ex.Message);
            return null;
        }
    }

    #endregion

    #region Disposal

    /// <summary>
    /// Cancels the loop but does not wait for it; callers that need the loop finished call
    /// StopAsync first. The flag makes repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _cts?.Cancel();
        _httpClient.Dispose();
        _triggerSignal.Dispose();
    }

    #endregion
}
