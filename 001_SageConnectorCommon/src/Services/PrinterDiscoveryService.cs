using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>Finds label printers on the local network and reads their identity.</summary>
public class PrinterDiscoveryService {
    private readonly ConnectorConfig _config;
    private readonly ILogger<PrinterDiscoveryService>? _logger;

    public PrinterDiscoveryService(ConnectorConfig config, ILogger<PrinterDiscoveryService>? logger) {
        _config = config;
        _logger = logger;
    }

    public Task<List<DiscoveredPrinter>> DiscoverPrintersAsync(CancellationToken ct)
        => throw new NotImplementedException("PrinterDiscoveryService");

    public Task EnrichPrinterDetailsAsync(DiscoveredPrinter printer, CancellationToken ct)
        => throw new NotImplementedException("PrinterDiscoveryService");

    public string? ResolveMacAddress(string ip)
        => throw new NotImplementedException("PrinterDiscoveryService");
}
