/*
 * Drives the running service's printing jobs through `_svc.Emit`, then waits for the matching
 * result event and checks both the reply and what the test printer received or stored under
 * `ZebraData`. Label, document, discovery and printer-list requests each go through the service.
 * The `PrintQueue_` tests build their own `PrinterService` through `Queue` and watch its events in
 * a locked log, because the handlers run on the queue's thread. The paper-out test turns the
 * shared printer's state back off in a `finally` block, so the other tests in the collection find
 * it ready. `PrinterDiscoveryRuleTests` calls the discovery parsers directly on fixed text.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using SageConnector.Common.Config;
using SageConnector.Common.Models;
using SageConnector.Common.Services;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The running service's printing jobs, against the label printer stand-in (stubs/zebra).</summary>
[Collection("Running service")]
public class PrintingTests
{
    private readonly RunningService _svc;

    public PrintingTests(RunningService svc) => _svc = svc;

    private JsonNode ResultFor(string evt, string jobId)
    {
        // Waits until the event has arrived and then takes the last match, so a job id reused by
        // an earlier run still resolves to the newest result.
        RunningService.WaitFor(() => _svc.Events(evt).Any(r => (string?)r["jobId"] == jobId), evt + " for " + jobId);
        return _svc.Events(evt).Last(r => (string?)r["jobId"] == jobId);
    }

    /// <summary>
    /// Scans every stored label file for the text, so it is true if any label the printer has kept
    /// contains it.
    /// </summary>
    private bool Printed(string text) =>
        Directory.GetFiles(Path.Combine(_svc.ZebraData, "labels")).Any(f => File.ReadAllText(f).Contains(text));

    [Fact]
    public void PrintLabel_IsPrintedAndConfirmed()
    {
        _svc.Emit("print_label", new { stockItemId = 41, zpl = "^XA^FO50,50^FDWIDGET-41^FS^XZ", stockCode = "WIDGET", jobId = "label-41" });

        // `labelsPrinted` of 1 and the `WIDGET-41` text in a stored label together show that
        // exactly this ZPL reached the printer.
        var result = ResultFor("print_result", "label-41");
        Assert.True((bool)result["success"]!, result.ToJsonString());
        Assert.Equal(1, (int)result["labelsPrinted"]!);
        Assert.True(Printed("WIDGET-41"));
    }

    [Fact]
    public void PrintLabel_OnAPaperOutPrinter_WaitsAndIsNotPrintedWhenCancelled()
    {
        _svc.Zebra("paper_out on", "paperOut", true);
        try
        {
            _svc.Emit("print_label", new { stockItemId = 42, zpl = "^XA^FDWIDGET-42^FS^XZ", jobId = "label-42" });
            // Cancelling only once the job reports state waiting with reason paper_out makes the
            // test cover a cancel during the wait, not a cancel before the job started.
            RunningService.WaitFor(() => _svc.Events("print_progress").Any(p => (string?)p["jobId"] == "label-42"
                && (string?)p["state"] == "waiting" && (string?)p["reason"] == "paper_out"), "the wait on paper");

            _svc.Emit("cancel_print", null);
            var result = ResultFor("print_result", "label-42");
            Assert.False((bool)result["success"]!);
            Assert.Equal("buffer_cleared", (string?)result["errorCode"]);
            // The printer must have received ~JA in its command log, and no stored label may
            // contain WIDGET-42, so the buffer was cleared rather than printed later.
            Assert.Contains("~JA", _svc.ZebraState()["commands"]!.AsArray().Select(c => (string?)c));
            Assert.False(Printed("WIDGET-42"));
        }
        finally
        {
            _svc.Zebra("paper_out off", "paperOut", false);
        }
    }

    [Fact]
    public void DiscoverPrinters_FindsThePrinterAndReadsItsDetails()
    {
        _svc.Emit("discover_printers", null);
        // With nothing to tie a discovery result to this request, the test takes the latest result
        // once any has arrived.
        RunningService.WaitFor(() => _svc.Events("discovery_result").Count > 0, "discovery_result");

        var printer = Assert.Single(_svc.Events("discovery_result").Last()["printers"]!.AsArray())!;
        Assert.Equal("127.0.0.1", (string?)printer["ipAddress"]);
        // Only the printer's own loopback port is expected, as a single entry; any second device
        // found here fails `Assert.Single`.
        Assert.Equal(_svc.ZebraPort, (int)printer["port"]!);
        Assert.Equal("ZT410-203dpi", (string?)printer["modelName"]);
        Assert.Equal(203, (int)printer["dpi"]!);
        Assert.Null((string?)printer["macAddress"]); // loopback has no ARP entry
    }

    /// <summary>
    /// Stores a document on the service's admin endpoint under `printRef` as base64, for a later
    /// print_document to fetch; `.Result` blocks, and a non-success status throws.
    /// </summary>
    private void PostDocument(string printRef, byte[] bytes) =>
        _svc.Admin.PostAsJsonAsync("admin/print-document", new { printRef, data = Convert.ToBase64String(bytes) }).Result.EnsureSuccessStatusCode();

    [Fact]
    public void PrintDocument_FetchesEachPartAndSendsItToTheNetworkPrinter()
    {
        var partA = Encoding.ASCII.GetBytes("%PDF-1.4\n% delivery note 1001\n%%EOF\n");
        var partB = Encoding.ASCII.GetBytes("%PDF-1.4\n% invoice 1001\n%%EOF\n");
        PostDocument("DN-1001-A", partA);
        PostDocument("DN-1001-B", partB);

        _svc.Emit("print_document", new
        {
            printRef = "DN-1001", jobId = "doc-1", deliveryNumber = "1001", paperworkType = "delivery_note",
            target = new { mode = "tcp", host = "127.0.0.1", port = _svc.ZebraPort },
            parts = new object[] { "DN-1001-A", new { printRef = "DN-1001-B" } },
            sizeBytes = partA.Length + partB.Length,
        });

        var result = ResultFor("print_document_result", "doc-1");
        Assert.Equal("sent", (string?)result["status"]);
        Assert.Equal(2, (int)result["partsSpooled"]!);
        // `bytesSent` must equal the two parts' lengths added together, so nothing is added or
        // dropped; each part must also arrive byte for byte as a separate stored document.
        Assert.Equal(partA.Length + partB.Length, (long)result["bytesSent"]!);
        var documents = Directory.GetFiles(Path.Combine(_svc.ZebraData, "documents")).Select(File.ReadAllBytes).ToList();
        Assert.Contains(documents, d => d.SequenceEqual(partA));
        Assert.Contains(documents, d => d.SequenceEqual(partB));
    }

    [Fact]
    public void PrintDocument_FailsWithItsCode_OnAMissingDocumentAndOnAWindowsQueueHere()
    {
        PostDocument("DN-2002", Encoding.ASCII.GetBytes("%PDF-1.4\n%%EOF\n"));
        _svc.Emit("print_document", new { printRef = "NO-SUCH-DOC", jobId = "doc-2", target = new { mode = "tcp", host = "127.0.0.1", port = _svc.ZebraPort } });
        // DN-2002 exists, so doc-3 fails on its windows target, not on the fetch; the expected
        // spooler_unavailable with 0 parts spooled follows from that.
        _svc.Emit("print_document", new { printRef = "DN-2002", jobId = "doc-3", target = new { mode = "windows", queue = "Office" } });

        var missing = ResultFor("print_document_result", "doc-2");
        Assert.Equal("failed", (string?)missing["status"]);
        Assert.Equal("fetch_failed", (string?)missing["errorCode"]);
        Assert.Contains("404", (string?)missing["errorMessage"]);
        var queue = ResultFor("print_document_result", "doc-3");
        Assert.Equal("spooler_unavailable", (string?)queue["errorCode"]);
        Assert.Equal(0, (int)queue["partsSpooled"]!);
    }

    [Fact]
    public void ListPrinters_AnswersWithNoWindowsQueuesAndTheNetworkPrinter()
    {
        _svc.Emit("list_printers", new { requestId = "req-7" });
        RunningService.WaitFor(() => _svc.Events("printer_list").Any(l => (string?)l["requestId"] == "req-7"), "printer_list");

        var list = _svc.Events("printer_list").Last(l => (string?)l["requestId"] == "req-7");
        // No windows queues are expected here, and only the loopback printer is expected as a
        // network device.
        Assert.Empty(list["windowsQueues"]!.AsArray());
        var device = Assert.Single(list["networkDevices"]!.AsArray())!;
        Assert.Equal("127.0.0.1", (string?)device["ipAddress"]);
        Assert.Equal(_svc.ZebraPort, (int)device["port"]!);
        Assert.False(string.IsNullOrEmpty((string?)device["name"]));
    }

    /// <summary>A confirmed-print queue of the test's own on the printer stand-in (or the port given), its events logged.</summary>
    private PrinterService Queue(List<string> log, int? port = null)
    {
        // Builds a separate `PrinterService` aimed at loopback, so these tests control its Start
        // and Stop without touching the running service's own queue.
        var printer = new PrinterService(new ConnectorConfig { PrinterEnabled = true, PrinterIp = "127.0.0.1", PrinterPort = port ?? _svc.ZebraPort });
        // Logs "taken X" only when printing turns on, and "done jobId errorCode", with "printed"
        // in place of a null error code; the tests order and match on these strings.
        printer.PrintingStatusChanged += (_, e) => { if (e.Printing) lock (log) log.Add("taken " + e.StockCode); };
        printer.PrintCompleted += (_, r) => { lock (log) log.Add("done " + r.JobId + " " + (r.ErrorCode ?? "printed")); };
        return printer;
    }

    /// <summary>
    /// Uses the code as both `StockCode` and `JobId`, so the "taken" and "done" lines for one label
    /// carry the same name.
    /// </summary>
    private static PrintJob Label(string code) => new() { StockItemId = 1, StockCode = code, JobId = code, Zpl = $"^XA^FD{code}^FS^XZ" };

    /// <summary>
    /// Locks the same log the event handlers append to, because they run on the queue's thread
    /// while the test polls.
    /// </summary>
    private static bool Logged(List<string> log, string line) { lock (log) return log.Contains(line); }

    [Fact]
    public void PrintQueue_OutlivesAThrowingResultHandler_AndAfterStopAndStartTakesNoJobBeforeTheOneInHandIsDone()
    {
        var log = new List<string>();
        var printer = Queue(log);
        var thrown = false;
        // Throws only on the first completion, Q-1's; Q-2 then printing shows the worker kept
        // going after a handler exception.
        printer.PrintCompleted += (_, _) => { if (!thrown) { thrown = true; throw new InvalidOperationException("handler"); } };
        printer.Start();
        printer.EnqueuePrintJob(Label("Q-1"));
        printer.EnqueuePrintJob(Label("Q-2"));
        RunningService.WaitFor(() => Logged(log, "done Q-2 printed"), "Q-2 printed after Q-1's handler threw");

        printer.EnqueuePrintJob(Label("Q-3"));
        RunningService.WaitFor(() => Logged(log, "taken Q-3"), "Q-3 taken");
        // Stops and restarts at once while Q-3 is in hand; the final assertion requires "done Q-3
        // printed" to come before "taken Q-4" in the log.
        printer.Stop();
        printer.Start();
        printer.EnqueuePrintJob(Label("Q-4"));
        RunningService.WaitFor(() => Logged(log, "done Q-4 printed"), "Q-4 printed");
        printer.Stop();
        lock (log) Assert.True(log.IndexOf("done Q-3 printed") < log.IndexOf("taken Q-4"), string.Join(", ", log));
    }

    [Fact]
    public async Task PrintQueue_CancelAllWhileATakenJobWaitsForThePrinter_LeavesItUnprinted()
    {
        var log = new List<string>();
        var printer = Queue(log);
        printer.Start();
        var release = new TaskCompletionSource<bool>();
        // Holds the gate for this printer address until `release` completes, so G-1 can be taken
        // but must wait before it reaches the printer.
        var held = PrinterGate.RunAsync("127.0.0.1", _svc.ZebraPort, () => release.Task, null, "the test");
        printer.EnqueuePrintJob(Label("G-1"));
        RunningService.WaitFor(() => Logged(log, "taken G-1"), "G-1 taken");

        // The cancel starts before the gate is released, so it lands while G-1 is taken but not
        // yet sent.
        var cancel = printer.CancelAllJobsAsync();
        release.SetResult(true);
        await held;
        Assert.True((await cancel).Success);
        // Waits for either outcome, so a wrong result fails at the assertion below instead of
        // timing out here.
        RunningService.WaitFor(() => Logged(log, "done G-1 buffer_cleared") || Logged(log, "done G-1 printed"), "G-1's result");
        printer.Stop();
        Assert.Contains("done G-1 buffer_cleared", log);
    }

    [Fact]
    public void PrintQueue_ReadsAnRfidReadbackSplitAcrossReadsToTheEndOfItsLine()
    {
        const string idle = "\u0002030,0,0,1218,000,0,0,0,000,0,0,0\u0003\r\n\u0002000,0,0,0,1,4,0,0,00000000,0,000\u0003\r\n\u00021234,0\u0003\r\n";
        // Port 0 makes the OS pick a free port, read back from `LocalEndpoint` for the queue.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A printer that answers ~HS idle and reads an encoded tag back in two parts.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    var text = Encoding.ASCII.GetString(buffer, 0, n);
                    if (text.Contains("~HS")) await stream.WriteAsync(Encoding.ASCII.GetBytes(idle));
                    if (!text.Contains("^XZ")) continue;
                    // Sends the readback in two writes 300 ms apart, so the job's Epc 3034ABCD
                    // only appears once a reader joins both parts up to the line's CRLF.
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("RFV:3034"));
                    await Task.Delay(300);
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("ABCD,1\r\n"));
                }
            }
        });
        try
        {
            var log = new List<string>();
            var printer = Queue(log, ((IPEndPoint)listener.LocalEndpoint).Port);
            printer.Start();
            printer.EnqueuePrintJob(new PrintJob { StockItemId = 2, JobId = "R-1", Epc = "3034ABCD", Zpl = "^XA^RFW,H^FD3034ABCD^FS^HV1,,RFV:^XZ" });
            RunningService.WaitFor(() => log.Any(l => l.StartsWith("done R-1")), "R-1's result");
            printer.Stop();
            // If the queue stopped at the first part, the readback would not match the job's Epc,
            // and a different result line is expected.
            Assert.Contains("done R-1 printed", log);
        }
        finally
        {
            listener.Stop();
        }
    }
}

/// <summary>The rules printer discovery reads its settings and the ARP table by.</summary>
public class PrinterDiscoveryRuleTests
{
    [Fact]
    public void ArpTable_GivesOnlyACompleteEntry_FromLinuxAndWindowsListings()
    {
        const string linux = "IP address       HW type     Flags       HW address            Mask     Device\n"
            + "10.0.0.7         0x1         0x2         00:07:4D:AA:BB:CC     *        eth0\n"
            + "10.0.0.8         0x1         0x0         00:00:00:00:00:00     *        eth0\n";
        Assert.Equal("00:07:4d:aa:bb:cc", PrinterDiscoveryService.ParseArpTable(linux, "10.0.0.7"));
        Assert.Null(PrinterDiscoveryService.ParseArpTable(linux, "10.0.0.8"));
        Assert.Null(PrinterDiscoveryService.ParseArpTable(linux, "10.0.0.70"));

        const string windows = "\r\nInterface: 10.0.0.5 --- 0xb\r\n  Internet Address      Physical Address      Type\r\n"
            + "  10.0.0.7              00-07-4d-aa-bb-cc     dynamic\r\n";
        Assert.Equal("00:07:4d:aa:bb:cc", PrinterDiscoveryService.ParseArpTable(windows, "10.0.0.7"));
    }

    [Fact]
    public void DiscoverySettings_TakeAddressesAndRanges_WithoutNetworkOrBroadcast_AndBounded()
    {
        Assert.Equal(new[] { "127.0.0.1", "10.1.2.1", "10.1.2.2" },
            PrinterDiscoveryService.ParseHosts("127.0.0.1, 10.1.2.0/30, 127.0.0.1, printer.local"));
        // A /8 far exceeds the bound, so the result is cut to `MaxHosts` entries.
        Assert.Equal(PrinterDiscoveryService.MaxHosts, PrinterDiscoveryService.ParseHosts("10.0.0.0/8").Count);
        // The non-number x and the repeated 9100 are dropped, and an empty setting falls back to
        // port 9100 alone.
        Assert.Equal(new[] { 9100, 6101 }, PrinterDiscoveryService.ParsePorts("9100, 6101, x, 9100"));
        Assert.Equal(new[] { 9100 }, PrinterDiscoveryService.ParsePorts(""));
    }
}
