using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>Finds label printers on the local network and reads their identity.</summary>
public class PrinterDiscoveryService {
    private readonly ConnectorConfig _config;
    private readonly ILogger<PrinterDiscoveryService>? _logger;

    /// <summary>The most addresses one scan probes; a wider setting is cut here.</summary>
    public const int MaxHosts = 4096;
    /// <summary>Connects in flight at once.</summary>
    private const int ParallelProbes = 64;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    private static readonly Regex MacPattern = new(@"^([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}$");

    public PrinterDiscoveryService(ConnectorConfig config, ILogger<PrinterDiscoveryService>? logger) {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// The label printers that answer on a raw print port in the hosts to scan, in address order,
    /// each with the model its ~HI reply names and the MAC the ARP table holds for it. A device
    /// that takes the connection but does not answer ~HI as a ZPL printer (an office printer on
    /// the same port) is left out.
    /// </summary>
    public async Task<List<DiscoveredPrinter>> DiscoverPrintersAsync(CancellationToken ct) {
        var open = await FindOpenPortsAsync(ct);
        var found = new ConcurrentBag<DiscoveredPrinter>();
        await Parallel.ForEachAsync(open, new ParallelOptions { MaxDegreeOfParallelism = ParallelProbes, CancellationToken = ct },
            async (endpoint, token) => {
                var printer = await IdentifyAsync(endpoint.Host, endpoint.Port, token);
                if (printer != null) found.Add(printer);
            });
        var printers = found.OrderBy(p => AddressOrder(p.IpAddress)).ThenBy(p => p.Port).ToList();
        // The connects above filled the ARP table for every host that answered.
        foreach (var printer in printers) printer.MacAddress = ResolveMacAddress(printer.IpAddress);
        _logger?.LogInformation("Printer discovery: {Count} label printer(s) answered, of {Open} open print port(s)",
            printers.Count, open.Count);
        return printers;
    }

    /// <summary>
    /// Reads the printer's identity (model, firmware, resolution) with the same ~HI, ~HS and SGD
    /// reads as the printer's status, and its MAC when discovery had none. A printer that does
    /// not answer keeps what discovery found.
    /// </summary>
    public async Task EnrichPrinterDetailsAsync(DiscoveredPrinter printer, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var reader = new PrinterService(new ConnectorConfig { PrinterIp = printer.IpAddress, PrinterPort = printer.Port }, _logger);
        var status = await reader.QueryPrinterStatusAsync();
        if (status.Online && !status.Busy) {
            printer.ModelName = string.IsNullOrEmpty(status.ModelName) ? printer.ModelName : status.ModelName;
            printer.Firmware = string.IsNullOrEmpty(status.Firmware) ? printer.Firmware : status.Firmware;
            if (status.Dpi > 0) printer.Dpi = status.Dpi;
        }
        else {
            _logger?.LogWarning("Could not read the details of printer {Ip}:{Port}: {Error}",
                printer.IpAddress, printer.Port, status.ErrorMessage ?? "no answer");
        }
        if (string.IsNullOrEmpty(printer.MacAddress)) printer.MacAddress = ResolveMacAddress(printer.IpAddress);
    }

    /// <summary>
    /// The MAC address the ARP table holds for <paramref name="ip"/> ("aa:bb:cc:dd:ee:ff"), from
    /// /proc/net/arp, or from `arp -a` on Windows. Null when the table has no complete entry for
    /// it: a host behind a router, one not talked to lately, or this machine's own addresses.
    /// </summary>
    public string? ResolveMacAddress(string ip) {
        if (string.IsNullOrWhiteSpace(ip)) return null;
        try {
            if (OperatingSystem.IsWindows()) return ParseArpTable(RunArp(ip.Trim()), ip.Trim());
            const string procArp = "/proc/net/arp";
            return File.Exists(procArp) ? ParseArpTable(File.ReadAllText(procArp), ip.Trim()) : null;
        }
        catch (Exception ex) {
            _logger?.LogDebug(ex, "Could not read the ARP table for {Ip}", ip);
            return null;
        }
    }

    /// <summary>
    /// Every host and raw print port in the scan that takes a TCP connection, in address order.
    /// Bounded: at most <see cref="MaxHosts"/> hosts, 64 connects at once, half a second each.
    /// </summary>
    public async Task<List<(string Host, int Port)>> FindOpenPortsAsync(CancellationToken ct) {
        var hosts = HostsToScan();
        var ports = ParsePorts(_config.PrinterDiscoveryPorts);
        _logger?.LogInformation("Printer discovery: probing {Hosts} host(s) on port(s) {Ports}", hosts.Count, string.Join(",", ports));
        var open = new ConcurrentBag<(string Host, int Port)>();
        var targets = hosts.SelectMany(h => ports.Select(p => (Host: h, Port: p)));
        await Parallel.ForEachAsync(targets, new ParallelOptions { MaxDegreeOfParallelism = ParallelProbes, CancellationToken = ct },
            async (target, token) => {
                if (await AcceptsAsync(target.Host, target.Port, token)) open.Add(target);
            });
        return open.OrderBy(e => AddressOrder(e.Host)).ThenBy(e => e.Port).ToList();
    }

    /// <summary>The setting's hosts, or a /24 around each of this machine's own IPv4 addresses.</summary>
    private List<string> HostsToScan() {
        var hosts = string.IsNullOrWhiteSpace(_config.PrinterDiscoveryHosts)
            ? OwnSubnets()
            : ParseHosts(_config.PrinterDiscoveryHosts);
        if (hosts.Count == 0 && !string.IsNullOrWhiteSpace(_config.PrinterDiscoveryHosts)) {
            _logger?.LogWarning("PrinterDiscoveryHosts '{Hosts}' names no IPv4 address or range; nothing is scanned",
                _config.PrinterDiscoveryHosts);
        }
        if (hosts.Count >= MaxHosts) {
            _logger?.LogWarning("Printer discovery scans only the first {Max} addresses", MaxHosts);
        }
        return hosts;
    }

    private static List<string> OwnSubnets() {
        var hosts = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()) {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses) {
                var address = unicast.Address;
                if (address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(address)) continue;
                var b = address.GetAddressBytes();
                // Link-local addresses (169.254/16) have no printers set up on them.
                if (b[0] == 169 && b[1] == 254) continue;
                for (var last = 1; last < 255; last++) {
                    if (last != b[3]) hosts.Add($"{b[0]}.{b[1]}.{b[2]}.{last}");
                }
            }
        }
        return hosts.Distinct().Take(MaxHosts).ToList();
    }

    /// <summary>
    /// The addresses a PrinterDiscoveryHosts value names, in its order and without repeats: each
    /// comma-separated entry is an IPv4 address or a range "a.b.c.d/nn", whose network and
    /// broadcast addresses are left out (except in /31 and /32). Entries that are neither are
    /// skipped; the list stops at <see cref="MaxHosts"/>.
    /// </summary>
    public static List<string> ParseHosts(string? setting) {
        var hosts = new List<string>();
        foreach (var raw in (setting ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
            var entry = raw.Trim();
            var slash = entry.IndexOf('/');
            var addressText = slash < 0 ? entry : entry[..slash];
            if (!IPAddress.TryParse(addressText, out var address) || address.AddressFamily != AddressFamily.InterNetwork) continue;
            if (slash < 0) {
                hosts.Add(address.ToString());
                continue;
            }
            if (!int.TryParse(entry[(slash + 1)..], out var prefix) || prefix < 0 || prefix > 32) continue;
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            var first = AddressOrder(address.ToString()) & mask;
            var last = first | ~mask;
            if (prefix < 31) {
                first++;
                last--;
            }
            for (var n = (ulong)first; n <= last && hosts.Count < MaxHosts; n++) {
                hosts.Add(new IPAddress(new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }).ToString());
            }
        }
        return hosts.Distinct().Take(MaxHosts).ToList();
    }

    /// <summary>The ports a PrinterDiscoveryPorts value names; 9100 when it names none.</summary>
    public static List<int> ParsePorts(string? setting) {
        var ports = (setting ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(p.Trim(), out var n) ? n : 0)
            .Where(n => n > 0 && n <= 65535)
            .Distinct()
            .ToList();
        return ports.Count > 0 ? ports : new List<int> { 9100 };
    }

    /// <summary>
    /// The MAC in an ARP listing for <paramref name="ip"/>, lower case with colons. Reads both the
    /// Linux table (/proc/net/arp: "10.0.0.7 0x1 0x2 00:07:4d:aa:bb:cc * eth0") and Windows'
    /// `arp -a` ("  10.0.0.7   00-07-4d-aa-bb-cc   dynamic"). An incomplete entry (all zeros) or a
    /// broadcast one (all ff) reads as unknown.
    /// </summary>
    public static string? ParseArpTable(string table, string ip) {
        foreach (var line in (table ?? "").Split('\n')) {
            var fields = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || fields[0] != ip) continue;
            var mac = fields.Skip(1).FirstOrDefault(f => MacPattern.IsMatch(f));
            if (mac == null) continue;
            mac = mac.Replace('-', ':').ToLowerInvariant();
            if (mac == "00:00:00:00:00:00" || mac == "ff:ff:ff:ff:ff:ff") continue;
            return mac;
        }
        return null;
    }

    private static string RunArp(string ip) {
        var psi = new ProcessStartInfo("arp") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        psi.ArgumentList.Add("-a");
        psi.ArgumentList.Add(ip);
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(5000)) {
            try { process.Kill(); } catch (InvalidOperationException) { }
            return "";
        }
        return output.Result;
    }

    private static async Task<bool> AcceptsAsync(string host, int port, CancellationToken ct) {
        using var client = new TcpClient();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(ConnectTimeout);
        try {
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            return false;
        }
        catch (SocketException) {
            return false;
        }
    }

    /// <summary>
    /// Asks an open port for ~HI, holding the printer's one session, and returns the printer when
    /// the reply is a framed ZPL host identification. A printer this process is busy with counts
    /// as found, without its model.
    /// </summary>
    private async Task<DiscoveredPrinter?> IdentifyAsync(string host, int port, CancellationToken ct) {
        try {
            return await PrinterGate.RunAsync(host, port, () => ProbeHostIdentificationAsync(host, port, ct), _logger,
                "discovery probe", TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException) {
            return new DiscoveredPrinter { IpAddress = host, Port = port };
        }
    }

    private async Task<DiscoveredPrinter?> ProbeHostIdentificationAsync(string host, int port, CancellationToken ct) {
        try {
            using var client = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ReplyTimeout);
            await client.ConnectAsync(host, port, cts.Token);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("~HI\r\n"), cts.Token);
            var reply = new StringBuilder();
            var buffer = new byte[1024];
            // The reply is complete at its ETX; the 2 s window covers the connect and the whole read.
            while (!reply.ToString().Contains('\u0003')) {
                int n;
                try { n = await stream.ReadAsync(buffer, cts.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { break; }
                if (n <= 0) break;
                reply.Append(Encoding.ASCII.GetString(buffer, 0, n));
                if (reply.Length > 4000) break;
            }
            var text = reply.ToString();
            if (!text.Contains('\u0002') || !text.Contains('\u0003')) {
                _logger?.LogDebug("{Host}:{Port} takes connections but did not answer ~HI as a label printer", host, port);
                return null;
            }
            var identity = new PrinterStatus();
            PrinterService.ParseHostIdentification(text.Trim(), identity);
            return new DiscoveredPrinter { IpAddress = host, Port = port, ModelName = identity.ModelName, Firmware = identity.Firmware };
        }
        catch (Exception ex) when (ex is SocketException or IOException || (ex is OperationCanceledException && !ct.IsCancellationRequested)) {
            _logger?.LogDebug("{Host}:{Port} did not answer ~HI: {Message}", host, port, ex.Message);
            return null;
        }
    }

    /// <summary>An IPv4 address as a number, for ordering; 0 for anything else.</summary>
    private static uint AddressOrder(string ip) {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork) return 0;
        var b = address.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }
}
