using Microsoft.Extensions.Logging;
using SageConnector.Common.Auth;
using SageConnector.Common.Config;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

/// <summary>Prints documents (delivery notes, invoices) that the backend sends, on office printers.</summary>
public class DocumentPrintService {
    private readonly ConnectorConfig _config;
    private readonly CertificateAuth _auth;
    private readonly PrinterDiscoveryService _discovery;
    private readonly ILogger<DocumentPrintService>? _logger;

    public DocumentPrintService(ConnectorConfig config, CertificateAuth auth, PrinterDiscoveryService discovery,
        ILogger<DocumentPrintService>? logger) {
        _config = config;
        _auth = auth;
        _discovery = discovery;
        _logger = logger;
    }

    public Task<PrintDocumentResult> PrintAsync(PrintDocumentRequest request, CancellationToken ct)
        => throw new NotImplementedException("DocumentPrintService");

    public List<WindowsPrintQueue> ListWindowsQueues()
        => throw new NotImplementedException("DocumentPrintService");

    public Task<List<NetworkPrintDevice>> DiscoverNetworkDevicesAsync(CancellationToken ct)
        => throw new NotImplementedException("DocumentPrintService");
}
