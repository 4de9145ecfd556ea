/*
 * Takes a print request, validates its target and part references, fetches every part from the
 * backend over HTTP, and only then delivers the bytes. Delivery goes either over raw TCP under the
 * printer gate or through the Windows spooler via the Winspool interop class. A single
 * PrintDocumentResult is threaded through every stage. Each stage adds to its counters and
 * response text, and Failed stamps it with a code and message at whatever point the job stops. Two
 * further helpers let a caller choose a target: one lists local spooler queues, the other names
 * the raw-port hosts the discovery scan found.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>
/// Prints documents (delivery notes, invoices) that the backend sends, on office printers. The
/// print_document event names the document; its bytes are fetched from the backend with the
/// connector's token (/quality/api/print-documents/{printRef}, one fetch per part) and sent as
/// they are: raw to a network printer's port for a "tcp" target, or through the Windows print
/// spooler for a "windows" target (Windows only).
/// </summary>
public class DocumentPrintService {
    private readonly ConnectorConfig _config;
    private readonly CertificateAuth _auth;
    private readonly PrinterDiscoveryService _discovery;
    private readonly ILogger<DocumentPrintService>? _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Computed once in the constructor from the WebSocket URL; every fetch builds its URL on it.
    /// </summary>
    private readonly string _baseUrl;

    /// <summary>
    /// ConnectTimeout bounds each TCP connect. ResponseWindow bounds the whole read of a printer's
    /// reply on one connection, not each single read.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ResponseWindow = TimeSpan.FromSeconds(3);

    public DocumentPrintService(ConnectorConfig config, CertificateAuth auth, PrinterDiscoveryService discovery,
        ILogger<DocumentPrintService>? logger) {
        _config = config;
        _auth = auth;
        _discovery = discovery;
        _logger = logger;
        // The 60-second limit applies to each part's fetch on its own, not to the document as a
        // whole.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        // The backend's HTTP base comes from the WebSocket URL, as for the write queue:
        // ws://localhost:3001/ws/sage → http://localhost:3001
        var uri = new Uri(string.IsNullOrWhiteSpace(config.WebSocketUrl) ? "wss://connector.example/ws/sage" : config.WebSocketUrl);
        var scheme = uri.Scheme == "wss" ? "https" : "http";
        _baseUrl = $"{scheme}://{uri.Host}";
        if (uri.Port != 443 && uri.Port != 80)
            _baseUrl += $":{uri.Port}";
    }

    /// <summary>
    /// Fetches every part of the document, then sends them, Copies times over, to the target.
    /// Nothing is printed unless every part was fetched whole. Status is "sent" (raw to the
    /// printer's port) or "spooled" (a Windows queue), else "failed" with an ErrorCode.
    /// </summary>
    public async Task<PrintDocumentResult> PrintAsync(PrintDocumentRequest request, CancellationToken ct) {
        // The result starts as "failed", so every early return below reports failure without
        // setting Status again.
        var result = new PrintDocumentResult { JobId = request.JobId, PrintRef = request.PrintRef, Status = "failed" };
        var refs = PartRefs(request, out var partError);
        // PartCount counts the parts as the request lists them, or 1 when it lists none. It is set
        // before the part check, so a refused request still reports how many parts it named.
        result.PartCount = request.Parts is { Count: > 0 } ? request.Parts.Count : 1;
        if (partError != null) return Failed(result, "part_unreadable", partError);
        if (refs.Count == 0) return Failed(result, "no_document", "The request names no document (printRef) to print");

        var target = request.Target;
        // A missing mode means "tcp", and the comparison ignores case and surrounding spaces, so "
        // Windows " selects the spooler.
        var mode = (target?.Mode ?? "tcp").Trim().ToLowerInvariant();
        // A windows target without a Queue falls back to its Host as the queue name.
        var queue = string.IsNullOrWhiteSpace(target?.Queue) ? target?.Host : target.Queue;
        // A missing target, a tcp target without a host and a windows target without a queue are
        // all "no_target". Any other mode gets past this check and is refused just below.
        if (target == null || (mode == "tcp" && string.IsNullOrWhiteSpace(target.Host))
            || (mode == "windows" && string.IsNullOrWhiteSpace(queue))) {
            return Failed(result, "no_target", "The request names no printer to print on");
        }
        if (mode != "tcp" && mode != "windows") {
            return Failed(result, "unsupported_target", $"Printer mode '{target.Mode}' is not supported for documents");
        }

        // Every part is fetched before anything is sent. The first part that fails ends the job,
        // so a document never prints partly.
        var parts = new List<byte[]>();
        foreach (var partRef in refs) {
            var (bytes, error) = await FetchAsync(partRef, ct);
            if (bytes == null) return Failed(result, "fetch_failed", error ?? $"Could not fetch {partRef}");
            parts.Add(bytes);
        }
        // The sum is taken as long so that large parts cannot overflow int.
        var total = parts.Sum(p => (long)p.Length);
        if (total == 0) return Failed(result, "empty_document", "The backend sent an empty document");
        // A size the request gives must match what arrived, so a cut-off download never prints.
        if (request.SizeBytes > 0 && total != request.SizeBytes) {
            return Failed(result, "size_mismatch", $"Fetched {total} bytes, the request says {request.SizeBytes}");
        }

        // A Copies of zero or below still prints one copy.
        var copies = Math.Max(1, request.Copies);
        // The job name falls back through DeliveryNumber, PrintRef and JobId, and Trim drops the
        // trailing space when all three are null. For example, no PaperworkType and PrintRef "abc"
        // give "document abc".
        var name = $"{request.PaperworkType ?? "document"} {request.DeliveryNumber ?? request.PrintRef ?? request.JobId}".Trim();
        // Raw jobs go to port 9100 unless the target names another.
        return mode == "windows"
            ? SpoolToQueue(queue!.Trim(), name, parts, copies, result)
            : await SendRawAsync(target.Host.Trim(), target.Port ?? 9100, parts, copies, result, ct);
    }

    /// <summary>The print queues installed on this machine; none off Windows, where there is no spooler.</summary>
    public List<WindowsPrintQueue> ListWindowsQueues() {
        var queues = new List<WindowsPrintQueue>();
        // Off Windows this returns an empty list instead of throwing, so callers need no platform
        // check.
        if (!OperatingSystem.IsWindows()) {
            _logger?.LogDebug("No Windows print queues on {Os}", RuntimeInformation.OSDescription);
            return queues;
        }
        // If the enumeration throws, the failure is only logged and the list comes back empty.
        try {
            foreach (var name in Winspool.QueueNames()) queues.Add(new WindowsPrintQueue { Name = name });
        }
        catch (Exception ex) {
            _logger?.LogWarning(ex, "Could not list the Windows print queues");
        }
        return queues;
    }

    /// <summary>
    /// The printers that take raw jobs on the network: every host in the discovery scan with a
    /// raw print port open, named by its DNS name where it has one. Nothing is sent to them.
    /// </summary>
    public async Task<List<NetworkPrintDevice>> DiscoverNetworkDevicesAsync(CancellationToken ct) {
        var open = await _discovery.FindOpenPortsAsync(ct);
        // Host-name lookups for all open ports run at once. A host without a usable DNS name is
        // named "host:port".
        var named = await Task.WhenAll(open.Select(async e => new NetworkPrintDevice {
            IpAddress = e.Host, Port = e.Port, Name = await HostNameAsync(e.Host, ct) ?? $"{e.Host}:{e.Port}",
        }));
        _logger?.LogInformation("Network print devices: {Count} found", named.Length);
        return named.ToList();
    }

    /// <summary>
    /// The print refs to fetch: the request's own when it has no parts, else one per part, given
    /// as a string or as an object with "printRef". A part that names none is an error.
    /// </summary>
    public static List<string> PartRefs(PrintDocumentRequest request, out string? error) {
        error = null;
        var refs = new List<string>();
        // Without parts, a blank PrintRef yields an empty list, which PrintAsync reports as
        // "no_document".
        if (request.Parts == null || request.Parts.Count == 0) {
            if (!string.IsNullOrWhiteSpace(request.PrintRef)) refs.Add(request.PrintRef.Trim());
            return refs;
        }
        for (var i = 0; i < request.Parts.Count; i++) {
            var part = request.Parts[i];
            // The socket hands parts over as System.Text.Json elements; anything else is serialised first.
            var json = part is JsonElement element ? element.GetRawText() : JsonConvert.SerializeObject(part);
            JToken token;
            try { token = JToken.Parse(json); }
            catch (Newtonsoft.Json.JsonException) { token = JValue.CreateNull(); }
            // Only a JSON string or an object's "printRef" is accepted. Numbers, arrays and other
            // shapes give null.
            var partRef = token.Type == JTokenType.String ? (string?)token
                : token is JObject obj ? (string?)obj["printRef"] : null;
            if (string.IsNullOrWhiteSpace(partRef)) {
                error = $"Part {i + 1} of {request.Parts.Count} names no printRef";
                // One bad part discards all references, so nothing is fetched. The message counts
                // from 1, for example "Part 3 of 4 names no printRef".
                return new List<string>();
            }
            refs.Add(partRef.Trim());
        }
        return refs;
    }

    private async Task<(byte[]? Bytes, string? Error)> FetchAsync(string printRef, CancellationToken ct) {
        // The reference is escaped so that characters such as "/" stay inside a single path
        // segment.
        var url = $"{_baseUrl}/quality/api/print-documents/{Uri.EscapeDataString(printRef)}";
        try {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Auth headers are added to each request, since the HttpClient carries none by
            // default.
            AddAuthHeaders(request);
            using var response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode) {
                var body = await response.Content.ReadAsStringAsync(ct);
                // The error keeps at most the first 200 characters of the backend's body.
                return (null, $"HTTP {(int)response.StatusCode} fetching {printRef}: {(body.Length > 200 ? body[..200] : body)}");
            }
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            _logger?.LogInformation("Fetched {PrintRef}: {Bytes} bytes", printRef, bytes.Length);
            return (bytes, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) {
            _logger?.LogWarning("Could not fetch {PrintRef}: {Error}", printRef, ex.Message);
            return (null, $"Could not fetch {printRef}: {ex.Message}");
        }
    }

    private void AddAuthHeaders(HttpRequestMessage request) {
        // Without a loaded certificate the request goes out without a token, and the backend refuses it.
        if (!_auth.IsLoaded) return;
        try {
            request.Headers.Add("X-Connector-Id", _config.ConnectorId);
            // The token is made from ConnectorId and Pin. If creating it throws, the failure is
            // logged at debug level and the request goes out without the token header.
            request.Headers.Add("X-Connector-Token", _auth.CreateAuthToken(_config.ConnectorId, _config.Pin));
        }
        catch (Exception ex) {
            _logger?.LogDebug("Failed to create auth token: {Error}", ex.Message);
        }
    }

    /// <summary>
    /// Sends each part on a connection of its own, all copies in order, holding the printer's one
    /// session throughout (a label printer may also take documents on its raw port).
    /// </summary>
    private async Task<PrintDocumentResult> SendRawAsync(string host, int port, List<byte[]> parts, int copies,
        PrintDocumentResult result, CancellationToken ct) {
        try {
            // Only a TimeoutException from the gate is turned into "printer_busy"; the label names
            // the job in the gate's log lines.
            return await PrinterGate.RunAsync(host, port, () => SendRawUngatedAsync(host, port, parts, copies, result, ct),
                _logger, $"document {result.PrintRef ?? result.JobId}");
        }
        catch (TimeoutException ex) {
            return Failed(result, "printer_busy", ex.Message);
        }
    }

    /// <summary>
    /// Copies form the outer loop and parts the inner one. Two copies of parts A and B go out as A,
    /// B, A, B, each on its own connection, four connections in all.
    /// </summary>
    private async Task<PrintDocumentResult> SendRawUngatedAsync(string host, int port, List<byte[]> parts, int copies,
        PrintDocumentResult result, CancellationToken ct) {
        var responses = new StringBuilder();
        for (var copy = 0; copy < copies; copy++) {
            foreach (var part in parts) {
                using var client = new TcpClient();
                try {
                    using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The connect is cancelled after five seconds or when the caller cancels,
                    // whichever comes first.
                    connectCts.CancelAfter(ConnectTimeout);
                    await client.ConnectAsync(host, port, connectCts.Token);
                }
                catch (Exception ex) when (ex is SocketException || (ex is OperationCanceledException && !ct.IsCancellationRequested)) {
                    return Failed(result, "printer_unreachable", $"Printer {host}:{port} did not take the connection: {ex.Message}");
                }
                try {
                    var stream = client.GetStream();
                    await stream.WriteAsync(part, ct);
                    await stream.FlushAsync(ct);
                    // BytesSent counts every copy. Two copies of a 1500-byte part give 3000.
                    result.BytesSent += part.Length;
                    // The job ends when our side closes; whatever the printer says back meanwhile is kept.
                    client.Client.Shutdown(SocketShutdown.Send);
                    responses.Append(await ReadResponseAsync(stream, ct));
                }
                catch (Exception ex) when (ex is IOException or SocketException) {
                    return Failed(result, "send_failed", $"Sending to {host}:{port} failed: {ex.Message}");
                }
                finally {
                    // This runs in finally, so the printer's replies gathered so far are kept even
                    // when a send fails.
                    result.PrinterResponse = responses.Length > 0 ? responses.ToString() : null;
                }
                // PartsSpooled is counted during the first copy only, so it equals the number of
                // parts, not the number of sends.
                if (copy == 0) result.PartsSpooled++;
            }
        }
        result.Status = "sent";
        _logger?.LogInformation("Document {PrintRef} sent to {Host}:{Port}: {Parts} part(s), {Copies} copy(ies), {Bytes} bytes",
            result.PrintRef ?? "-", host, port, result.PartsSpooled, copies, result.BytesSent);
        return result;
    }

    private static async Task<string> ReadResponseAsync(NetworkStream stream, CancellationToken ct) {
        var text = new StringBuilder();
        var buffer = new byte[1024];
        // One three-second window covers the whole reply on this connection. A printer that says
        // nothing costs at most that long.
        using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        readCts.CancelAfter(ResponseWindow);
        // The limit is checked before each read, so the text can pass 4000 by up to one buffer.
        // For example, 3999 characters plus a 1024-byte read give 5023.
        while (text.Length < 4000) {
            int n;
            try { n = await stream.ReadAsync(buffer, readCts.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
            // A zero-length read means the printer closed its side.
            if (n <= 0) break;
            text.Append(Encoding.ASCII.GetString(buffer, 0, n));
        }
        return text.ToString();
    }

    /// <summary>Spools each part, Copies times over, as a RAW job on the named Windows queue.</summary>
    private PrintDocumentResult SpoolToQueue(string queue, string name, List<byte[]> parts, int copies, PrintDocumentResult result) {
        if (!OperatingSystem.IsWindows()) {
            return Failed(result, "spooler_unavailable",
                $"Windows print queues are only available on Windows; this connector runs on {RuntimeInformation.OSDescription}");
        }
        for (var copy = 0; copy < copies; copy++) {
            for (var i = 0; i < parts.Count; i++) {
                // Multi-part jobs carry their position in the name, for example "document abc
                // (2/3)".
                var error = Winspool.SendRaw(queue, parts.Count > 1 ? $"{name} ({i + 1}/{parts.Count})" : name, parts[i]);
                // Jobs already spooled before the failure stay on the queue, and BytesSent and
                // PartsSpooled still count them.
                if (error != null) return Failed(result, "spooler_error", $"Queue '{queue}': {error}");
                result.BytesSent += parts[i].Length;
                if (copy == 0) result.PartsSpooled++;
            }
        }
        result.Status = "spooled";
        _logger?.LogInformation("Document {PrintRef} spooled on {Queue}: {Parts} part(s), {Copies} copy(ies), {Bytes} bytes",
            result.PrintRef ?? "-", queue, result.PartsSpooled, copies, result.BytesSent);
        return result;
    }

    private static async Task<string?> HostNameAsync(string ip, CancellationToken ct) {
        try {
            // The lookup gives up after two seconds. A name equal to the address, or an empty one,
            // counts as no name.
            var entry = await Dns.GetHostEntryAsync(ip).WaitAsync(TimeSpan.FromSeconds(2), ct);
            return string.IsNullOrEmpty(entry.HostName) || entry.HostName == ip ? null : entry.HostName;
        }
        catch (Exception ex) when (ex is SocketException or TimeoutException or ArgumentException) {
            return null;
        }
    }

    /// <summary>
    /// Failed mutates and returns the same result, so counters such as BytesSent set before the
    /// failure are reported with it.
    /// </summary>
    private PrintDocumentResult Failed(PrintDocumentResult result, string code, string message) {
        _logger?.LogWarning("Document {PrintRef} job={JobId} failed: {Code} - {Message}",
            result.PrintRef ?? "-", result.JobId ?? "n/a", code, message);
        result.Status = "failed";
        result.ErrorCode = code;
        result.ErrorMessage = message;
        return result;
    }

    /// <summary>The Windows print spooler (winspool.drv): queue names and RAW jobs.</summary>
    private static class Winspool {
        /// <summary>
        /// Local queues and connections to shared printers are listed together.
        /// </summary>
        private const uint PrinterEnumLocal = 0x2;
        private const uint PrinterEnumConnections = 0x4;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DocInfo1 {
            public string? pDocName;
            public string? pOutputFile;
            public string? pDatatype;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PrinterInfo4 {
            public IntPtr pPrinterName;
            public IntPtr pServerName;
            public uint Attributes;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumPrinters(uint flags, string? name, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr printer);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 info);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr printer);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);

        public static List<string> QueueNames() {
            var names = new List<string>();
            const uint flags = PrinterEnumLocal | PrinterEnumConnections;
            // The first call passes no buffer, only to learn the size needed. Its false return is
            // expected and ignored.
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out var needed, out _);
            if (needed == 0) return names;
            // The unmanaged buffer is freed in finally on every path.
            var buffer = Marshal.AllocHGlobal((int)needed);
            try {
                if (!EnumPrinters(flags, null, 4, buffer, needed, out _, out var count))
                    throw new InvalidOperationException($"EnumPrinters failed (error {Marshal.GetLastWin32Error()})");
                var size = Marshal.SizeOf<PrinterInfo4>();
                for (var i = 0; i < count; i++) {
                    // Records lie back to back from the buffer's start, and their name pointers
                    // point into the same buffer. That is why names are read before it is freed.
                    var info = Marshal.PtrToStructure<PrinterInfo4>(buffer + i * size);
                    var name = Marshal.PtrToStringUni(info.pPrinterName);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            finally {
                Marshal.FreeHGlobal(buffer);
            }
            return names;
        }

        /// <summary>Null when the job was spooled, else what went wrong.</summary>
        public static string? SendRaw(string queue, string documentName, byte[] bytes) {
            // When the queue cannot be opened, nothing else runs and nothing needs closing.
            if (!OpenPrinter(queue, out var printer, IntPtr.Zero))
                return $"cannot open the queue (error {Marshal.GetLastWin32Error()})";
            try {
                // The RAW datatype hands the bytes to the printer without driver rendering.
                // StartDocPrinter returns 0 on failure.
                if (StartDocPrinter(printer, 1, new DocInfo1 { pDocName = documentName, pDatatype = "RAW" }) == 0)
                    return $"cannot start the job (error {Marshal.GetLastWin32Error()})";
                try {
                    if (!StartPagePrinter(printer)) return $"cannot start the page (error {Marshal.GetLastWin32Error()})";
                    var ok = WritePrinter(printer, bytes, bytes.Length, out var written);
                    // The page is ended whether or not the write worked, EndDocPrinter runs in
                    // finally, and ClosePrinter runs in the outer finally. A job opened here is
                    // therefore always closed.
                    EndPagePrinter(printer);
                    // A short write counts as a failure, for example "wrote 512 of 2048 bytes".
                    if (!ok || written != bytes.Length)
                        return $"wrote {written} of {bytes.Length} bytes (error {Marshal.GetLastWin32Error()})";
                    return null;
                }
                finally {
                    EndDocPrinter(printer);
                }
            }
            finally {
                ClosePrinter(printer);
            }
        }
    }
}
