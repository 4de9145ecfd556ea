using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Config;

namespace SageConnector.Common.Services;

/// <summary>
/// The connector's access to one company in the accounting package: the SDO engine for the login
/// and the writes, the ODBC DSN that SageOdbcDsn names for the reads.
/// </summary>
public partial class SageSdoService : ISageService
{
    /// <summary>The engine versions tried after the configured one, newest first.</summary>
    private static readonly int[] EngineVersions = Enumerable.Range(26, 15).Reverse().ToArray();

    /// <summary>The objects whose fields DumpFieldMap lists when the engine names none itself.</summary>
    private static readonly string[] KnownObjects =
        { "SalesRecord", "PurchaseRecord", "StockRecord", "NominalRecord", "HeaderData", "SetupData" };

    private static readonly ConcurrentDictionary<string, Type?> EngineTypes = new(StringComparer.OrdinalIgnoreCase);

    private readonly ConnectorConfig _config;
    private readonly ILogger<SageSdoService>? _logger;
    private readonly object _sdoLock = new();
    private dynamic? _engine;
    private dynamic? _workspace;
    private volatile bool _connected;
    private SdoFieldMap _fieldMap = new();
    private bool _disposed;

    public SageSdoService(ConnectorConfig config, ILogger<SageSdoService>? logger = null)
    {
        _config = config;
        _logger = logger;
    }

    public bool IsConnected => _connected;
    // Socket handlers call side by side; each caller's flow keeps the error of its own call.
    private readonly AsyncLocal<string?> _lastError = new();
    public string LastError { get => _lastError.Value ?? ""; private set => _lastError.Value = value; }
    public int ReferenceReadFailures { get; private set; }

    /// <summary>The kind of the last failed login (see ClassifyLoginFailure), null after a good one.</summary>
    public string? LastConnectFailureKind { get; private set; }

    /// <summary>The user the session logged in as, upper-cased as the engine takes it.</summary>
    public string? ConnectedAsUser { get; private set; }

    /// <summary>True when the configured user was in use and SageFallbackUsername logged in instead.</summary>
    public bool ConnectedOnFallback { get; private set; }

    public string? CompanyName { get; private set; }

    /// <summary>True when the engine found is another version than SageVersion, which is then updated.</summary>
    public bool VersionChanged { get; private set; }

    public string? EngineProgId { get; private set; }

    /// <summary>Set while the engine is being created, so a creation that hangs can be reported.</summary>
    public DateTime? EngineCreateStartedUtc { get; private set; }

    public SdoSessionHealth SessionHealth { get; } = new();

    /// <summary>
    /// The engine type for a ProgID: COM's registration where there is one, else a type marked with
    /// that [ProgId] in an assembly in the program's folder. Null when neither has it.
    /// </summary>
    public static Type? EngineTypeFromProgId(string progId)
    {
        return EngineTypes.GetOrAdd(progId, id =>
        {
            try
            {
                var com = Type.GetTypeFromProgID(id, false);
                if (com != null) return com;
            }
            catch (Exception)
            {
                // Mono throws here rather than answering null; the program's folder is tried next.
            }

            foreach (var dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var assembly = Assembly.LoadFrom(dll);
                    var match = assembly.GetExportedTypes().FirstOrDefault(t =>
                        string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, id, StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match;
                }
                catch (Exception)
                {
                    // Native libraries and assemblies that do not load are not engines.
                }
            }
            return null;
        });
    }

    public bool Connect()
    {
        lock (_sdoLock)
        {
            if (_connected) return true;
            LastError = "";
            LastConnectFailureKind = null;

            if (_engine == null && !CreateEngine()) return false;

            var users = new List<string> { _config.SageUsername };
            if (!string.IsNullOrWhiteSpace(_config.SageFallbackUsername))
                users.Add(_config.SageFallbackUsername!);

            for (int i = 0; i < users.Count; i++)
            {
                var user = (string.IsNullOrWhiteSpace(users[i]) ? "MANAGER" : users[i]).ToUpperInvariant();
                var started = DateTime.UtcNow;
                var login = SageCallGuard.RunAsync<object>(() =>
                {
                    dynamic ws = _engine!.Workspaces.Add("SageConnector" + Environment.ProcessId);
                    ws.Connect(_config.SageDataPath, user, _config.SagePassword ?? "", "");
                    return ws;
                }, SageCallGuard.LoginHangAfter, "login").GetAwaiter().GetResult();

                if (login.Outcome == SageCallOutcome.Completed)
                {
                    _workspace = login.Value;
                    _connected = true;
                    ConnectedAsUser = user;
                    ConnectedOnFallback = i > 0;
                    CompanyName = ReadCompanyName();
                    _logger?.LogInformation("Connected to Sage company {Company} as {User} via {ProgId}",
                        CompanyName, user, EngineProgId);
                    return true;
                }

                if (login.TimedOut)
                {
                    SessionHealth.RecordHung("login", started);
                    LastError = $"Sage login did not return within {SageCallGuard.LoginHangAfter.TotalMinutes:0} min";
                    LastConnectFailureKind = "sdo_session";
                    return false;
                }

                LastError = Reason(login.Error!);
                LastConnectFailureKind = ClassifyLoginFailure(LastError);
                _logger?.LogWarning("Sage login as {User} failed: {Error}", user, LastError);
                // Only a login held elsewhere moves on to the fallback user.
                if (LastConnectFailureKind != "login_in_use") return false;
            }
            return false;
        }
    }

    private bool CreateEngine()
    {
        var versions = new List<int>();
        if (_config.SageVersion > 0) versions.Add(_config.SageVersion);
        versions.AddRange(EngineVersions.Where(v => v != _config.SageVersion));

        foreach (var version in versions)
        {
            var progId = $"SDOEngine.{version}";
            var type = EngineTypeFromProgId(progId);
            if (type == null) continue;

            EngineProgId = progId;
            EngineCreateStartedUtc = DateTime.UtcNow;
            try
            {
                var created = SageCallGuard.RunAsync(() => Activator.CreateInstance(type)!,
                    SageCallGuard.EngineCreateTimeout, "create " + progId).GetAwaiter().GetResult();
                if (created.TimedOut)
                {
                    LastError = $"Creating {progId} did not return within {SageCallGuard.EngineCreateTimeout.TotalSeconds:0} s";
                    LastConnectFailureKind = "sdo_session";
                    return false;
                }
                if (created.Outcome == SageCallOutcome.Faulted)
                {
                    LastError = $"Could not create {progId}: {Reason(created.Error!)}";
                    LastConnectFailureKind = ClassifyLoginFailure(LastError);
                    return false;
                }
                _engine = created.Value;
            }
            finally
            {
                EngineCreateStartedUtc = null;
            }

            if (version != _config.SageVersion)
            {
                _logger?.LogInformation("Sage engine is v{Version}, not the configured v{Configured}", version, _config.SageVersion);
                _config.SageVersion = version;
                VersionChanged = true;
            }
            return true;
        }

        LastError = "No Sage SDO engine is registered (SDOEngine.26 to SDOEngine.40)";
        LastConnectFailureKind = "engine_missing";
        return false;
    }

    private string? ReadCompanyName()
    {
        try
        {
            dynamic setup = _workspace!.CreateObject("SetupData");
            setup.MoveFirst();
            return Convert.ToString(setup.Fields.Item("COMPANY_NAME").Value)?.Trim();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("Company name not read: {Error}", Reason(ex));
            return null;
        }
    }

    public void Disconnect()
    {
        lock (_sdoLock)
        {
            if (_workspace != null)
            {
                try { _workspace.Disconnect(); }
                catch (Exception ex) { _logger?.LogDebug("Sage disconnect: {Error}", Reason(ex)); }
            }
            _workspace = null;
            _connected = false;
        }
    }

    /// <summary>Connects when not connected, then checks that the session still answers.</summary>
    public bool TestConnection()
    {
        if (!Connect()) return false;
        if (Probe()) return true;
        // A session that no longer answers is dropped and logged in afresh once.
        Disconnect();
        return Connect() && Probe();
    }

    /// <summary>The liveness probe: counts the stock records through the session.</summary>
    public bool Probe()
    {
        try
        {
            var count = Sdo(ws => (int)ws.CreateObject("StockRecord").Count, "probe");
            SessionHealth.RecordProbe(true);
            return count >= 0;
        }
        catch (Exception ex)
        {
            LastError = Reason(ex);
            SessionHealth.RecordProbe(false);
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Disconnect();
        _engine = null;
    }

    /// <summary>
    /// The kind of a failed login, from the engine's error text: login_in_use, exclusive_mode,
    /// bad_login, data_path, not_connected or other.
    /// </summary>
    public static string ClassifyLoginFailure(string? error)
    {
        var e = error ?? "";
        if (e.Contains("already in use", StringComparison.OrdinalIgnoreCase)
            || e.Contains("being used by another", StringComparison.OrdinalIgnoreCase)) return "login_in_use";
        if (e.Contains("exclusive", StringComparison.OrdinalIgnoreCase)) return "exclusive_mode";
        if (e.Contains("username or password", StringComparison.OrdinalIgnoreCase)
            || e.Contains("invalid user", StringComparison.OrdinalIgnoreCase)) return "bad_login";
        if (e.Contains("data path", StringComparison.OrdinalIgnoreCase)) return "data_path";
        if (e.Contains("not connected", StringComparison.OrdinalIgnoreCase)) return "not_connected";
        return "other";
    }

    /// <summary>Every object the engine offers, with its field names, for the field map.</summary>
    public Dictionary<string, List<string>> DumpFieldMap()
    {
        return Sdo(ws =>
        {
            var map = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            IEnumerable<string> names;
            try { names = ((IEnumerable<object>)ws.ObjectNames).Select(o => o.ToString()!).ToList(); }
            catch (Exception) { names = KnownObjects; }
            foreach (var name in names)
            {
                try
                {
                    dynamic fields = ws.CreateObject(name).Fields;
                    var list = new List<string>();
                    for (int i = 1; i <= (int)fields.Count; i++)
                        list.Add((string)fields.Item(i).Name);
                    map[name] = list;
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Object {Object} not listed: {Error}", name, Reason(ex));
                }
            }
            return map;
        }, "dump field map");
    }

    public void SetFieldMap(SdoFieldMap map) => _fieldMap = map ?? new SdoFieldMap();

    /// <summary>
    /// Reports how the DSN takes the ODBC date and timestamp escapes that the sentinel and the
    /// reads use, on the audit header's DATE column.
    /// </summary>
    public string TestOdbcDateLiteral()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"DSN {_config.SageOdbcDsn}, data path {_config.SageDataPath}");
        var probes = new[]
        {
            ("no filter", "SELECT COUNT(*) AS cnt, MIN(DATE) AS lo, MAX(DATE) AS hi FROM AUDIT_HEADER"),
            ("{d} literal", "SELECT COUNT(*) AS cnt, MIN(DATE) AS lo, MAX(DATE) AS hi FROM AUDIT_HEADER WHERE DATE >= {d '2000-01-01'}"),
            ("{ts} literal", "SELECT COUNT(*) AS cnt, MIN(DATE) AS lo, MAX(DATE) AS hi FROM AUDIT_HEADER WHERE RECORD_MODIFY_DATE >= {ts '2000-01-01 00:00:00'}"),
            ("? parameter", "SELECT COUNT(*) AS cnt, MIN(DATE) AS lo, MAX(DATE) AS hi FROM AUDIT_HEADER WHERE DATE >= ?"),
        };
        try
        {
            using var gate = OdbcGate.Enter();
            using var conn = OpenOdbc();
            foreach (var (label, sql) in probes)
            {
                try
                {
                    using var cmd = new OdbcCommand(sql, conn);
                    if (sql.Contains('?')) cmd.Parameters.Add("@from", OdbcType.DateTime).Value = new DateTime(2000, 1, 1);
                    using var reader = cmd.ExecuteReader();
                    reader.Read();
                    var lo = reader["lo"];
                    sb.AppendLine($"{label,-14}: {reader["cnt"]} rows, {lo} .. {reader["hi"]} (returned as {(lo is DBNull ? "null" : lo.GetType().Name)})");
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"{label,-14}: FAILED {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            sb.AppendLine($"ODBC connection FAILED: {ex.Message}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>The DSN connection the reads use, in the same form as the sentinel's.</summary>
    private OdbcConnection OpenOdbc()
    {
        var conn = new OdbcConnection(
            $"DSN={_config.SageOdbcDsn};Dir={_config.SageDataPath};Uid={_config.SageUsername};Pwd={_config.SagePassword};");
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Runs one read over the DSN, one reader at a time through OdbcGate, mapping each row. Values
    /// go in as ODBC parameters (?), in order.
    /// </summary>
    private List<T> Read<T>(string sql, Func<OdbcDataReader, T> map, params object?[] args)
    {
        using var gate = OdbcGate.Enter();
        using var conn = OpenOdbc();
        using var cmd = new OdbcCommand(sql, conn);
        foreach (var arg in args)
            cmd.Parameters.Add(new OdbcParameter { Value = arg ?? DBNull.Value });
        using var reader = cmd.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
            rows.Add(map(reader));
        return rows;
    }

    /// <summary>
    /// A reference-table read: one that throws counts in ReferenceReadFailures, leaves its reason
    /// in LastError and gives an empty list, so the caller can tell a failure from an empty table.
    /// </summary>
    private List<T> ReadReference<T>(string what, string sql, Func<OdbcDataReader, T> map, params object?[] args)
    {
        try
        {
            return Read(sql, map, args);
        }
        catch (Exception ex)
        {
            ReferenceReadFailures++;
            LastError = $"Reading {what} failed: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            return new List<T>();
        }
    }

    /// <summary>
    /// Runs one call on the session, bounded by SageCallGuard.SdoCallTimeout. A call that hangs
    /// is recorded in SessionHealth and reported as a TimeoutException.
    /// </summary>
    private T Sdo<T>(Func<dynamic, T> call, string step)
    {
        if (!_connected && !Connect()) throw new InvalidOperationException("Not connected to Sage: " + LastError);
        var started = DateTime.UtcNow;
        var result = SageCallGuard.RunAsync(() => { lock (_sdoLock) return call(_workspace!); },
            SageCallGuard.SdoCallTimeout, step).GetAwaiter().GetResult();
        if (result.TimedOut)
        {
            SessionHealth.RecordHung(step, started);
            throw new TimeoutException($"Sage call hung during {step}");
        }
        if (result.Outcome == SageCallOutcome.Faulted)
        {
            SessionHealth.RecordFailure(step == "probe");
            throw new InvalidOperationException(Reason(result.Error!), result.Error);
        }
        SessionHealth.RecordSuccess();
        return result.Value!;
    }

    /// <summary>The engine's own message, unwrapped from reflection and late-binding wrappers.</summary>
    private static string Reason(Exception ex)
    {
        while (ex is TargetInvocationException or AggregateException && ex.InnerException != null)
            ex = ex.InnerException!;
        return ex.Message;
    }
}
