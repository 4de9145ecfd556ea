using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SocketIOClient;
using SocketIOClient.Transport;

namespace SageConnector.Common.Services;

/// <summary>
/// WebSocket client that connects to the server
/// and handles communication with it.
/// </summary>
public class SocketService : IDisposable
{
    /// <summary>
    /// Optional; every log call in this class goes through ?. so a null logger simply means no
    /// logging.
    /// </summary>
    private readonly ILogger<SocketService>? _logger;
    /// <summary>
    /// Supplies the connector id stamped on nearly every outgoing payload, the server URL, the PIN
    /// for the auth token, the update channel, the ledger version and the configured printer
    /// address and port.
    /// </summary>
    private readonly ConnectorConfig _config;
    /// <summary>
    /// Must have its certificate loaded before ConnectAsync; it mints the token sent in the
    /// Socket.IO auth block on each normal connect.
    /// </summary>
    private readonly CertificateAuth _auth;
    /// <summary>
    /// Shared status object: connection state, errors and sync counts are written here, and the
    /// heartbeat and registration read the ledger connection state back from it.
    /// </summary>
    private readonly ConnectionStatus _status;

    /// <summary>
    /// The current socket. It is replaced on every ConnectAsync and ConnectPairingModeAsync and is
    /// null after DisconnectAsync. Every Send method checks its Connected flag first, so all sends
    /// go through whichever socket is current at that moment.
    /// </summary>
    private SocketIOClient.SocketIO? _socket;
    private bool _disposed;
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// True from the start of ConnectPairingModeAsync until the next ConnectAsync; it gates
    /// SendPairingHeartbeatAsync and is cleared again if the pairing connect throws.
    /// </summary>
    private bool _isPairingMode;
    /// <summary>
    /// Version, ledger state and offered update as last registered, joined with '|'; null means
    /// nothing has been registered on this connection yet.
    /// </summary>
    private string? _registeredKey;
    /// <summary>
    /// Last connector_settings_applied payload that couldn't be sent because the socket was down;
    /// OnConnected takes it and emits it. Only the newest one is kept.
    /// </summary>
    private object? _unsentSettingsApplied;

    /// <summary>
    /// Raised with true on connect and false on disconnect, by both the normal and the pairing
    /// socket; only the normal socket's handlers also update the shared status.
    /// </summary>
    public event EventHandler<bool>? ConnectionChanged;
    /// <summary>
    /// Raised only for sync_request frames whose Type is non-empty; frames that fail to parse or
    /// lack a type never reach subscribers.
    /// </summary>
    public event EventHandler<SyncRequest>? SyncRequested;
    /// <summary>
    /// Scheduler settings pushed by the server (connector_settings).
    /// </summary>
    public event EventHandler<ConnectorScheduleSettings>? ConnectorSettingsReceived;
    /// <summary>
    /// Carries the error text from the socket's OnError, after it has been logged and recorded in
    /// the shared status.
    /// </summary>
    public event EventHandler<string>? ErrorOccurred;
    /// <summary>
    /// Raised with the deserialized print_label request. When the frame reads as null or the
    /// subscriber throws, the problem is only logged and no print result is sent from this class.
    /// </summary>
    public event EventHandler<PrintLabelRequest>? PrintLabelRequested;
    /// <summary>
    /// A manual journal arrived over the socket (post_journal). The result
    /// goes back as journal_post_result.
    /// </summary>
    public event EventHandler<PostJournalRequest>? PostJournalRequested;
    /// <summary>
    /// A nominal code request arrived (nominal_write). Outcome goes back as
    /// nominal_write_result.
    /// </summary>
    public event EventHandler<NominalWriteRequest>? NominalWriteRequested;

    /// <summary>A cashbook entry arrived (post_bank).</summary>
    public event EventHandler<PostBankRequest>? PostBankRequested;
    /// <summary>
    /// A sales receipt arrived (post_receipt). The result goes back as
    /// receipt_post_result with the request id.
    /// </summary>
    public event EventHandler<PostReceiptRequest>? PostReceiptRequested;
    /// <summary>
    /// A purchase arrived (post_purchase). The result goes back as
    /// purchase_post_result with the request id.
    /// </summary>
    public event EventHandler<PostPurchaseRequest>? PostPurchaseRequested;

    /// <summary>
    /// A sales invoice arrived (post_invoice). The result goes back as
    /// invoice_post_result with the request id.
    /// </summary>
    public event EventHandler<PostInvoiceRequest>? PostInvoiceRequested;
    /// <summary>
    /// Carries only the request id read from read_next_invoice_number; the failure replies in this
    /// class answer with SendNextInvoiceNumberResultAsync under that same id.
    /// </summary>
    public event EventHandler<int>? ReadNextInvoiceNumberRequested;
    /// <summary>
    /// Raised for amend_invoice; a missing subscriber or a subscriber exception is answered here as
    /// a failed invoice_amend_result.
    /// </summary>
    public event EventHandler<InvoiceAmendRequest>? AmendInvoiceRequested;

    /// <summary>
    /// An allocation arrived (post_allocation). Puts two entries that are
    /// owed to each other against each other. The result goes back as
    /// allocation_post_result with the request id.
    /// </summary>
    public event EventHandler<PostAllocationRequest>? PostAllocationRequested;

    /// <summary>
    /// Raised for stock_code_check_request; SendStockCodeCheckResultAsync echoes the request's id,
    /// user and code back.
    /// </summary>
    public event EventHandler<StockCodeCheckRequest>? StockCodeCheckRequested;
    /// <summary>
    /// Raised straight from its frame with EventArgs.Empty; the frame's payload is never read.
    /// </summary>
    public event EventHandler? PrinterStatusRequested;
    public event EventHandler? CalibrateRequested;
    public event EventHandler? ResumeRequested;
    public event EventHandler? PausePrinterRequested;
    public event EventHandler? CancelPrintRequested;
    /// <summary>
    /// Only raised when the command names a target with a non-blank host; see the printer_control
    /// handler.
    /// </summary>
    public event EventHandler<PrinterControlRequest>? PrinterControlRequested;
    /// <summary>
    /// Raised without arguments; SendDiscoveryResultAsync is the reply that carries discovered
    /// printers back to the dashboard.
    /// </summary>
    public event EventHandler? DiscoverPrintersRequested;
    /// <summary>
    /// The dashboard's Set Printer IP (set_printer_ip): the address to write
    /// into the printer, with the port (9100 when none is given).
    /// </summary>
    public event EventHandler<(string Ip, int Port)>? SetPrinterIpRequested;
    /// <summary>
    /// The dashboard's Watch printers (watch_label_printers): the label printers
    /// this connector should be probing.
    /// </summary>
    public event EventHandler<IReadOnlyList<(string Ip, int Port)>>? WatchLabelPrintersRequested;
    /// <summary>
    /// How often this connector should probe the printers, in seconds, as
    /// carried by connector_settings.
    /// </summary>
    public event EventHandler<int?>? SiteSentinelIntervalReceived;
    /// <summary>
    /// A PDF document to send to the printer (print_document).
    /// </summary>
    public event EventHandler<PrintDocumentRequest>? PrintDocumentRequested;
    /// <summary>
    /// Never raised with null: an unreadable list_printers frame still raises it, with a new, empty
    /// ListPrintersRequest.
    /// </summary>
    public event EventHandler<ListPrintersRequest>? ListPrintersRequested;
    /// <summary>
    /// Raised on queue_item_ready with no data; it only signals that the server has added a queue
    /// item.
    /// </summary>
    public event EventHandler? QueueItemReady;

    // ─── Sage WRITE events ─────────────────────────────────
    public event EventHandler<LedgerStateRequest>? LedgerStateRequested;
    /// <summary>
    /// These write events are raised through HandleWriteRequest, which only logs a failure; nothing
    /// in this class answers the server when parsing fails or a subscriber throws.
    /// </summary>
    public event EventHandler<CreateSalesOrderRequest>? CreateSalesOrderRequested;
    /// <summary>
    /// Uses the same request type as CreateSalesOrderRequested; only the frame name,
    /// update_sales_order, tells the two apart.
    /// </summary>
    public event EventHandler<CreateSalesOrderRequest>? UpdateSalesOrderRequested;
    public event EventHandler<CreatePurchaseOrderRequest>? CreatePurchaseOrderRequested;
    public event EventHandler<CreateInvoiceRequest>? CreateInvoiceRequested;
    public event EventHandler<UpdateProductRequest>? UpdateProductRequested;
    public event EventHandler<CreateProductRequest>? CreateProductRequested;
    public event EventHandler<AdjustStockRequest>? AdjustStockRequested;

    // ─── Pairing events ────────────────────────────────────
    public event EventHandler<CertificateReceivedEventArgs>? CertificateReceived;
    /// <summary>
    /// Pairing events are raised only by handlers registered on the pairing socket.
    /// </summary>
    public event EventHandler<PairingRejectedEventArgs>? PairingRejected;
    public event EventHandler<PairingStatusEventArgs>? PairingStatusChanged;

    /// <summary>
    /// False when there is no socket at all, as before the first connect or after DisconnectAsync.
    /// </summary>
    public bool IsConnected => _socket?.Connected ?? false;
    public bool IsPairingMode => _isPairingMode;

    /// <summary>
    /// When the server last answered a heartbeat.
    /// </summary>
    public DateTime LastHeartbeatAckUtc { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Only stores its dependencies; no socket exists until ConnectAsync or ConnectPairingModeAsync
    /// is called.
    /// </summary>
    public SocketService(
        ConnectorConfig config,
        CertificateAuth auth,
        ConnectionStatus status,
        ILogger<SocketService>? logger = null)
    {
        _config = config;
        _auth = auth;
        _status = status;
        _logger = logger;
    }

    /// <summary>
    /// Connect to the WebSocket server.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Already connected: no new token is minted, no new socket is built, and the existing
        // handlers stay as they were.
        if (_socket?.Connected == true)
        {
            return;
        }

        // A normal connect always leaves pairing mode, even if the connect below then fails.
        _isPairingMode = false;

        try
        {
            _logger?.LogInformation("Connecting to {Url}", _config.WebSocketUrl);

            // The InvalidOperationException thrown here is caught by the outer catch below, so it
            // is also recorded in the status as "Connection failed: Certificate not loaded" before
            // it is rethrown.
            if (!_auth.IsLoaded)
            {
                throw new InvalidOperationException("Certificate not loaded");
            }

            // Generate a fresh auth token every time we connect (not cached)
            var authToken = _auth.CreateAuthToken(_config.ConnectorId, _config.Pin);
            _logger?.LogDebug("Generated fresh auth token for connection");

            // Dispose old socket if exists
            if (_socket != null)
            {
                // The old socket's connect, disconnect and error handlers are removed before it is
                // disposed, so it can't call into this service after the new socket takes its
                // place.
                _socket.OnConnected -= OnConnected;
                _socket.OnDisconnected -= OnDisconnected;
                _socket.OnError -= OnError;
                _socket.Dispose();
                _socket = null;
            }

            // Auth carries the token and the connector id in the Socket.IO handshake. Transport is
            // fixed to WebSocket, and the library's own reconnection is switched off, so a dropped
            // connection stays dropped until something calls ConnectAsync again.
            var options = new SocketIOOptions
            {
                Auth = new
                {
                    token = authToken,
                    connectorId = _config.ConnectorId
                },
                Reconnection = false, // We handle reconnection ourselves
                ConnectionTimeout = TimeSpan.FromSeconds(30),
                Transport = TransportProtocol.WebSocket
            };

            // For wss:// URLs, the server certificate must pass normal validation
            if (_config.WebSocketUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase))
            {
                options.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) =>
                    sslPolicyErrors == SslPolicyErrors.None;
                _logger?.LogInformation("Using RemoteCertificateValidationCallback for SSL certificate validation");
            }

            // Every handler below is registered on the new socket before ConnectAsync is called at
            // the end, so frames the server sends right after the handshake already have a
            // listener.
            _socket = new SocketIOClient.SocketIO(_config.WebSocketUrl, options);

            // Set up event handlers
            _socket.OnConnected += OnConnected;
            _socket.OnDisconnected += OnDisconnected;
            _socket.OnError += OnError;

            // Handle sync request from server
            _socket.On("sync_request", response =>
            {
                try
                {
                    // GetValue<object> reads the first argument; when it comes back as a
                    // JsonElement its raw text is used as is, and anything else is re-serialized
                    // with Newtonsoft, so both paths end as one JSON string.
                    var rawObj = response.GetValue<object>();
                    string json;

                    if (rawObj is JsonElement element)
                    {
                        json = element.GetRawText();
                    }
                    else
                    {
                        json = JsonConvert.SerializeObject(rawObj);
                    }

                    // The raw JSON is logged at debug level before parsing, so a frame that fails
                    // to parse can still be inspected.
                    _logger?.LogDebug("Sync request raw JSON: {Json}", json);

                    // Deserialized with Newtonsoft, so SyncRequest's property names are matched by
                    // Newtonsoft's rules rather than by the socket's own serializer.
                    var request = JsonConvert.DeserializeObject<SyncRequest>(json);
                    // A request that parses but has a null or empty Type is logged with its raw
                    // JSON and dropped; nothing is sent back to the server for it.
                    if (request != null && !string.IsNullOrEmpty(request.Type))
                    {
                        _logger?.LogInformation("Socket: sync_request frame received: {Type}, FullSync: {FullSync}, Force: {Force}", request.Type, request.FullSync, request.Force);
                        SyncRequested?.Invoke(this, request);
                    }
                    else
                    {
                        _logger?.LogWarning("Sync request had empty type, raw: {Json}", json);
                    }
                }
                catch (Exception ex)
                {
                    // Parse errors are only logged, and the server gets no answer for that
                    // sync_request.
                    _logger?.LogError(ex, "Error processing sync request");
                }
            });

            // Handle connector settings from server
            _socket.On("connector_settings", response =>
            {
                try
                {
                    var raw = response.GetValue<JsonElement>().GetRawText();
                    _logger?.LogInformation("Received connector_settings: {Json}", raw);
                    // Parse yields the scheduler settings (or null), whether the payload carried
                    // an interval, and that interval in seconds.
                    var (settings, intervalChanged, seconds) = ConnectorSettingsPayload.Parse(raw);
                    // A payload with neither settings nor an interval is logged and ignored, so
                    // neither event fires.
                    if (settings == null && !intervalChanged)
                    {
                        _logger?.LogWarning("connector_settings carried nothing: {Json}", raw);
                        return;
                    }

                    // The interval event fires before the settings event; seconds is passed
                    // through as Parse returned it, possibly null, since the event takes int?.
                    if (intervalChanged)
                        SiteSentinelIntervalReceived?.Invoke(this, seconds);

                    if (settings != null)
                        ConnectorSettingsReceived?.Invoke(this, settings);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing connector_settings");
                }
            });

            // The server asks for our version.
            _socket.On("get_version", async _ =>
            {
                // The reply reuses BuildRegistration; a failed emit is logged as a warning and no
                // retry follows.
                try { await _socket.EmitAsync("version_info", BuildRegistration()); }
                catch (Exception ex) { _logger?.LogWarning(ex, "Could not answer get_version"); }
            });
            // The ack is only logged; _registeredKey is set when the emit in RegisterIfNeededAsync
            // succeeds, not when this ack arrives.
            _socket.On("connector_register_ack", response =>
                _logger?.LogInformation("Registered with the server ({Version})", ConnectorVersion.Current));

            // Answers the server's application-level ping with pong and the current Unix time in
            // milliseconds.
            _socket.On("ping", async _ =>
            {
                await _socket.EmitAsync("pong", new
                {
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                });
            });

            // Queue item event — server notifies us when a new queue item is added
            _socket.On("queue_item_ready", response =>
            {
                _logger?.LogInformation("Received queue_item_ready notification from server");
                QueueItemReady?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("heartbeat_ack", response =>
            {
                // Only the normal socket updates this; the pairing socket's heartbeat_ack just
                // logs. Comparing it with the clock shows how long the server has gone without
                // answering a heartbeat.
                LastHeartbeatAckUtc = DateTime.UtcNow;
            });

            // Handle print label
            _socket.On("print_label", response =>
            {
                try
                {
                    // Read directly with GetValue<PrintLabelRequest>, that is through the socket's
                    // own serializer rather than the Newtonsoft path used for sync_request.
                    var request = response.GetValue<PrintLabelRequest>();
                    if (request != null)
                    {
                        _logger?.LogInformation("Received print_label: stock_item={StockItemId}, ZPL length={ZplLen}", request.StockItemId, request.Zpl?.Length ?? 0);
                        PrintLabelRequested?.Invoke(this, request);
                    }
                    else
                    {
                        _logger?.LogWarning("print_label deserialized to null");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing print_label request");
                }
            });

            // ─── Manual journals ──────────────────────────────────────────────
            // A journal arrives here as post_journal; the outcome goes back as
            // journal_post_result with the push id.
            _socket.On("post_journal", response =>
            {
                // request stays null both when deserialization throws and when it yields null; the
                // block below handles the two cases the same way.
                PostJournalRequest? request = null;
                try
                {
                    request = response.GetValue<PostJournalRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_journal request");
                }

                if (request == null)
                {
                    // The row id is the only thing that can be reported back.
                    int pushIdOnly = TryReadPushId(response);
                    _logger?.LogWarning("post_journal could not be read (push={PushId})", pushIdOnly);
                    // With no push id above zero there is nothing to tie an answer to, so nothing
                    // is sent. The reply Task is discarded: the handler returns at once and the
                    // send runs on its own.
                    if (pushIdOnly > 0)
                        _ = SendJournalPostResultAsync(pushIdOnly, false, 0, "The connector could not read the journal request.");
                    return;
                }

                _logger?.LogInformation(
                    "Received post_journal: push={PushId} ref={Reference} lines={Lines}",
                    request.PushId, request.Reference, request.Lines?.Count ?? 0);

                // Checked before invoking, so a connector with no subscriber still answers instead
                // of leaving the journal without any reply.
                if (PostJournalRequested == null)
                {
                    // No handler gets the same answer as an unreadable request.
                    _logger?.LogError("post_journal received but nothing is subscribed to handle it");
                    _ = SendJournalPostResultAsync(request.PushId, false, 0,
                        "This connector has no journal handler.");
                    return;
                }

                // The subscriber runs synchronously inside the socket callback; an exception it
                // throws becomes a failed journal_post_result carrying the exception's message as
                // the error.
                try
                {
                    PostJournalRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_journal request");
                    _ = SendJournalPostResultAsync(request.PushId, false, 0, ex.Message);
                }
            });

            // ─── Nominal code (nominal_write) ─────────────────────────────────
            // The result goes back on nominal_write_result.
            _socket.On("nominal_write", response =>
            {
                // Same shape as post_journal, except that the id key is request_id and the failure
                // replies go out as nominal_write_result.
                NominalWriteRequest? request = null;
                try
                {
                    request = response.GetValue<NominalWriteRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing nominal_write request");
                }

                if (request == null)
                {
                    // The row id is the only thing that can be reported back.
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("nominal_write could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendNominalWriteResultAsync(id, false,
                            "The connector could not read the nominal code request.");
                    return;
                }

                // The bank suffix is added to the log line only when BankType has text, giving "
                // as a bank (type)"; otherwise the placeholder is an empty string.
                _logger?.LogInformation(
                    "Received nominal_write: request={RequestId} ref={Reference} {Action} {Code}{Bank}",
                    request.RequestId, request.Reference, request.Action, request.NominalCode,
                    string.IsNullOrWhiteSpace(request.BankType) ? "" : " as a bank (" + request.BankType + ")");

                if (NominalWriteRequested == null)
                {
                    _logger?.LogError("nominal_write received but nothing is subscribed to handle it");
                    _ = SendNominalWriteResultAsync(request.RequestId, false,
                        "This connector has no nominal code handler.");
                    return;
                }

                try
                {
                    NominalWriteRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing nominal_write request");
                    // The exception's message is sent as the error text of the failed
                    // nominal_write_result.
                    _ = SendNominalWriteResultAsync(request.RequestId, false, ex.Message);
                }
            });

            // ─── Sales receipts ───────────────────────────────────────────────
            // Outcome goes back as receipt_post_result with the same request id.
            _socket.On("post_receipt", response =>
            {
                // Same steps as post_journal and nominal_write. Every failure reply here has a
                // null outcome, so tran_number goes out as null, already_in_sage as false and
                // allocations as null.
                PostReceiptRequest? request = null;
                try
                {
                    request = response.GetValue<PostReceiptRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_receipt");
                }

                if (request == null)
                {
                    // The request id is the only thing that can be reported
                    // back.
                    int id = TryReadId(response, "request_id");
                    if (id > 0)
                        _ = SendReceiptPostResultAsync(id, false, null,
                            "The connector could not read the receipt request.");
                    return;
                }

                // This branch replies without logging an error first, unlike the journal, nominal
                // and bank handlers.
                if (PostReceiptRequested == null)
                {
                    _ = SendReceiptPostResultAsync(request.RequestId, false, null,
                        "This connector has no receipt handler.");
                    return;
                }

                try
                {
                    PostReceiptRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_receipt");
                    _ = SendReceiptPostResultAsync(request.RequestId, false, null, ex.Message);
                }
            });

            _socket.On("read_next_invoice_number", response =>
            {
                // The request carries nothing but its id, so the raw frame is read directly for
                // request_id instead of deserializing a request type.
                int requestId = TryReadId(response, "request_id");
                // Without an id above zero no reply could be matched, so the frame is only logged.
                if (requestId <= 0)
                {
                    _logger?.LogError("read_next_invoice_number has no request_id");
                    return;
                }
                if (ReadNextInvoiceNumberRequested == null)
                {
                    _ = SendNextInvoiceNumberResultAsync(requestId, false, null,
                        "This connector has no invoice number handler.");
                    return;
                }
                try
                {
                    // Invoked with the bare id; an exception from the subscriber becomes a failed
                    // next_invoice_number_result with a null outcome.
                    ReadNextInvoiceNumberRequested.Invoke(this, requestId);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error reading next invoice number");
                    _ = SendNextInvoiceNumberResultAsync(requestId, false, null, ex.Message);
                }
            });
            // ─── Cashbook entries ────────────────────────────────────────────
            // A receipt, a payment or a transfer between two accounts.
            // Outcome goes back as bank_post_result with the request id.
            _socket.On("post_bank", response =>
            {
                // Same deserialize, fall back to the raw id, no-subscriber and exception steps as
                // post_journal, replying as bank_post_result with a null outcome, so tran_number
                // and header_number are null and tran_numbers is an empty list.
                PostBankRequest? request = null;
                try
                {
                    request = response.GetValue<PostBankRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_bank request");
                }

                if (request == null)
                {
                    // The row id is the only thing that can be reported back.
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("post_bank could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendBankPostResultAsync(id, false, null,
                            "The connector could not read the bank entry request.");
                    return;
                }

                _logger?.LogInformation(
                    "Received post_bank: request={RequestId} ref={Reference} {Type} on {Bank} lines={Lines} to={ToBank} amount={Amount}",
                    request.RequestId, request.Reference, request.Type,
                    request.BankCode, request.Lines?.Count ?? 0,
                    request.ToBankCode, request.Amount);

                if (PostBankRequested == null)
                {
                    _logger?.LogError("post_bank received but nothing is subscribed to handle it");
                    _ = SendBankPostResultAsync(request.RequestId, false, null,
                        "This connector has no bank entry handler.");
                    return;
                }

                try
                {
                    PostBankRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_bank request");
                    _ = SendBankPostResultAsync(request.RequestId, false, null, ex.Message);
                }
            });

            // ─── Purchases ───────────────────────────────────────────────────
            // A supplier invoice or credit note, with or without a payment.
            // Outcome goes back as purchase_post_result with the request id.
            _socket.On("post_purchase", response =>
            {
                // Same steps again. The failure replies have a null outcome, so both tran numbers
                // are null, both tran lists empty, allocated and outstanding null and every
                // already-in flag false.
                PostPurchaseRequest? request = null;
                try
                {
                    request = response.GetValue<PostPurchaseRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_purchase request");
                }

                if (request == null)
                {
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("post_purchase could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendPurchasePostResultAsync(id, false, null,
                            "The connector could not read the purchase request.");
                    return;
                }

                // Payment?.BankCode logs null when the purchase comes without a payment.
                _logger?.LogInformation(
                    "Received post_purchase: request={RequestId} ref={Reference} {Type} {InvoiceRef} on {Supplier} lines={Lines} payment={Payment} allocate_to={To}",
                    request.RequestId, request.Reference, request.Type, request.InvoiceRef,
                    request.SupplierRef, request.Lines?.Count ?? 0, request.Payment?.BankCode,
                    request.AllocateTo);

                if (PostPurchaseRequested == null)
                {
                    _logger?.LogError("post_purchase received but nothing is subscribed to handle it");
                    _ = SendPurchasePostResultAsync(request.RequestId, false, null,
                        "This connector has no purchase handler.");
                    return;
                }

                try
                {
                    PostPurchaseRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_purchase request");
                    _ = SendPurchasePostResultAsync(request.RequestId, false, null, ex.Message);
                }
            });
            

            // Sales invoice or credit note, same steps; failure replies carry a null outcome, so
            // invoice_number is null, posted is false and the three money values are null.
            _socket.On("post_invoice", response =>
            {
                PostInvoiceRequest? request = null;
                try
                {
                    request = response.GetValue<PostInvoiceRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_invoice request");
                }

                if (request == null)
                {
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("post_invoice could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendInvoicePostResultAsync(id, false, null, "The connector could not read the invoice request.");
                    return;
                }

                _logger?.LogInformation(
                    "Received post_invoice: request={RequestId} ref={Reference} {Account} {Date} lines={Lines} post={Post}",
                    request.RequestId, request.Reference, request.Account, request.Date,
                    request.Lines?.Count ?? 0, request.Post);

                if (PostInvoiceRequested == null)
                {
                    _ = SendInvoicePostResultAsync(request.RequestId, false, null, "This connector has no invoice handler.");
                    return;
                }

                try
                {
                    PostInvoiceRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_invoice request");
                    _ = SendInvoicePostResultAsync(request.RequestId, false, null, ex.Message);
                }
            });
            // Amendment handler in condensed form with the same steps, replying on
            // invoice_amend_result, whose null-outcome form sends invoice_number 0 and an empty
            // report rather than nulls.
            _socket.On("amend_invoice", response =>
            {
                InvoiceAmendRequest? request = null;
                try { request = response.GetValue<InvoiceAmendRequest>(); }
                catch (Exception ex) { _logger?.LogError(ex, "Error deserializing amend_invoice request"); }

                if (request == null)
                {
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("amend_invoice could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendInvoiceAmendResultAsync(id, false, null, "The connector could not read the amendment.");
                    return;
                }

                _logger?.LogInformation(
                    "Received amend_invoice: request={RequestId} ref={Reference} invoice={Invoice} {Account} lines={Lines}",
                    request.RequestId, request.Reference, request.Invoice, request.Account,
                    request.Lines?.Count ?? 0);

                if (AmendInvoiceRequested == null)
                {
                    _ = SendInvoiceAmendResultAsync(request.RequestId, false, null, "This connector has no amendment handler.");
                    return;
                }
                try { AmendInvoiceRequested.Invoke(this, request); }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing amend_invoice request");
                    _ = SendInvoiceAmendResultAsync(request.RequestId, false, null, ex.Message);
                }
            });
            // ─── Allocations ─────────────────────────────────────────────────
            // Two entries that are owed to each other put against each other.
            // Outcome goes back as allocation_post_result.
            _socket.On("post_allocation", response =>
            {
                // Same steps as the other posting handlers; the null-outcome reply sends allocated
                // and both outstanding values as null and already_allocated as false.
                PostAllocationRequest? request = null;
                try
                {
                    request = response.GetValue<PostAllocationRequest>();
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error deserializing post_allocation request");
                }

                if (request == null)
                {
                    // The request id is the only thing that can be reported
                    // back.
                    int id = TryReadId(response, "request_id");
                    _logger?.LogWarning("post_allocation could not be read (request={RequestId})", id);
                    if (id > 0)
                        _ = SendAllocationPostResultAsync(id, false, null,
                            "The connector could not read the allocation request.");
                    return;
                }

                _logger?.LogInformation(
                    "Received post_allocation: request={RequestId} ref={Reference} {Account} {A} / {B} amount={Amount}",
                    request.RequestId, request.Reference, request.AccountRef,
                    request.TranA, request.TranB, request.Amount);

                if (PostAllocationRequested == null)
                {
                    _logger?.LogError("post_allocation received but nothing is subscribed to handle it");
                    _ = SendAllocationPostResultAsync(request.RequestId, false, null,
                        "This connector has no allocation handler.");
                    return;
                }

                try
                {
                    PostAllocationRequested.Invoke(this, request);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing post_allocation request");
                    _ = SendAllocationPostResultAsync(request.RequestId, false, null, ex.Message);
                }
            });

            _socket.On("print_document", response =>
            {
                try
                {
                    // Read through the socket's serializer; a null request is only logged, and
                    // neither a null request nor a subscriber exception produces a
                    // print_document_result from here.
                    var request = response.GetValue<PrintDocumentRequest>();
                    if (request != null)
                    {
                        // Parts?.Count ?? 1 logs a request without a parts list as one part, and a
                        // missing target logs its mode as "none".
                        _logger?.LogInformation(
                            "Received print_document: print_ref={PrintRef} job={JobId} delivery={Delivery} type={Type} mode={Mode} parts={Parts} size={Size} copies={Copies}",
                            request.PrintRef ?? "-", request.JobId, request.DeliveryNumber,
                            request.PaperworkType, request.Target?.Mode ?? "none",
                            request.Parts?.Count ?? 1, request.SizeBytes, request.Copies);
                        PrintDocumentRequested?.Invoke(this, request);
                    }
                    else
                    {
                        _logger?.LogWarning("print_document deserialized to null");
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing print_document request");
                }
            });

            // Dashboard select printer — on-demand list, result via printer_list.
            _socket.On("list_printers", response =>
            {
                try
                {
                    // The inner try makes the payload optional: a frame with no readable argument
                    // still raises ListPrintersRequested, with a fresh, empty ListPrintersRequest.
                    ListPrintersRequest? request = null;
                    try
                    {
                        request = response.GetValue<ListPrintersRequest>();
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogDebug(ex, "list_printers had no readable payload");
                    }

                    _logger?.LogInformation("Received list_printers request (request_id={RequestId})", request?.RequestId ?? "n/a");
                    ListPrintersRequested?.Invoke(this, request ?? new ListPrintersRequest());
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing list_printers request");
                }
            });

            #region Sage WRITE handlers
            // ─── Sage WRITE handlers ────────────────────────────────
            // Server sends write requests, the app processes them and sends the result back

            _socket.On("read_ledger_state", response =>
            {
                // Each write frame goes through HandleWriteRequest, which parses it with
                // Newtonsoft and calls this lambda; with no subscriber the request is parsed,
                // logged and dropped without any reply.
                HandleWriteRequest<LedgerStateRequest>(response, "read_ledger_state", req =>
                {
                    LedgerStateRequested?.Invoke(this, req);
                });
            });

            // update_sales_order is parsed into the same CreateSalesOrderRequest type as
            // create_sales_order but raised on its own event.
            _socket.On("update_sales_order", response =>
            {
                HandleWriteRequest<CreateSalesOrderRequest>(response, "update_sales_order", req =>
                {
                    UpdateSalesOrderRequested?.Invoke(this, req);
                });
            });

            _socket.On("create_sales_order", response =>
            {
                HandleWriteRequest<CreateSalesOrderRequest>(response, "create_sales_order", req =>
                {
                    CreateSalesOrderRequested?.Invoke(this, req);
                });
            });

            _socket.On("create_purchase_order", response =>
            {
                HandleWriteRequest<CreatePurchaseOrderRequest>(response, "create_purchase_order", req =>
                {
                    CreatePurchaseOrderRequested?.Invoke(this, req);
                });
            });

            _socket.On("create_invoice", response =>
            {
                HandleWriteRequest<CreateInvoiceRequest>(response, "create_invoice", req =>
                {
                    CreateInvoiceRequested?.Invoke(this, req);
                });
            });

            _socket.On("update_product", response =>
            {
                HandleWriteRequest<UpdateProductRequest>(response, "update_product", req =>
                {
                    UpdateProductRequested?.Invoke(this, req);
                });
            });

            _socket.On("create_product", response =>
            {
                HandleWriteRequest<CreateProductRequest>(response, "create_product", req =>
                {
                    CreateProductRequested?.Invoke(this, req);
                });
            });

            _socket.On("adjust_stock", response =>
            {
                HandleWriteRequest<AdjustStockRequest>(response, "adjust_stock", req =>
                {
                    AdjustStockRequested?.Invoke(this, req);
                });
            });

            // ─── Stock code existence check (STOCK codes only) ──────
            _socket.On("stock_code_check_request", response =>
            {
                try
                {
                    // Only a non-null request is raised; a null one is dropped silently, and a
                    // parse error is logged as a warning with its message only, not the exception.
                    var req = response.GetValue<StockCodeCheckRequest>();
                    if (req != null)
                    {
                        _logger?.LogInformation("stock_code_check_request for {Code}", req.Code);
                        StockCodeCheckRequested?.Invoke(this, req);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Bad stock_code_check_request: {Message}", ex.Message);
                }
            });
            #endregion

            // ─── Printer control ────────────────────────────────────
            _socket.On("printer_status_request", response =>
            {
                // Each of these five control frames raises its event without reading the payload,
                // so any arguments the server sends are ignored.
                _logger?.LogInformation("Received printer_status_request from server");
                PrinterStatusRequested?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("calibrate_printer", response =>
            {
                _logger?.LogInformation("Received calibrate_printer request from server");
                CalibrateRequested?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("resume_printer", response =>
            {
                _logger?.LogInformation("Received resume_printer request from server");
                ResumeRequested?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("pause_printer", response =>
            {
                _logger?.LogInformation("Received pause_printer request from server");
                PausePrinterRequested?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("cancel_print", response =>
            {
                _logger?.LogInformation("Received cancel_print request from server");
                CancelPrintRequested?.Invoke(this, EventArgs.Empty);
            });

            // The dashboard commands a printer on the local network
            _socket.On("printer_control", response =>
            {
                try
                {
                    // The raw JSON is re-read with Newtonsoft into PrinterControlRequest and kept
                    // for the warning below.
                    var raw = response.GetValue<JsonElement>().GetRawText();
                    var cmd = JsonConvert.DeserializeObject<PrinterControlRequest>(raw);
                    // A command with no target or a blank host is ignored with a warning, so
                    // subscribers always get a Target whose Host has text.
                    if (cmd?.Target == null || string.IsNullOrWhiteSpace(cmd.Target.Host))
                    {
                        _logger?.LogWarning("printer_control without a printer, ignored: {Json}", raw);
                        return;
                    }
                    // Port ?? 9100 only affects the log line; the command is passed on with Port
                    // still null when it was missing.
                    _logger?.LogInformation("Received printer_control {Action} for {Host}:{Port}",
                        cmd.Action, cmd.Target.Host, cmd.Target.Port ?? 9100);
                    PrinterControlRequested?.Invoke(this, cmd);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing printer_control");
                }
            });

            _socket.On("discover_printers", response =>
            {
                _logger?.LogInformation("Received discover_printers request from server");
                DiscoverPrintersRequested?.Invoke(this, EventArgs.Empty);
            });

            _socket.On("set_printer_ip", response =>
            {
                try
                {
                    var raw = response.GetValue<JsonElement>().GetRawText();
                    // Read as a loose dictionary so ip and port can arrive as strings or numbers;
                    // ToString on each value gives text either way.
                    var payload = JsonConvert.DeserializeObject<Dictionary<string, object>>(raw);
                    string? ip = payload?.GetValueOrDefault("ip")?.ToString();
                    string? portStr = payload?.GetValueOrDefault("port")?.ToString();
                    // Port example: a port of "9200" gives 9200, and a missing or non-numeric port
                    // leaves 9100. Any integer that parses is taken as is, with no range check.
                    int port = 9100;
                    if (!string.IsNullOrEmpty(portStr) && int.TryParse(portStr, out var parsedPort))
                        port = parsedPort;
                    // An empty or missing ip raises nothing; the raw JSON is logged instead.
                    if (!string.IsNullOrEmpty(ip))
                    {
                        _logger?.LogInformation("Received set_printer_ip: {Ip}:{Port}", ip, port);
                        SetPrinterIpRequested?.Invoke(this, (ip, port));
                    }
                    else
                    {
                        _logger?.LogWarning("set_printer_ip carried no ip: {Json}", raw);
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing set_printer_ip");
                }
            });

            _socket.On("watch_label_printers", response =>
            {
                try
                {
                    // Parsing lives in the public static ParseWatchLabelPrinters; text that isn't
                    // JSON makes it throw, the catch below logs it and no event is raised.
                    var printers = ParseWatchLabelPrinters(response.GetValue<JsonElement>().GetRawText());
                    _logger?.LogInformation("Received watch_label_printers: {Count} printer(s) {List}", printers.Count,
                        string.Join(", ", printers.Select(w => $"{w.Ip}:{w.Port}")));
                    // Raised even with an empty list, for example when the payload has no printers
                    // array, so the subscriber then sees zero printers to watch.
                    WatchLabelPrintersRequested?.Invoke(this, printers);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing watch_label_printers");
                }
            });

            // Reset before connecting so the time since the last ack counts from this connection,
            // not from a heartbeat answered on an earlier socket.
            LastHeartbeatAckUtc = DateTime.UtcNow;

            // Wait for connection with timeout
            _logger?.LogInformation("Calling ConnectAsync with 30s timeout...");

            try
            {
                // A second 30-second limit on top of ConnectionTimeout; when it fires, the
                // OperationCanceledException is turned into a TimeoutException.
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await _socket.ConnectAsync(timeoutCts.Token);
                _logger?.LogInformation("ConnectAsync completed, IsConnected: {IsConnected}", _socket.Connected);
            }
            catch (OperationCanceledException)
            {
                _logger?.LogError("ConnectAsync timed out after 30 seconds");
                throw new TimeoutException("WebSocket connection timed out after 30 seconds");
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "ConnectAsync failed with exception: {Message}", ex.Message);
                // Other failures are rethrown unchanged; both this catch and the outer one log, so
                // a failed connect appears twice in the log.
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect to WebSocket server");
            // Every connect failure, the timeout included, is recorded in the shared status before
            // the exception reaches the caller; no retry happens here.
            _status.RecordError($"Connection failed: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Connect in pairing mode to receive certificate.
    /// </summary>
    public async Task ConnectPairingModeAsync(
        string serverUrl,
        string pairingToken,
        PairingMachineInfo machineInfo,
        CancellationToken cancellationToken = default)
    {
        // Disconnect existing connection if any
        if (_socket?.Connected == true)
        {
            // A live normal connection is closed first, which also marks the status disconnected.
            await DisconnectAsync();
        }

        // Set before connecting so SendPairingHeartbeatAsync works as soon as the socket is up.
        _isPairingMode = true;

        try
        {
            // Convert HTTP URL to WebSocket URL
            var wsUrl = serverUrl.TrimEnd('/');
            if (wsUrl.StartsWith("https://"))
            {
                wsUrl = "wss://" + wsUrl.Substring(8);
            }
            else if (wsUrl.StartsWith("http://"))
            {
                wsUrl = "ws://" + wsUrl.Substring(7);
            }
            wsUrl += "/ws/sage/pairing";

            _logger?.LogInformation("Connecting in pairing mode to {Url}", wsUrl);

            // Unlike the normal connect, this socket lets the library reconnect on its own (5
            // tries, 5 seconds apart), keeps the default transport and adds no certificate
            // callback; the auth block carries the pairing token and machine details instead of a
            // signed token.
            _socket = new SocketIOClient.SocketIO(wsUrl, new SocketIOOptions
            {
                Auth = new
                {
                    pairingToken = pairingToken,
                    machineId = machineInfo.ConnectorId,
                    machineName = machineInfo.MachineName,
                    sageVersion = machineInfo.SageVersion,
                    sageDataPath = machineInfo.SageDataPath,
                    osVersion = machineInfo.OsVersion
                },
                Reconnection = true,
                ReconnectionAttempts = 5, // Don't retry forever
                ReconnectionDelay = 5000  // Wait 5 seconds between retries
            });

            // Pairing connect and disconnect only log and raise ConnectionChanged; they don't
            // touch the shared status. OnError is shared with the normal socket.
            _socket.OnConnected += OnPairingConnected;
            _socket.OnDisconnected += OnPairingDisconnected;
            _socket.OnError += OnError;

            // Handle pairing status updates
            _socket.On("pairing_status", response =>
            {
                try
                {
                    // The raw JSON goes through Newtonsoft twice: parsed to a generic token,
                    // written back out, and then read as the typed response.
                    var json = JsonConvert.DeserializeObject(response.GetValue<JsonElement>().GetRawText());
                    var status = JsonConvert.DeserializeObject<PairingStatusResponse>(
                        JsonConvert.SerializeObject(json)
                    );
                    if (status != null)
                    {
                        _logger?.LogInformation(
                            "Pairing status: {Status} - {Message}",
                            status.Status,
                            status.Message
                        );
                        // Copies the status, message and expiry into fresh event args, so
                        // subscribers never see the response type itself.
                        PairingStatusChanged?.Invoke(this, new PairingStatusEventArgs
                        {
                            Status = status.Status,
                            Message = status.Message,
                            ExpiresAt = status.ExpiresAt
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing pairing status");
                }
            });

            // Handle certificate push
            _socket.On("certificate_push", response =>
            {
                try
                {
                    var json = JsonConvert.DeserializeObject(response.GetValue<JsonElement>().GetRawText());
                    var push = JsonConvert.DeserializeObject<CertificatePushResponse>(
                        JsonConvert.SerializeObject(json)
                    );
                    if (push != null)
                    {
                        _logger?.LogInformation("Certificate received from server!");
                        // Only the certificate and connector id reach subscribers; this class does
                        // not keep the certificate.
                        CertificateReceived?.Invoke(this, new CertificateReceivedEventArgs
                        {
                            Certificate = push.Certificate,
                            ConnectorId = push.ConnectorId
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing certificate push");
                }
            });

            // Handle pairing rejection (token already used, invalid, etc.)
            _socket.On("pairing_rejected", response =>
            {
                try
                {
                    var json = JsonConvert.DeserializeObject(response.GetValue<JsonElement>().GetRawText());
                    var rejection = JsonConvert.DeserializeObject<PairingRejectedResponse>(
                        JsonConvert.SerializeObject(json)
                    );
                    if (rejection != null)
                    {
                        _logger?.LogWarning("Pairing rejected: {Reason}", rejection.Reason);
                        // A rejection without a reason is reported as "Rejected by administrator".
                        PairingRejected?.Invoke(this, new PairingRejectedEventArgs
                        {
                            Reason = rejection.Reason ?? "Rejected by administrator"
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Error processing pairing rejection");
                }
            });

            // Handle pairing heartbeat ack
            _socket.On("heartbeat_ack", response =>
            {
                // Only logged; LastHeartbeatAckUtc belongs to the normal connection and is not
                // touched here.
                _logger?.LogDebug("Pairing heartbeat acknowledged");
            });

            // No timeout or token is passed, so how long this waits is up to the socket's own
            // connect handling.
            await _socket.ConnectAsync();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to connect in pairing mode");
            // A failed pairing connect leaves pairing mode off, so pairing heartbeats stop being
            // sent.
            _isPairingMode = false;
            throw;
        }
    }

    private void OnPairingConnected(object? sender, EventArgs e)
    {
        _logger?.LogInformation("Connected to pairing server");
        ConnectionChanged?.Invoke(this, true);
    }

    private void OnPairingDisconnected(object? sender, string reason)
    {
        _logger?.LogWarning("Disconnected from pairing server: {Reason}", reason);
        ConnectionChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Send pairing heartbeat (to confirm machine is still connected).
    /// </summary>
    public async Task SendPairingHeartbeatAsync()
    {
        // Sends nothing unless the socket is up and in pairing mode, so a timer can keep calling
        // it after pairing ends.
        if (_socket?.Connected != true || !_isPairingMode)
        {
            return;
        }

        await _socket.EmitAsync("heartbeat", new
        {
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Disconnect from the server.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _reconnectCts?.Cancel();

        if (_socket != null)
        {
            // The socket is disconnected, disposed and dropped, so IsConnected is false and every
            // Send method sees no socket until the next connect.
            await _socket.DisconnectAsync();
            _socket.Dispose();
            _socket = null;
        }

        // The status is marked disconnected even when there was no socket.
        _status.SetConnected(false);
    }

    /// <summary>
    /// Send sync data to the server.
    /// Large datasets are sent in batches (100 records for invoices, 500 otherwise) with a delay between batches.
    /// </summary>
    public async Task SendSyncDataAsync<T>(string syncType, IEnumerable<T> data)
    {
        // Unlike the result senders, which return quietly, sync data throws when not connected, so
        // the caller knows nothing was sent.
        if (_socket?.Connected != true)
        {
            throw new InvalidOperationException("Not connected to server");
        }

        // data is enumerated once here; the batches below are slices of this list.
        var dataList = data.ToList();
        // Invoices go in batches of 100, everything else in 500. A set that fits in one batch,
        // zero records included, goes as a single sync_data with no batch field.
        var batchSize = syncType == "invoices" ? 100 : 500;

        if (dataList.Count <= batchSize)
        {
            // Small dataset - send as single batch
            var payload = new
            {
                type = syncType,
                connectorId = _config.ConnectorId,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                data = dataList
            };

            _logger?.LogInformation("Sending {Type} sync with {Count} records", syncType, dataList.Count);
            await _socket.EmitAsync("sync_data", payload);
        }
        else
        {
            // Large dataset - send in batches with delay
            var totalBatches = (dataList.Count + batchSize - 1) / batchSize;
            _logger?.LogInformation("Sending {Type} sync with {Count} records in {Batches} batches",
                syncType, dataList.Count, totalBatches);

            for (int i = 0; i < dataList.Count; i += batchSize)
            {
                // Check connection before sending each batch
                if (_socket?.Connected != true)
                {
                    // Checked before every batch, since a long set can outlast the connection. A
                    // reconnect builds a brand-new socket with a fresh token and waits 2 seconds;
                    // the loop carries on from the same record, so batches already sent are not
                    // repeated.
                    _logger?.LogWarning(
                        "Connection lost during {Type} batch send at record {Index}/{Total}, reconnecting...",
                        syncType, i, dataList.Count);

                    try
                    {
                        await ConnectAsync(CancellationToken.None);
                        await Task.Delay(2000); // Give the connection time to settle
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError("Failed to reconnect during batch send: {Error}", ex.Message);
                        // A failed reconnect ends the send with the record position in the
                        // message; the underlying error is only in the log, and RecordSync below
                        // is skipped.
                        throw new InvalidOperationException(
                            $"Connection lost during batch send at record {i}/{dataList.Count} and reconnect failed");
                    }
                }

                var batch = dataList.Skip(i).Take(batchSize).ToList();
                // Batch numbers run from 1: with a batch size of 100, record 200 starts batch 3.
                var batchNumber = (i / batchSize) + 1;

                var payload = new
                {
                    type = syncType,
                    connectorId = _config.ConnectorId,
                    timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    data = batch,
                    batch = new
                    {
                        number = batchNumber,
                        total = totalBatches
                    }
                };

                _logger?.LogDebug("Sending {Type} batch {Batch}/{Total} with {Count} records",
                    syncType, batchNumber, totalBatches, batch.Count);

                // Emitted on the current _socket, which is the new one if a reconnect happened
                // above.
                await _socket.EmitAsync("sync_data", payload);

                // Longer delay for structured data (invoices/orders)
                if (i + batchSize < dataList.Count)
                {
                    // No delay after the last batch. Invoices and sales and purchase orders wait 8
                    // seconds between batches, other types 200 ms, so 13 invoice batches spend 12
                    // × 8 = 96 seconds waiting.
                    var delay = (syncType == "invoices" || syncType == "sales_orders" || syncType == "purchase_orders")
                        ? 8000   // 8 seconds for invoices and orders
                        : 200;   // 200ms for simple data
                    await Task.Delay(delay);
                }
            }

            _logger?.LogInformation("Completed sending {Type} sync ({Count} records in {Batches} batches)",
                syncType, dataList.Count, totalBatches);
        }

        // Recorded only after every batch was emitted; an exception anywhere above skips it.
        _status.RecordSync(syncType);
    }

    /// <summary>
    /// Send sync keys to the server (for bulk-synced types).
    /// </summary>
    public async Task SendSyncKeysAsync(string syncType, List<string> keys)
    {
        if (_socket?.Connected != true)
        {
            throw new InvalidOperationException("Not connected to server");
        }

        // All keys go in one message regardless of how many there are; there is no batching as in
        // SendSyncDataAsync.
        var payload = new
        {
            type = syncType,
            connectorId = _config.ConnectorId,
            keys = keys,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogInformation("Sending {Type} sync keys: {Count} keys", syncType, keys.Count);

        await _socket.EmitAsync("sync_keys", payload);
    }

    /// <summary>
    /// Send sync result/error back to server.
    /// </summary>
    public async Task SendSyncResultAsync(string syncType, bool success, int recordCount, string? error = null, string? requestId = null)
    {
        // Does nothing when disconnected, so a sync outcome can't be reported over a dead socket
        // and no exception tells the caller.
        if (_socket?.Connected != true)
        {
            return;
        }

        // requestId and error may be null and are sent as such.
        var payload = new
        {
            type = syncType,
            connectorId = _config.ConnectorId,
            success = success,
            recordCount = recordCount,
            error = error,
            requestId = requestId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("sync_result", payload);
    }

    /// <summary>
    /// Report a manual journal as posted (or not), echoing back the push row
    /// id so the server can tell one journal from another.
    /// </summary>
    public async Task SendJournalPostResultAsync(int pushId, bool ok, long tranNumber = 0, string? error = null)
    {
        // When the socket is down the result is lost: it is logged at error level with the push id
        // so the journal can be traced, and the method returns without throwing.
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report journal push {PushId} (ok={Ok}, tran={Tran}): socket is down. " +
                "The server will show this journal as sent with no answer, and somebody " +
                "will have to check Sage by hand.", pushId, ok, tranNumber);
            return;
        }

        // tran_number is sent only for a positive number; 0, the default, goes out as null.
        var payload = new
        {
            push_id = pushId,
            connectorId = _config.ConnectorId,
            ok = ok,
            tran_number = tranNumber > 0 ? (long?)tranNumber : null,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("journal_post_result", payload);
        _logger?.LogInformation(
            "Reported journal push {PushId}: ok={Ok} tran={Tran} error={Error}",
            pushId, ok, tranNumber, error);
    }

    /// <summary>
    /// Find push_id on a frame, whether the frame is an object or an array
    /// holding one. Returns 0 when it cannot be read.
    /// </summary>
    private int TryReadPushId(SocketIOClient.SocketIOResponse response) => TryReadId(response, "push_id");

    /// <summary>
    /// Reads a numeric id straight from the frame text without a model type. Example: for a frame
    /// [{"request_id": "42"}] the first array element is used and "42" parses to 42; a missing key,
    /// a value like 4.5 or an unparsable frame all give 0, which every caller treats as no id.
    /// </summary>
    private int TryReadId(SocketIOClient.SocketIOResponse response, string key)
    {
        try
        {
            // response.ToString() gives the frame's text; blank text means no id.
            string raw = response.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return 0;

            Newtonsoft.Json.Linq.JToken root = Newtonsoft.Json.Linq.JToken.Parse(raw);
            Newtonsoft.Json.Linq.JToken? target = root is Newtonsoft.Json.Linq.JArray arr && arr.Count > 0 ? arr[0] : root;
            var value = target?[key];
            return value != null && int.TryParse(value.ToString(), out int id) ? id : 0;
        }
        catch (Exception ex)
        {
            // Parse errors are logged at debug level only; callers then act on the 0 that comes
            // back.
            _logger?.LogDebug("Could not read {Key} from a frame: {Error}", key, ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Report the outcome of a nominal_write request.
    /// </summary>
    public async Task SendNominalWriteResultAsync(int requestId, bool ok, string? error = null)
    {
        // Same down-socket rule as the journal result: logged and dropped, no exception.
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report nominal code request {RequestId} (ok={Ok}): socket is down. " +
                "The website will show it as sent with no answer.", requestId, ok);
            return;
        }

        // request_id is echoed so the server can match the answer to its request.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("nominal_write_result", payload);
        _logger?.LogInformation(
            "Reported nominal code request {RequestId}: ok={Ok} error={Error}",
            requestId, ok, error);
    }

    /// <summary>
    /// Report the outcome of a sales receipt, matched back to the website by
    /// the request id it was sent with.
    /// </summary>
    public async Task SendReceiptPostResultAsync(
        int requestId, bool ok, PostReceiptOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report receipt {RequestId}: socket is down; check Sage",
                requestId);
            return;
        }

        // Each allocation is mapped to snake_case fields, and an invoice tran number of 0 or less
        // goes out as null. When outcome is null the whole allocations field is null, not an empty
        // array.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            error = error,
            tran_number = outcome != null && outcome.TranNumber > 0 ? (long?)outcome.TranNumber : null,
            already_in_sage = outcome?.AlreadyInSage ?? false,
            allocations = outcome?.Allocations
                .Select(a => new
                {
                    invoice_number = a.InvoiceNumber,
                    tran_number = a.InvoiceTranNumber > 0 ? (long?)a.InvoiceTranNumber : null,
                    amount = a.Amount,
                    ok = a.Ok,
                    error = a.Error
                })
                .ToArray(),
            note = outcome?.Note,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // Unlike most result senders, this one logs nothing after a successful emit.
        await _socket.EmitAsync("receipt_post_result", payload);
    }

    public async Task SendNextInvoiceNumberResultAsync(
        int requestId, bool ok, NextInvoiceNumberOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError("Cannot report next invoice number request {RequestId}: socket is down", requestId);
            return;
        }

        // This reply has no timestamp field; next and last invoice numbers and source are all null
        // when there is no outcome.
        await _socket.EmitAsync("next_invoice_number_result", new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            error = error,
            next_invoice_number = outcome?.NextInvoiceNumber,
            last_invoice_number = outcome?.LastInvoiceNumber,
            source = outcome?.Source
        });
    }

    /// <summary>
    /// Report the outcome of a cashbook entry, matched back to the website by
    /// the request id it was sent with.
    /// </summary>
    public async Task SendBankPostResultAsync(
        int requestId, bool ok, PostBankOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report bank entry request {RequestId} (ok={Ok}, tran={Tran}): socket is down. " +
                "The website will show it as sent with no answer, and somebody " +
                "will have to check Sage.", requestId, ok, outcome?.FirstTran);
            return;
        }

        // tran_number is the first transaction number, or null when there is none; tran_numbers
        // always sends a list, empty when there is no outcome or it has no list, and header_number
        // is null unless positive.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            tran_number = outcome != null && outcome.FirstTran > 0 ? (long?)outcome.FirstTran : null,
            tran_numbers = outcome?.TranNumbers ?? new List<long>(),
            header_number = outcome != null && outcome.HeaderNumber > 0 ? (long?)outcome.HeaderNumber : null,
            already_in_sage = outcome?.AlreadyInSage ?? false,
            note = outcome?.Note,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("bank_post_result", payload);
        _logger?.LogInformation(
            "Reported bank entry request {RequestId}: ok={Ok} tran={Tran} error={Error}",
            requestId, ok, outcome?.FirstTran, error);
    }

    /// <summary>
    /// Report the outcome of a purchase: the document, the payment that came
    /// with it, and what was allocated.
    /// </summary>
    public async Task SendPurchasePostResultAsync(
        int requestId, bool ok, PostPurchaseOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report purchase request {RequestId} (ok={Ok}, document={Doc}, payment={Pay}): socket is down. " +
                "The website will show it as sent with no answer, and somebody " +
                "will have to check Sage.", requestId, ok, outcome?.DocumentTran, outcome?.PaymentTran);
            return;
        }

        // PositiveOrNull turns a missing transaction (0) into null for both the document and the
        // payment, and the tran number lists fall back to empty lists. Amounts go as text with two
        // decimals in the invariant culture, so 12.5 becomes "12.50" with a dot whatever the
        // machine's regional settings; with no outcome they are null.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            supplier_created = outcome?.SupplierCreated ?? false,
            document_tran_number = PositiveOrNull(outcome?.DocumentTran ?? 0),
            document_tran_numbers = outcome?.DocumentTranNumbers ?? new List<long>(),
            document_already_in_sage = outcome?.DocumentAlreadyInSage ?? false,
            payment_tran_number = PositiveOrNull(outcome?.PaymentTran ?? 0),
            payment_tran_numbers = outcome?.PaymentTranNumbers ?? new List<long>(),
            payment_type = outcome?.PaymentType,
            payment_already_in_sage = outcome?.PaymentAlreadyInSage ?? false,
            allocated = outcome?.Allocated.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            outstanding = outcome?.Outstanding.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            note = outcome?.Note,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("purchase_post_result", payload);
        _logger?.LogInformation(
            "Reported purchase request {RequestId}: ok={Ok} document={Doc} payment={Pay} error={Error}",
            requestId, ok, outcome?.DocumentTran, outcome?.PaymentTran, error);
    }

    /// <summary>
    /// Report the outcome of a sales invoice or credit note.
    /// </summary>
    public async Task SendInvoicePostResultAsync(
        int requestId, bool ok, PostInvoiceOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report invoice request {RequestId} (ok={Ok}, invoice={Inv}): socket is down. " +
                "The website will show it as sent with no answer; check Sage.", requestId, ok, outcome?.InvoiceNumber);
            return;
        }

        // inv is the invariant culture used for the three money values below, each formatted with
        // two decimals.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // invoice_number is null unless positive, and outcome! is reached only after that check
        // has shown outcome is non-null. Net, VAT and gross come out as text such as "100.00", or
        // null with no outcome.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            invoice_number = (outcome?.InvoiceNumber ?? 0) > 0 ? (int?)outcome!.InvoiceNumber : null,
            already_in_sage = outcome?.AlreadyInSage ?? false,
            posted = outcome?.Posted ?? false,
            next_invoice_number = outcome?.NextInvoiceNumber,
            texts_written = outcome?.TextsWritten ?? 0,
            net_value = outcome?.Net.ToString("0.00", inv),
            vat_value = outcome?.Vat.ToString("0.00", inv),
            gross_value = outcome?.Gross.ToString("0.00", inv),
            note = outcome?.Note,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("invoice_post_result", payload);
        _logger?.LogInformation(
            "Reported invoice request {RequestId}: ok={Ok} invoice={Inv} posted={Posted} error={Error}",
            requestId, ok, outcome?.InvoiceNumber, outcome?.Posted, error);
    }

    public async Task SendInvoiceAmendResultAsync(
        int requestId, bool ok, AmendInvoiceOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report amendment {RequestId} (ok={Ok}): socket is down. Check the invoice in Sage.",
                requestId, ok);
            return;
        }
        // The null-outcome defaults here are 0, false and an empty string rather than nulls.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            invoice_number = outcome?.Invoice ?? 0,
            posted = outcome?.Posted ?? false,
            changed = outcome?.Changed ?? 0,
            nothing_to_change = outcome?.NothingToChange ?? false,
            report = outcome?.Report ?? "",
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        await _socket.EmitAsync("invoice_amend_result", payload);
        _logger?.LogInformation(
            "Reported amendment {RequestId}: ok={Ok} invoice={Inv} changed={Changed} error={Error}",
            requestId, ok, outcome?.Invoice, outcome?.Changed, error);
    }

    /// <summary>
    /// Report the outcome of an allocation.
    /// </summary>
    public async Task SendAllocationPostResultAsync(
        int requestId, bool ok, PostAllocationOutcome? outcome, string? error = null)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogError(
                "Cannot report allocation request {RequestId} (ok={Ok}): socket is down. " +
                "Check Sage by hand.", requestId, ok);
            return;
        }

        // allocated and the two outstanding balances are two-decimal invariant strings, or null
        // when there is no outcome.
        var payload = new
        {
            request_id = requestId,
            connectorId = _config.ConnectorId,
            ok = ok,
            allocated = outcome?.Allocated.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            already_allocated = outcome?.AlreadyAllocated ?? false,
            outstanding_a = outcome?.OutstandingA.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            outstanding_b = outcome?.OutstandingB.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            note = outcome?.Note,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("allocation_post_result", payload);
        _logger?.LogInformation(
            "Reported allocation request {RequestId}: ok={Ok} allocated={Allocated} error={Error}",
            requestId, ok, outcome?.Allocated, error);
    }

    /// <summary>
    /// Send one hour of this connector's Sage load sample.
    /// Returns false (so the caller can queue it) when we are off the air.
    /// </summary>
    public async Task<bool> SendLoadSampleAsync(
        SageLoadMonitor.HourSample sample, double? baselineMs, bool backingOff,
        UptimeReport? uptime = null)
    {
        // True only means the emit completed; no acknowledgement from the server is awaited here.
        if (_socket?.Connected != true) return false;

        // hourStart is relabelled as UTC with SpecifyKind, which changes the kind without shifting
        // the clock value, and formatted with a literal T and Z. tenantKey comes from the static
        // company context, not from the config.
        var payload = new
        {
            connectorId = _config.ConnectorId,
            tenantKey = SageConnector.Common.Config.CompanyContext.Key,
            hourStart = DateTime.SpecifyKind(sample.HourStartUtc, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ"),
            probeP50Ms = sample.ProbeP50Ms,
            probeP90Ms = sample.ProbeP90Ms,
            probeCount = sample.ProbeCount,
            rowsPerSecond = sample.RowsPerSecond,
            rows = sample.Rows,
            backoffs = sample.Backoffs,
            errors = sample.Errors,
            baselineMs = baselineMs,
            backingOff = backingOff,
            // What the uptime report has learned about this machine.
            usualOn = uptime?.UsualOn,
            usualOff = uptime?.UsualOff,
            upSinceUtc = UptimeUtc(uptime?.UpSinceUtc),
            lastOffUtc = UptimeUtc(uptime?.LastOffUtc),
            historyDays = uptime?.HistoryDays,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        await _socket.EmitAsync("connector_load_sample", payload);
        return true;
    }

    public async Task SendHeartbeatAsync()
    {
        if (_socket?.Connected != true)
        {
            return;
        }

        // Registration runs ahead of every heartbeat, so a changed version, ledger state or
        // offered update reaches the server within a beat or two.
        await RegisterIfNeededAsync();

        // The ledger fields depend on the connection: connected sends the login user and fallback
        // flag and nulls the error fields, while disconnected sends error, error kind and
        // self-heal note and nulls the user. onFallbackUser can be true only when connected,
        // selfHealFailed only when not.
        var payload = new
        {
            connectorId = _config.ConnectorId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            sageStatus = new
            {
                connected = _status.IsSageConnected,
                lastError = _status.IsSageConnected ? null : _status.SageError,
                errorKind = _status.IsSageConnected ? null : _status.SageErrorKind,
                loggedInUser = _status.IsSageConnected ? _status.SageLoginUser : null,
                onFallbackUser = _status.IsSageConnected && _status.SageOnFallbackUser,
                selfHeals = _status.SageSelfHeals,
                selfHealFailed = !_status.IsSageConnected && _status.SageSelfHealFailed,
                selfHealNote = _status.IsSageConnected ? null : _status.SageSelfHealNote,
                // Restarts the SDO session took in the last hour.
                sdoRestartsLastHour = _status.SdoSessionRestartsLastHour,
                successCount = _status.SyncSuccessCount,
                failureCount = _status.SyncFailureCount,
                lastSyncAt = _status.LastSyncAt?.ToString("O"),
                lastSyncType = _status.LastSyncType
            }
        };

        await _socket.EmitAsync("heartbeat", payload);
    }

    /// <summary>A transaction number, or null when there is none.</summary>
    internal static long? PositiveOrNull(long value) => value > 0 ? value : null;

    /// <summary>Uptime dates travel as UTC strings; null when there is none yet.</summary>
    private static string? UptimeUtc(DateTime? t) => t == null ? null
        : DateTime.SpecifyKind(t.Value, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Set when the first heartbeat after a connect is skipped because the ledger isn't connected
    /// yet; cleared once a registration is sent.
    /// </summary>
    private bool _waitedOneBeat;

    /// <summary>
    /// Send connector_register once per connection, and again when what the
    /// server shows about us changes — a new version, the offered update, or
    /// the Sage state moving.
    /// </summary>
    private async Task RegisterIfNeededAsync()
    {
        if (_socket?.Connected != true) return;

        string sage = _status.IsSageConnected ? "ok" : "sage_error";

        // FeedOffers is in the key so a change in the offered update is
        // registered too.
        string feedOffers =
            SageConnector.Common.Update.UpdatePaths.Load<SageConnector.Common.Update.UpdateState>(
                SageConnector.Common.Update.UpdatePaths.StatePath)?.FeedOffers;
        // The key is the version, "ok" or "sage_error", and the offered update joined by '|'; a
        // null offer leaves that part empty. If loading the state file above throws, nothing here
        // catches it and the exception passes out through SendHeartbeatAsync.
        string key = $"{ConnectorVersion.Current}|{sage}|{feedOffers}";
        if (key == _registeredKey) return;

        // First thing after connecting, and the Sage connection has not come up
        // yet: wait one beat for it instead of registering "sage_error" and
        // contradicting a healthy machine shortly after.
        if (sage != "ok" && _registeredKey == null && !_waitedOneBeat)
        {
            // Trace after a connect with the ledger down: the first heartbeat sets this flag and
            // sends nothing, and the second finds the flag set and registers "sage_error". If the
            // ledger came up in between, the second registers "ok" instead.
            _waitedOneBeat = true;
            return;
        }

        try
        {
            await _socket.EmitAsync("connector_register", BuildRegistration());
            // The key is stored only after the emit succeeds, so a failed emit is retried on the
            // next heartbeat.
            _registeredKey = key;
            _waitedOneBeat = false;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "Could not register with the server; will try on the next heartbeat");
        }
    }

    /// <summary>
    /// What the server needs to know about this connector, in one place so the
    /// response to a version check and the registration always agree.
    /// </summary>
    private object BuildRegistration()
    {
        // The result of the last update attempt travels with the registration.
        object? updateResult = null;
        // Both loads below sit in empty catches, so a missing or unreadable update file just
        // leaves its fields null and never stops the registration from being built.
        string? feedOffers = null;
        string? lastFeedCheck = null;
        try
        {
            var cached = SageConnector.Common.Update.UpdatePaths.Load<SageConnector.Common.Update.UpdateState>(
                SageConnector.Common.Update.UpdatePaths.StatePath);
            feedOffers = cached?.FeedOffers;
            lastFeedCheck = cached?.FeedCheckedAt?.ToString("O");
        }
        catch { }
        try
        {
            var r = SageConnector.Common.Update.UpdatePaths.Load<SageConnector.Common.Update.UpdateResult>(
                SageConnector.Common.Update.UpdatePaths.ResultPath);
            // With no stored result, lastUpdateResult goes out as null; attemptedAt uses the
            // round-trip "O" format.
            if (r != null)
                updateResult = new
                {
                    outcome = r.Outcome,
                    from = r.From,
                    to = r.To,
                    attemptedAt = r.At.ToString("O")
                };
        }
        catch { }

        // sageVersion is sent as text only when positive, and sageError only while the ledger is
        // not connected; the machine name comes from the environment.
        return new
        {
            connectorId = _config.ConnectorId,
            version = ConnectorVersion.Current,
            updateChannel = _config.UpdateChannel,
            machine = Environment.MachineName,
            sageVersion = _config.SageVersion > 0 ? _config.SageVersion.ToString() : null,
            sageState = _status.IsSageConnected ? "ok" : "sage_error",
            sageError = _status.IsSageConnected ? null : _status.SageError,
            // How the last update attempt went.
            lastUpdateResult = updateResult,

            // Where the feed says this machine should be, and when it last asked.
            feedOffers = feedOffers,
            lastFeedCheck = lastFeedCheck,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Send this company's share of the log to the server for the support
    /// report. Resolves true only once the server confirms it kept the entries
    /// within the timeout.
    /// </summary>
    public async Task<bool> SendConnectorLogAsync(
        string company, IReadOnlyList<SageConnector.Common.Reporting.ReportEntry> entries, TimeSpan timeout)
    {
        // Returns false without sending when disconnected or when there are no entries.
        if (_socket?.Connected != true || entries.Count == 0) return false;

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // socket's ack callback when the result is set.
        var acked = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Emitted with an ack callback; the ack counts as success only when it is a JSON object
        // whose ok property is literally true. Any other shape, or an error while reading it, sets
        // false.
        await _socket.EmitAsync("connector_log", response =>
        {
            try
            {
                var doc = response.GetValue<JsonElement>();
                acked.TrySetResult(
                    doc.ValueKind == JsonValueKind.Object
                    && doc.TryGetProperty("ok", out var okProp)
                    && okProp.ValueKind == JsonValueKind.True);
            }
            catch { acked.TrySetResult(false); }
        }, new
        {
            connectorId = _config.ConnectorId,
            version = ConnectorVersion.Current,
            company,
            entries
        });

        // Whichever finishes first wins: an ack after the timeout still completes the source but
        // is ignored. With a 10-second timeout and the ack arriving at 12 seconds, the method
        // returns false.
        return await Task.WhenAny(acked.Task, Task.Delay(timeout)) == acked.Task && acked.Task.Result;
    }

    /// <summary>
    /// Receive one write request and hand it to the app; any fault is logged.
    /// </summary>
    private void HandleWriteRequest<T>(SocketIOClient.SocketIOResponse response, string requestType, Action<T> handler) where T : WriteRequest
    {
        try
        {
            // Same raw-text path as printer_control: the JsonElement's text is re-read by
            // Newtonsoft into the request type T.
            var json = response.GetValue<JsonElement>().GetRawText();
            // Long payloads are cut to their first 500 characters plus "..." in the log; the
            // request itself is not shortened.
            _logger?.LogInformation("Raw {Type} JSON: {Json}", requestType, json?.Length > 500 ? json.Substring(0, 500) + "..." : json);

            var request = JsonConvert.DeserializeObject<T>(json);
            // A null request is dropped without a log line, and handler exceptions land in the
            // catch and are only logged, so no write_result goes out from here in either case.
            if (request != null)
            {
                _logger?.LogInformation("Received {Type} request: {RequestId}", requestType, request.RequestId);
                handler(request);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error processing {Type} request", requestType);
        }
    }

    /// <summary>
    /// Send read_ledger_state response to server.
    /// </summary>
    public async Task SendLedgerStateResultAsync(string requestId, LedgerState state)
    {
        if (_socket?.Connected != true) return;

        // ClosedLedgerDate goes out as yyyy-MM-dd in the invariant culture, or null when there is
        // none.
        await _socket.EmitAsync("ledger_state_result", new
        {
            requestId = requestId,
            ok = state.Ok,
            financialYear = state.FinancialYear,
            startMonth = state.StartMonth,
            closedLedgerDate = state.ClosedLedgerDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            closedLedgerEnabled = state.ClosedLedgerEnabled,
            retainedEarningsNominal = state.RetainedEarningsNominal,
            readVia = state.ReadVia,
            note = state.Note
        });
    }

    /// <summary>
    /// Send generic write result to server: result / error / note.
    /// </summary>
    public async Task SendWriteResultAsync(string requestType, string requestId, bool success, string? result = null, string? error = null, List<Dictionary<string, object>>? discountMismatches = null, string? note = null)
    {
        if (_socket?.Connected != true) return;

        // A dictionary rather than an anonymous object, so optional keys can be left out entirely;
        // result and error are always present, possibly null.
        var payload = new Dictionary<string, object?>
        {
            ["type"] = requestType,
            ["requestId"] = requestId,
            ["connectorId"] = _config.ConnectorId,
            ["success"] = success,
            ["result"] = result,
            ["error"] = error,
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // Only included when at least one line has a discount mismatch.
        if (discountMismatches is { Count: > 0 })
            payload["discount_mismatches"] = discountMismatches;

        // Free text about the result, only when there is some.
        if (note != null)
            payload["note"] = note;

        _logger?.LogInformation("Sending {Type} result for request {RequestId}: success={Success}", requestType, requestId, success);
        await _socket.EmitAsync("write_result", payload);
    }

    /// <summary>
    /// Send print job result back to server.
    /// </summary>
    public Task SendPrintResultAsync(int stockItemId, bool success, string? tidRead = null, string? error = null)
        => SendPrintResultAsync(new SageConnector.Common.Models.PrintJobResult
        {
            StockItemId = stockItemId, Success = success, TidRead = tidRead, Error = error,
            LabelsPrinted = success ? 1 : 0,
        });

    /// <summary>Richer form: also carries LogId/SubIndex for batch jobs and label counters.</summary>
    public async Task SendPrintResultAsync(SageConnector.Common.Models.PrintJobResult result)
    {
        // The short overload above ends up here with LabelsPrinted 1 on success and 0 on failure,
        // and every batch field at its default.
        if (_socket?.Connected != true) return;

        // Every field is sent as is, nulls included, with the connector id and time added.
        var payload = new
        {
            stockItemId = result.StockItemId,
            success = result.Success,
            tidRead = result.TidRead,
            error = result.Error,
            errorCode = result.ErrorCode,
            jobId = result.JobId,
            logId = result.LogId,
            subIndex = result.SubIndex,
            subCount = result.SubCount,
            labelsPrinted = result.LabelsPrinted,
            labelsVoided = result.LabelsVoided,
            printerResponseRaw = result.PrinterResponseRaw,
            connectorId = _config.ConnectorId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogInformation(
            "Sending print_result job={JobId} stock={StockItemId} success={Success} printed={Printed} voided={Voided}",
            result.JobId, result.StockItemId, result.Success, result.LabelsPrinted, result.LabelsVoided);

        await _socket.EmitAsync("print_result", payload);
    }

    /// <summary>
    /// Report the outcome of a print_document job back to the server.
    /// If the socket is down when this is called, the result is only logged.
    /// </summary>
    public async Task SendPrintDocumentResultAsync(SageConnector.Common.Models.PrintDocumentResult result)
    {
        if (_socket?.Connected != true)
        {
            _logger?.LogWarning(
                "Cannot send print_document_result for print_ref={PrintRef} job={JobId} — socket not connected",
                result.PrintRef ?? "-", result.JobId);
            return;
        }

        var payload = new
        {
            jobId = result.JobId,
            printRef = result.PrintRef,
            status = result.Status,
            errorCode = result.ErrorCode,
            errorMessage = result.ErrorMessage,
            printerResponse = result.PrinterResponse,
            bytesSent = result.BytesSent,
            partCount = result.PartCount,
            partsSpooled = result.PartsSpooled,
            connectorId = _config.ConnectorId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // The log placeholders fall back to "-" for a missing print ref or error code.
        _logger?.LogInformation(
            "Sending print_document_result print_ref={PrintRef} job={JobId} status={Status} parts={Spooled}/{Total} bytes={Bytes} code={Code}",
            result.PrintRef ?? "-", result.JobId, result.Status, result.PartsSpooled, result.PartCount,
            result.BytesSent, result.ErrorCode ?? "-");

        await _socket.EmitAsync("print_document_result", payload);
    }

    /// <summary>Send installed printer list back for dashboard.</summary>
    public async Task SendPrinterListAsync(string? requestId, List<SageConnector.Common.Models.WindowsPrintQueue> windows, List<SageConnector.Common.Models.NetworkPrintDevice> network, string? error = null)
    {
        // Drops the list when disconnected, so the dashboard gets no printer_list for that
        // request.
        if (_socket?.Connected != true) return;
        var payload = new
        {
            requestId,
            connectorId = _config.ConnectorId,
            windowsQueues = windows,
            networkDevices = network,
            error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // Both lists must be non-null, since their Count is read for this log line.
        _logger?.LogInformation("Sending printer_list request_id={RequestId}: {Windows} windows queue(s), {Network} network device(s)",
            requestId ?? "n/a", windows.Count, network.Count);
        await _socket.EmitAsync("printer_list", payload);
    }
    
    // ─── Silent printing status (dashboard red/green indicator) ────────

    /// <summary>Send printing status to server for dashboard indicator.</summary>
    public async Task SendPrintingStatusAsync(bool printing, int queueDepth, string? stockCode = null, string? requestedBy = null)
    {
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            printing = printing,
            queueDepth = queueDepth,
            stockCode = stockCode,
            requestedBy = requestedBy,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("printing_status", payload);
    }

    public async Task SendPrintProgressAsync(SageConnector.Common.Models.PrintProgressEventArgs e)
    {
        if (_socket?.Connected != true) return;
        var payload = new
        {
            connectorId = _config.ConnectorId,
            jobId = e.JobId,
            logId = e.LogId,
            subIndex = e.SubIndex,
            stockCode = e.StockCode,
            state = e.State,
            reason = e.Reason,
            sent = e.Sent,
            formatsInBuffer = e.FormatsInBuffer,
            waitingSeconds = e.WaitingSeconds,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        await _socket.EmitAsync("print_progress", payload);
    }
    /// <summary>Report result of cancel_print request.</summary>
    public async Task SendCancelPrintResultAsync(bool success, int jobsCancelled, string? error = null)
    {
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            success = success,
            jobsCancelled = jobsCancelled,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("cancel_print_result", payload);
    }
    
    // ─── Printer control (calibrate, status via WebSocket) ───────────

    /// <summary>Report result of calibrate request.</summary>
    public async Task SendCalibrateResultAsync(bool success, string? error = null)
    {
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            success = success,
            error = error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogInformation("Sending calibrate_result: success={Success}", success);
        await _socket.EmitAsync("calibrate_result", payload);
    }

    /// <summary>Send printer status to server (response to printer_status_request).</summary>
    public async Task SendPrinterStatusAsync(SageConnector.Common.Models.PrinterStatus status)
    {
        // printerIp and printerPort come from the config, with an empty string when no IP is set,
        // not from the status object.
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            printerIp = _config.PrinterIp ?? "",
            printerPort = _config.PrinterPort,
            status = status,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogDebug("Sending printer_status: online={Online}, media={Width}x{Height}mm",
            status.Online, status.LabelWidthMm, status.LabelHeightMm);
        await _socket.EmitAsync("printer_status", payload);
    }

    /// <summary>Send the status of one watched label printer to the server.</summary>
    public async Task SendLabelPrinterStatusAsync(string host, int port, SageConnector.Common.Models.PrinterStatus status)
    {
        // Unlike SendPrinterStatusAsync, the address sent is the one passed in, for a watched
        // printer rather than the configured one.
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            printerIp = host,
            printerPort = port,
            status = status,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _socket.EmitAsync("label_printer_status", payload);
    }

    /// <summary>Report the settings the connector applied, so the dashboard can confirm them.</summary>
    public async Task SendConnectorSettingsAppliedAsync(int seconds, int configSeconds, bool fromSite)
    {
        // The payload is built before the connection check so the same object can be stored for a
        // later send.
        var payload = new
        {
            connectorId = _config.ConnectorId,
            // The watch's own setting.
            sentinelIntervalSeconds = seconds,
            configSeconds = configSeconds,
            fromSite,
            connectorVersion = ConnectorVersion.Current
        };
        // When down, the payload is kept and OnConnected sends it; a newer call overwrites an
        // older unsent one.
        if (_socket?.Connected != true)
        {
            // Kept so it is sent again once the connection comes back.
            _unsentSettingsApplied = payload;
            return;
        }
        // Clears any older stored payload before emitting, so OnConnected won't resend a stale one
        // after this send.
        _unsentSettingsApplied = null;
        await _socket.EmitAsync("connector_settings_applied", payload);
    }
    /// <summary>
    /// Parse the printer watch interval from a settings payload; null when the
    /// interval can't be read.
    /// </summary>
    public static int? ParseSentinelInterval(string json)
        => ConnectorSettingsPayload.SiteInterval(json);

    /// <summary>
    /// Pure parse of a watch_label_printers payload into the (ip, port) list
    /// the label sentinel should watch. Accepts the shape the dashboard sends —
    /// { printers: [ { host, port } ] } — plus the lenient variants seen from
    /// other emitters (string port, trailing newline in host). A missing port
    /// defaults to 9100.
    /// </summary>
    public static IReadOnlyList<(string Ip, int Port)> ParseWatchLabelPrinters(string json)
    {
        // A blank payload is treated as "{}" and gives an empty list; text that isn't JSON makes
        // JToken.Parse throw, and the watch_label_printers handler catches it.
        var token = Newtonsoft.Json.Linq.JToken.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        // Socket.IO may deliver the JSON object as a one-element array.
        if (token is Newtonsoft.Json.Linq.JArray arr && arr.Count > 0) token = arr[0];

        var result = new List<(string Ip, int Port)>();
        // Anything other than an object with a printers array gives an empty list.
        if (token is not Newtonsoft.Json.Linq.JObject o) return result;
        if (o["printers"] is not Newtonsoft.Json.Linq.JArray printers) return result;

        foreach (var p in printers)
        {
            // Host is trimmed, so "printer-a" followed by a newline becomes "printer-a"; a blank
            // or missing host skips the entry.
            var ip = p["host"]?.ToString().Trim() ?? "";
            if (ip.Length == 0) continue;
            int port = 9100;
            // A port that parses to a positive integer is used, whether given as a number or as
            // text; a missing, zero, negative or non-numeric port leaves 9100.
            if (int.TryParse(p["port"]?.ToString(), out var parsed) && parsed > 0) port = parsed;
            // Duplicates by (host, port) are dropped and order is kept: entries printer-a with
            // port 9100, printer-a with port "9100" and printer-a with no port give one entry.
            if (!result.Contains((ip, port))) result.Add((ip, port));
        }
        return result;
    }

    /// <summary>Report a Stock Register code-existence answer to the server (go/no-go to print).</summary>
    public async Task SendStockCodeCheckResultAsync(StockCodeCheckRequest req, bool exists, string error)
    {
        if (_socket?.Connected != true) return;
        var payload = new
        {
            connectorId = _config.ConnectorId,
            requestId = req.RequestId,
            userId = req.UserId,
            code = req.Code,
            exists,
            error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
        // A null error is logged as "(none)" but sent as null.
        _logger?.LogInformation("stock_code_check_result {Code}: exists={Exists} error={Error}",
            req.Code, exists, error ?? "(none)");
        await _socket.EmitAsync("stock_code_check_result", payload);
    }

    /// <summary>
    /// Report a printer self-recovery event to the dashboard, with the device
    /// type and the printer's new settings — the IPv4 it is reachable at and
    /// the MAC it answered from.
    /// </summary>
    public async Task SendPrinterRecoveryAsync(string state, string ip, int port, string? newIp, string? mac, string? model, string message)
    {
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            state,           // "rescued" | "recovered"
            ip,
            port,
            newIp,           // IPv4 the printer is reachable at now
            mac,             // MAC the printer answered from
            model,           // device type, e.g. "ZT410"
            message,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogInformation("Sending printer_recovery: {State} {Ip} -> {NewIp}", state, ip, newIp ?? "-");
        await _socket.EmitAsync("printer_recovery", payload);
    }

    /// <summary>
    /// Report the connector's Sage SDO session state. Returns false when
    /// nothing was sent.
    /// </summary>
    public async Task<bool> SendSdoSessionAsync(
        string state, string message, int restartsLastHour, int attempts = 0, long? episode = null)
    {
        // Returns false when the socket is down, so the caller can tell the state was not
        // reported.
        if (_socket?.Connected != true) return false;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            state,                 // recovering | needs_sage_open | session_open
            message,
            restartsLastHour,
            attempts,
            episode,
            machine = Environment.MachineName,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _logger?.LogInformation("Sending sdo_session: {State}", state);
        await _socket.EmitAsync("sdo_session", payload);
        return true;
    }

    /// <summary>Send printer discovery results back to the dashboard.</summary>
    public async Task SendDiscoveryResultAsync(List<SageConnector.Common.Models.DiscoveredPrinter> printers, string? error = null)
    {
        if (_socket?.Connected != true) return;

        var payload = new
        {
            connectorId = _config.ConnectorId,
            printers,
            error,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // printers must be non-null, since its Count is read for this log line.
        _logger?.LogInformation("Sending discovery_result: {Count} printer(s) found", printers.Count);
        await _socket.EmitAsync("discovery_result", payload);
    }

    private void OnConnected(object? sender, EventArgs e)
    {
        // Cleared on every connect so the next heartbeat registers again on the new connection.
        _registeredKey = null;
        _logger?.LogInformation("Connected to WebSocket server");
        // The status records which URL is now connected.
        _status.SetConnected(true, _config.WebSocketUrl);
        ConnectionChanged?.Invoke(this, true);
        // A settings result that could not be sent while the connection was
        // down goes out now.
        var unsentSettings = Interlocked.Exchange(ref _unsentSettingsApplied, null);
        // Interlocked.Exchange takes the stored payload and clears the field in one step, so two
        // connect events can't both send it. The emit is not awaited, since this is a synchronous
        // event handler.
        if (unsentSettings != null && _socket != null)
            _ = _socket.EmitAsync("connector_settings_applied", unsentSettings);
    }

    private void OnDisconnected(object? sender, string reason)
    {
        _logger?.LogWarning("Disconnected from WebSocket server: {Reason}", reason);
        // Nothing here reconnects; the normal socket was created with library reconnection off.
        _status.SetConnected(false);
        ConnectionChanged?.Invoke(this, false);
    }

    private void OnError(object? sender, string error)
    {
        // Shared by the normal and pairing sockets, so pairing errors are recorded in the status
        // too.
        _logger?.LogError("WebSocket error: {Error}", error);
        _status.RecordError(error);
        ErrorOccurred?.Invoke(this, error);
    }

    /// <summary>
    /// Send a full dataset in a single message (no batching), marked as a
    /// full sync so the server can reconcile against the whole set.
    /// </summary>
    public async Task SendFullSyncSetAsync<T>(string syncType, IEnumerable<T> data)
    {
        // Throws when disconnected, like SendSyncDataAsync.
        if (_socket?.Connected != true) throw new InvalidOperationException("Not connected to server");

        var list = data.ToList();
        // The whole set goes in one sync_data with fullSync true, however large it is;
        // SendSyncDataAsync never sets that flag. RecordSync runs only after the emit completes.
        var payload = new
        {
            type = syncType,
            connectorId = _config.ConnectorId,
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            fullSync = true,
            data = list
        };
        _logger?.LogInformation("Sending {Type} sync (full set) with {Count} records", syncType, list.Count);
        await _socket.EmitAsync("sync_data", payload);
        _status.RecordSync(syncType);
    }

    public void Dispose()
    {
        // Repeat calls return at once.
        if (_disposed) return;
        _disposed = true;

        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();

        if (_socket != null)
        {
            // Blocks the calling thread for up to 5 seconds waiting for the disconnect, then
            // disposes the socket whether or not the disconnect finished.
            _socket.DisconnectAsync().Wait(TimeSpan.FromSeconds(5));
            _socket.Dispose();
        }
    }
}
