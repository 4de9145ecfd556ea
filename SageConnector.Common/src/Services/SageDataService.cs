using System.Data.Odbc;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;

namespace SageConnector.Common.Services;

/// <summary>
/// The config form's "Test Connection": opens the ODBC DSN the settings name, as the reads do,
/// and counts the stock records to show the DSN reaches a company.
/// </summary>
public class SageDataService : IDisposable
{
    private readonly ConnectorConfig _config;
    private readonly ILogger? _logger;
    private OdbcConnection? _connection;

    public SageDataService(ConnectorConfig config, ILogger? logger)
    {
        _config = config;
        _logger = logger;
    }

    public string? LastError { get; private set; }

    /// <summary>
    /// True when the DSN opens and answers; otherwise false with LastError. A good connection
    /// stays open until Dispose.
    /// </summary>
    public bool TestConnection()
    {
        LastError = null;
        if (string.IsNullOrWhiteSpace(_config.SageOdbcDsn))
        {
            LastError = "No ODBC DSN configured. Set OdbcDsn in config.ini";
            return false;
        }

        try
        {
            _connection?.Dispose();
            // The same connection string form as the reads and the sentinel.
            _connection = new OdbcConnection(
                $"DSN={_config.SageOdbcDsn};Dir={_config.SageDataPath};Uid={_config.SageUsername};Pwd={_config.SagePassword};");
            _connection.Open();
            using var cmd = new OdbcCommand("SELECT COUNT(*) FROM STOCK", _connection);
            var count = Convert.ToInt32(cmd.ExecuteScalar());
            _logger?.LogInformation("ODBC test through {Dsn}: {Count} stock records", _config.SageOdbcDsn, count);
            return true;
        }
        catch (Exception ex)
        {
            // Only the first line of the driver message, as the tray's ODBC test prints it.
            LastError = $"ODBC connection through DSN {_config.SageOdbcDsn} failed: {ex.Message.Split('\n')[0].Trim()}";
            _logger?.LogWarning("{Error}", LastError);
            _connection?.Dispose();
            _connection = null;
            return false;
        }
    }

    public void Dispose()
    {
        _connection?.Dispose();
        _connection = null;
    }
}
