using System.Data.Odbc;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using SageConnector.Common.Config;

namespace SageConnector.Common.Services;

/// <summary>
/// Lightweight change detection for Sage 100 data.
/// Queries MAX(record_id) and COUNT(*) on key tables every sweep to detect
/// inserts, updates, and deletes without scanning full JSONL files.
/// Persists snapshots to disk so changes made while service is stopped are detected.
/// Zero Sage performance impact — just a few COUNT/MAX queries per sweep.
/// </summary>
public class SyncSentinel
{
    private readonly ILogger? _logger;
    private readonly ConnectorConfig _config;
    private readonly string _stateFilePath;

    private PersistentState _state = new();

    public SyncSentinel(ConnectorConfig config, ILogger? logger = null)
    {
        _config = config;
        _logger = logger;
        _stateFilePath = CompanyContext.StatePath("sentinel_state.json");
        LoadState();
    }

    /// <summary>
    /// A table the sentinel watches for a sync type. A sync type may watch more than one
    /// table; each extra table keeps its own snapshot under its own key.
    /// </summary>
    private record SentinelTarget(string SyncType, string TableName, string? IdColumn, string? ModifyDateColumn,
                                  /// <summary>Separate snapshot for a target that shares a sync type with another target.</summary>
                                  string? SnapshotKey = null,
                                  /// <summary>Whether a drop in the count is reported as a possible delete.</summary>
                                  bool CountDropIsDelete = true,
                                  /// <summary>WHERE restricting the COUNT and the MAX values.</summary>
                                  string? Where = null)
    {
        /// <summary>
        /// Extra targets for a sync type must set SnapshotKey, or they overwrite the main target's
        /// snapshot and pending drop.
        /// </summary>
        public string Key => SnapshotKey ?? SyncType;
    }

    /// <summary>
    /// The tables watched every sweep, with the sync type each one feeds.
    /// </summary>
    private static readonly SentinelTarget[] _targets =
    [
        new("transactions", "AUDIT_HEADER", "TRAN_NUMBER", "RECORD_MODIFY_DATE"),

        // Credit-note allocations. A count drop here is not treated as a delete.
        new("invoice_allocations", "AUDIT_USAGE", null, "RECORD_MODIFY_DATE", CountDropIsDelete: false,
            Where: "TYPE = 'SC'"),
        new("sales_orders", "SALES_ORDER", "ORDER_NUMBER", "RECORD_MODIFY_DATE"),
        // Order lines can change while their header does not, so SOP_ITEM is watched too,
        // under its own snapshot so it does not overwrite the header's.
        new("sales_orders", "SOP_ITEM", null, "RECORD_MODIFY_DATE", "sales_orders:SOP_ITEM", CountDropIsDelete: false),
        new("purchase_orders", "PURCHASE_ORDER", "ORDER_NUMBER", "RECORD_MODIFY_DATE"),
        new("invoices", "INVOICE", "INVOICE_NUMBER", "RECORD_MODIFY_DATE"),
        new("products", "STOCK", null, "RECORD_MODIFY_DATE"),
        new("bill_of_materials", "STOCK_COMP", null, "RECORD_MODIFY_DATE"),
        new("suppliers", "PURCHASE_LEDGER", null, "RECORD_MODIFY_DATE"),
        new("customers", "SALES_LEDGER", null, "RECORD_MODIFY_DATE"),
        new("nominal_accounts", "NOMINAL_LEDGER", null, "RECORD_MODIFY_DATE"),
        new("sales_delivery_addresses", "SALES_DEL_ADDR", null, "RECORD_MODIFY_DATE"),
        new("purchase_delivery_addresses", "PURCHASE_DEL_ADDR", null, "RECORD_MODIFY_DATE"),
        new("tax_codes", "TAX_CODE", null, null),
        new("currencies", "CURRENCY", null, "RECORD_MODIFY_DATE"),
        new("departments", "DEPARTMENT", null, "RECORD_MODIFY_DATE"),
        new("country_codes", "COUNTRY_CODE", null, "RECORD_MODIFY_DATE"),
        new("chart_lists", "CHART_LIST", null, "RECORD_MODIFY_DATE"),
        new("projects", "PROJECT", null, "RECORD_MODIFY_DATE"),
        new("fixed_assets", "FIXED_ASSET", null, "RECORD_MODIFY_DATE"),
        new("vat_audit", "AUDIT_VAT", "TRAN_NUMBER", "RECORD_MODIFY_DATE"),
        new("vat_ledger_records", "VAT_LEDGER_RECORD", "UNIQUE_ID", "RECORD_MODIFY_DATE"),
        new("vat_return_receipts", "VAT_RETURN_RECEIPT", "UNIQUE_ID", "RECORD_MODIFY_DATE"),
        new("chart_categories", "CATEGORY", null, "RECORD_MODIFY_DATE"),
        new("control_accounts", "CONTROL_DATA", null, "RECORD_MODIFY_DATE"),
        new("financial_periods", "PERIOD", null, null),
    ];

    /// <summary>
    /// Drops that the last check reported and the next one must confirm. A truncated ODBC
    /// read looks exactly like a deletion.
    /// </summary>
    private readonly HashSet<string> _unconfirmedDrops = new();

    /// <summary>
    /// A string date column bounds its MAX to a plausibility window in SQL. Columns whose
    /// SQL-bounded MAX failed fall back to reading the rows.
    /// </summary>
    private readonly HashSet<string> _boundedMaxFails = new();

    /// <summary>Targets already reported as having an impossible modification date — said once per run.</summary>
    private readonly HashSet<string> _badDatesLogged = new();

    /// <summary>When each target last read its full date column — once a day rather than every sweep.</summary>
    private readonly Dictionary<string, DateTime> _lastFullDateScan = new();

    /// <summary>
    /// Compare current state against last snapshot.
    /// Returns the changed types; countDecreased receives the types with possible deletes.
    /// </summary>
    public List<string> CheckForChanges(out List<string> countDecreased)
    {
        var changed = new List<string>();
        countDecreased = new List<string>();

        try
        {
            var connStr = $"DSN={_config.SageOdbcDsn};" +
                         $"Dir={_config.SageDataPath};" +
                         $"Uid={_config.SageUsername};" +
                         $"Pwd={_config.SagePassword};";

            // The gate is held until the method returns, covering every target's queries in this
            // sweep.
            using var gate = OdbcGate.Enter();
            using var conn = new OdbcConnection(connStr);
            conn.Open();

            foreach (var target in _targets)
            {
                try
                {
                    var snapshot = QuerySnapshot(conn, target);
                    // A query that returns no row skips the target entirely. It is neither
                    // reported as changed nor stored.
                    if (snapshot == null) continue;

                    var hasChanges = false;

                    if (!_state.Snapshots.TryGetValue(target.Key, out var prev))
                    {
                        // With no stored snapshot there is nothing to compare, so a drop cannot be
                        // detected on this pass.
                        hasChanges = true; // First run
                        _logger?.LogInformation("Sentinel [{Type}]: first check — count={Count}, maxId={MaxId}, maxModify={MaxModify}",
                            target.SyncType, snapshot.RecordCount, snapshot.MaxId, snapshot.MaxModifyDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null");
                    }
                    else
                    {
                        if (snapshot.RecordCount != prev.RecordCount)
                        {
                            hasChanges = true;
                            _logger?.LogInformation("Sentinel [{Type}]: record count changed {Old} → {New}",
                                target.SyncType, prev.RecordCount, snapshot.RecordCount);
                            // Targets with CountDropIsDelete false fall through. Their drop is
                            // stored at once and reported only as a change.
                            if (snapshot.RecordCount < prev.RecordCount && target.CountDropIsDelete)
                            {
                                // The first reading of a drop is suspect: it is reported as a change but
                                // not stored, and only a second check that still sees it counts as a delete.
                                if (_unconfirmedDrops.Add(target.Key))
                                {
                                    _logger?.LogWarning(
                                        "Sentinel [{Type}]: count dropped {Old} → {New} — holding it for confirmation on the next check before treating it as a deletion, and discarding this reading rather than storing it. A truncated ODBC read is indistinguishable from a deletion and recovers within seconds.",
                                        target.SyncType, prev.RecordCount, snapshot.RecordCount);
                                    changed.Add(target.SyncType);
                                    continue;
                                }

                                _logger?.LogInformation(
                                    "Sentinel [{Type}]: count drop confirmed by a second check ({Old} → {New}) — treating it as a hard delete in Sage",
                                    target.SyncType, prev.RecordCount, snapshot.RecordCount);
                                countDecreased.Add(target.SyncType);
                            }
                        }
                        if (snapshot.MaxId != prev.MaxId)
                        {
                            hasChanges = true;
                            _logger?.LogInformation("Sentinel [{Type}]: max ID changed {Old} → {New}",
                                target.SyncType, prev.MaxId, snapshot.MaxId);
                        }
                        // A date appearing where none was stored, or vanishing, also counts as a
                        // change.
                        if (snapshot.MaxModifyDate != prev.MaxModifyDate)
                        {
                            hasChanges = true;
                            _logger?.LogInformation("Sentinel [{Type}]: max modify date changed {Old} → {New}",
                                target.SyncType,
                                prev.MaxModifyDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null",
                                snapshot.MaxModifyDate?.ToString("yyyy-MM-dd HH:mm:ss") ?? "null");
                        }
                    }

                    // A snapshot that reaches this line settles any pending drop. If the count
                    // came back on the second check, the earlier drop is forgotten and never
                    // reported in countDecreased.
                    _unconfirmedDrops.Remove(target.Key); // Whatever they showed, it is settled now.
                    _state.Snapshots[target.Key] = snapshot;
                    if (hasChanges) changed.Add(target.SyncType);
                }
                catch (Exception ex)
                {
                    _logger?.LogWarning("Sentinel [{Type}]: query failed — {Error}", target.SyncType, ex.Message);
                    // The snapshot is not updated and any pending drop stays pending, so the next
                    // check compares against the same stored values.
                    changed.Add(target.SyncType); // On error, assume changed
                }
            }

            // Saved once per sweep, after all targets, so a target that failed keeps its previous
            // snapshot on disk.
            SaveState();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Sentinel: failed to open ODBC connection, falling back to all-changed");
            // Nothing is saved and countDecreased stays empty. Distinct is needed because one sync
            // type can be watched through several targets.
            return _targets.Select(t => t.SyncType).Distinct().ToList();
        }

        // sales_orders is added once per watched table, so duplicates are expected here.
        changed = changed.Distinct().ToList();
        countDecreased = countDecreased.Distinct().ToList();

        if (changed.Count > 0)
            _logger?.LogInformation("Sentinel: {Count} type(s) changed — {Types}", changed.Count, string.Join(", ", changed));

        return changed;
    }

    private SyncSnapshot? QuerySnapshot(OdbcConnection connection, SentinelTarget target)
    {
        // Some date columns come back as strings, and one unparseable value makes MAX() fail
        // as a whole. A bad aggregate must not cost the easy values.
        try
        {
            return QuerySnapshotCore(connection, target, target.ModifyDateColumn != null);
        }
        catch (Exception ex) when (target.ModifyDateColumn != null)
        {
            _logger?.LogDebug(ex, "Sentinel [{Type}]: aggregate with MAX({Col}) failed ({Error}); reading the date apart",
                target.SyncType, target.ModifyDateColumn, ex.Message);
            // The count and id are re-read without the date aggregate, so a bad date column cannot
            // hide count or id movement.
            var snapshot = QuerySnapshotCore(connection, target, includeModify: false);
            if (snapshot != null)
                snapshot.MaxModifyDate = QueryBoundedMaxModify(connection, target);
            return snapshot;
        }
    }

    private SyncSnapshot? QuerySnapshotCore(OdbcConnection connection, SentinelTarget target, bool includeModify)
    {
        var columns = new List<string> { "COUNT(*) AS cnt" };
        if (target.IdColumn != null)
            columns.Add($"MAX({target.IdColumn}) AS max_id");
        if (includeModify)
            columns.Add($"MAX({target.ModifyDateColumn}) AS max_modify");

        // Table, column and filter text come from the static target list and are inserted
        // verbatim.
        var sql = $"SELECT {string.Join(", ", columns)} FROM {target.TableName}{(target.Where != null ? $" WHERE {target.Where}" : "")}";
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = 10; // Should be sub-second, but 10s to be safe

        using var reader = cmd.ExecuteReader();
        // COUNT with no GROUP BY normally yields one row. A missing row makes the caller skip the
        // target.
        if (!reader.Read()) return null;

        var snapshot = new SyncSnapshot { CapturedAt = DateTime.UtcNow };

        var cntOrd = reader.GetOrdinal("cnt");
        // The conversion throws if the count exceeds int. That ends up in the caller's per-target
        // handler, which assumes a change.
        snapshot.RecordCount = reader.IsDBNull(cntOrd) ? 0 : Convert.ToInt32(reader.GetValue(cntOrd));

        if (target.IdColumn != null)
        {
            var maxOrd = reader.GetOrdinal("max_id");
            if (!reader.IsDBNull(maxOrd))
            {
                // A non-numeric id leaves MaxId at 0 on every sweep, so id movement is never seen
                // for that target.
                try { snapshot.MaxId = Convert.ToInt64(reader.GetValue(maxOrd)); }
                catch { /* string columns like ACCOUNT_REF — MAX returns max alphabetically */ }
            }
        }

        if (includeModify)
        {
            var modifyOrd = reader.GetOrdinal("max_modify");
            var bounded = false;
            try
            {
                // A null MAX, as from an empty table or an all-null column, leaves MaxModifyDate
                // null.
                if (!reader.IsDBNull(modifyOrd))
                    snapshot.MaxModifyDate = Convert.ToDateTime(reader.GetValue(modifyOrd));
            }
            catch
            {
                bounded = true; // An out-of-window string MAX — retry bounded to plausible dates
            }
            if (bounded)
            {
                reader.Close(); // The bounded retry needs the connection this reader holds
                snapshot.MaxModifyDate = QueryBoundedMaxModify(connection, target);
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Retry a string date aggregate counting only plausible dates. Where the bounded query
    /// fails, read the column row by row and drop the bad ones.
    /// </summary>
    private DateTime? QueryBoundedMaxModify(OdbcConnection connection, SentinelTarget target)
    {
        // This set lives only in memory. After one failure the bounded query is skipped for the
        // rest of the run, and it is tried again after a restart.
        if (_boundedMaxFails.Contains(target.Key))
            return QueryMaxModifySkippingBadRows(connection, target);

        var col = target.ModifyDateColumn!;
        // ODBC date escapes with exclusive bounds. The target's own filter is kept in brackets so
        // an OR inside it cannot widen the window.
        var bounded = $"{col} > {{d '1990-01-01'}} AND {col} < {{d '2100-01-01'}}"
                    + (target.Where != null ? $" AND ({target.Where})" : "");
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = $"SELECT MAX({col}) AS max_modify FROM {target.TableName} WHERE {bounded}";
            cmd.CommandTimeout = 10;
            using var reader = cmd.ExecuteReader();
            if (reader.Read() && !reader.IsDBNull(0))
                return Convert.ToDateTime(reader.GetValue(0));
            return null; // The whole column is bad — never fall through to the unbounded MAX
        }
        catch (Exception ex) // The driver can reject an unparseable value inside MAX()
        {
            _logger?.LogDebug(ex, "Sentinel [{Type}]: bounded max modify date failed ({Error}); reading the rows instead",
                target.SyncType, ex.Message);
            _boundedMaxFails.Add(target.Key);
        }

        return QueryMaxModifySkippingBadRows(connection, target);
    }

    /// <summary>
    /// Read the modification floor one row at a time, skipping the dates that cannot be read
    /// or are not plausible. Reads only rows at or after the remembered stamp, and once a day
    /// the whole column. Falls back to the remembered stamp when no read succeeds.
    /// </summary>
    private DateTime? QueryMaxModifySkippingBadRows(OdbcConnection connection, SentinelTarget target)
    {
        var col = target.ModifyDateColumn!;

        // The snapshot for this target is stored only after QuerySnapshot returns, so this is
        // still the previous sweep's value, not the one being built.
        _state.Snapshots.TryGetValue(target.Key, out var rememberedSnapshot);
        var rememberedModified = rememberedSnapshot?.MaxModifyDate;
        _lastFullDateScan.TryGetValue(target.Key, out var lastScan);
        // lastScan is DateTime.MinValue for a target not fully scanned during this run.
        var readFullWindow = SentinelDates.FullScanDue(lastScan, DateTime.UtcNow);

        // The delta window reads from the remembered stamp onwards. Once a day the column is
        // read in full, which can also correct the stamp downward, so that read goes first.
        var windows = new List<bool>();
        if (readFullWindow) windows.Add(false);
        if (rememberedModified != null) windows.Add(true);

        // Each window returns on its first successful read, so the delta window is tried only
        // after a failed full read. With no remembered stamp and no full scan due, the list is
        // empty and null is returned.
        foreach (var deltaWindow in windows)
        {
            var conditions = new List<string>();
            if (target.Where != null) conditions.Add($"({target.Where})");
            // Using >= includes the row carrying the remembered stamp, so an unchanged column
            // reads back the same value.
            if (deltaWindow) conditions.Add($"{col} >= {{ts '{rememberedModified!.Value:yyyy-MM-dd HH:mm:ss}'}}");

            var sql = $"SELECT {col} FROM {target.TableName}"
                    + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "");
            // If the full read fails, it is not retried until FullScanDue allows it again.
            if (!deltaWindow) _lastFullDateScan[target.Key] = DateTime.UtcNow; // Recorded before the read — the read may throw

            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandTimeout = 30;
                using var reader = cmd.ExecuteReader();

                DateTime? newest = null;
                var bad = 0;
                while (reader.Read())
                {
                    try
                    {
                        // Nulls are skipped without counting as bad rows.
                        if (reader.IsDBNull(0)) continue;
                        var date = Convert.ToDateTime(reader.GetValue(0));
                        if (!SentinelDates.IsPlausible(date))
                        {
                            bad++; // An implausible date — skip it, as the bounded SQL MAX does
                            continue;
                        }
                        if (newest == null || date > newest.Value) newest = date;
                    }
                    catch { bad++; }
                }

                // Bad-row counts after the first report are not logged again, even if they grow.
                if (bad > 0 && _badDatesLogged.Add(target.Key)) // Once per run — the same rows come back every sweep
                    _logger?.LogInformation(
                        "Sentinel [{Type}]: skipping {N} row(s) of {Table} with an impossible {Col} (said once per run)",
                        target.SyncType, bad, target.TableName, col);

                // The delta window started at the remembered stamp, so it still counts.
                return SentinelDates.Newest(newest, deltaWindow ? rememberedModified : null);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "Sentinel [{Type}]: row read of {Col} failed ({Error})", target.SyncType, col, ex.Message);
            }
        }

        // Reached when every window failed, or when none was run. The stored stamp is kept rather
        // than reported as moved.
        return rememberedModified;
    }

    /// <summary>
    /// Get the last sync timestamp for a type. Returns DateTime.MinValue if never synced.
    /// </summary>
    public DateTime GetLastSyncTime(string syncType)
        => _state.LastSyncTimes.TryGetValue(syncType, out var t) ? t : DateTime.MinValue;

    /// <summary>
    /// Record that a sync just completed for this type.
    /// </summary>
    public void RecordSyncCompleted(string syncType)
    {
        _state.LastSyncTimes[syncType] = DateTime.UtcNow;
        SaveState();
    }

    /// <summary>
    /// The highest identifier and the modification time from which the next incremental pass
    /// resumes, or null where there is none. See <see cref="RecordIncrementalWatermark"/>.
    /// </summary>
    public (long? Id, DateTime? Since) GetIncrementalWatermark(string syncType)
    {
        long? id = _state.HighWaterIds.TryGetValue(syncType, out var hw) ? hw : null;

        // Carried forward from the last incremental pass. Where nothing has been recorded, the
        // last completed sync time stands in.
        DateTime? since = _state.IncrementalSinceUtc.TryGetValue(syncType, out var s) ? s : null;
        // The MinValue guard keeps a default entry from acting as a real starting point.
        if (since == null && _state.LastSyncTimes.TryGetValue(syncType, out var last)
            && last > DateTime.MinValue)
            since = last;

        return (id, since);
    }

    /// <summary>
    /// Record the highest identifier seen in the retained records of an incremental pass, and the
    /// time from which the next pass must read.
    /// Never lowered: a window that returned nothing proves nothing about the rest of the table.
    /// </summary>
    public void RecordIncrementalWatermark(string syncType, DateTime readStartedUtc, long? maxIdSeen)
    {
        // Unlike the id, this is overwritten unconditionally, so a later call with an earlier
        // start time moves it back.
        _state.IncrementalSinceUtc[syncType] = readStartedUtc;
        // A pass with no id (null) leaves the stored one alone. A lower id never replaces a higher
        // one.
        if (maxIdSeen.HasValue
            && (!_state.HighWaterIds.TryGetValue(syncType, out var previous) || maxIdSeen.Value > previous))
            _state.HighWaterIds[syncType] = maxIdSeen.Value;
        SaveState();
    }

    /// <summary>
    /// Whether any sync type has ever completed a full reconciliation — false only on a fresh
    /// install.
    /// </summary>
    public bool HasCompletedAnyFullRecon => _state.ReconFingerprints.Count > 0;

    /// <summary>
    /// Get the snapshot for a sync type (used by incremental sweeps).
    /// </summary>
    public SyncSnapshot? GetSnapshot(string syncType)
        => _state.Snapshots.TryGetValue(syncType, out var snap) ? snap : null;

    /// <summary>
    /// Current fingerprint for a type: count + max ID + max modify date.
    /// Returns null if no snapshot exists (never synced, or Sage unreachable).
    /// </summary>
    public string? GetCurrentFingerprint(string syncType)
    {
        // Only the snapshot stored under the sync type itself is used here. Extra targets with
        // their own SnapshotKey, such as SOP_ITEM under sales_orders, never enter the fingerprint.
        if (!_state.Snapshots.TryGetValue(syncType, out var snap)) return null;
        var modifyTicks = snap.MaxModifyDate?.Ticks ?? 0;
        // Example: count 120, MaxId 4501, no modify date gives "120|4501|0". MaxId is 0 for
        // targets without a numeric id column.
        return $"{snap.RecordCount}|{snap.MaxId}|{modifyTicks}";
    }

    /// <summary>
    /// Whether the type needs a full reconciliation. True if:
    ///   - no snapshot (fresh start / Sage unreachable / never synced)
    ///   - no recorded fingerprint (never had a clean full recon)
    ///   - fingerprint differs from the recorded one (changes since last recon)
    /// </summary>
    public bool NeedsFullRecon(string syncType)
    {
        var current = GetCurrentFingerprint(syncType);
        if (current == null) return true;
        if (!_state.ReconFingerprints.TryGetValue(syncType, out var expected))
            return true;
        // This is an exact string compare, so any change in count, id or ticks forces a
        // reconciliation.
        var needs = current != expected;
        if (!needs)
            _logger?.LogDebug("Fingerprint [{Type}]: unchanged ({Fingerprint})", syncType, current);
        else _logger?.LogInformation("Fingerprint [{Type}]: changed {Old} → {New}", syncType, expected, current);
        return needs;
    }

    /// <summary>
    /// The modification date stored in the fingerprint of the type's last full reconciliation,
    /// or null if no fingerprint (or no date) is recorded. Reading it from the fingerprint keeps
    /// it on the same axis as the comparison in <see cref="NeedsFullRecon"/>.
    /// </summary>
    public DateTime? GetReconFingerprintModifyDate(string syncType)
    {
        if (!_state.ReconFingerprints.TryGetValue(syncType, out var expected)) return null;
        var parts = expected.Split('|');
        // A zero tick part, written when the snapshot had no modify date, reads back as null. The
        // rebuilt DateTime has an unspecified Kind.
        return parts.Length == 3 && long.TryParse(parts[2], out var ticks) && ticks > 0
            ? new DateTime(ticks) : null;
    }

    /// <summary>
    /// Record the current fingerprint as the reconciled state for this type.
    /// Call after a full reconciliation completes successfully.
    /// </summary>
    public void RecordFullReconFingerprint(string syncType)
    {
        var fp = GetCurrentFingerprint(syncType);
        // With no snapshot nothing is recorded, so NeedsFullRecon keeps returning true for this
        // type.
        if (fp == null) return;
        _state.ReconFingerprints[syncType] = fp;
        SaveState();
    }

    /// <summary>
    /// Discard the recorded change point for a type whose last sync did not complete.
    ///
    /// Snapshots are taken when the sweep detects a change, but the stored fingerprint is
    /// written only once a sync verifies clean — so without this the next sweep sees no count
    /// or modify-date movement and stops asking, while the type sits on a record it never got.
    /// Clearing the snapshot restores the "no snapshot ⇒ NeedsFullRecon" rule for that type alone.
    /// </summary>
    public void InvalidateSnapshot(string syncType)
    {
        var had = _state.Snapshots.Remove(syncType);
        // Targets with their own SnapshotKey are removed too. Otherwise a type watched through
        // SOP_ITEM would still hold that half of its change point.
        foreach (var t in _targets.Where(t => t.SyncType == syncType && t.SnapshotKey != null))
            had |= _state.Snapshots.Remove(t.Key);

        _state.LastSyncTimes.Remove(syncType);
        // Removing the fingerprint makes NeedsFullRecon true even if a snapshot is taken again
        // before the next reconciliation. IncrementalSinceUtc and HighWaterIds are kept.
        _state.ReconFingerprints.Remove(syncType);
        // The warning is logged only when something was actually removed, but the state is always
        // saved.
        if (had) _logger?.LogWarning("Sentinel [{Type}]: sync failed — snapshot discarded so the next sweep retries it", syncType);
        SaveState();
    }

    private void SaveState()
    {
        try
        {
            var json = JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_stateFilePath, json);
        }
        catch (Exception ex)
        {
            // A failed save leaves the in-memory state in use. Changes since the last successful
            // save are lost on restart.
            _logger?.LogWarning("Failed to save sentinel state: {Error}", ex.Message);
        }
    }

    private void LoadState()
    {
        try
        {
            if (File.Exists(_stateFilePath))
            {
                var json = File.ReadAllText(_stateFilePath);
                // A literal null in the file yields a fresh state. A file lacking one of the
                // dictionaries keeps the empty one from its initializer.
                _state = JsonSerializer.Deserialize<PersistentState>(json) ?? new PersistentState();
                _logger?.LogInformation("Loaded sentinel state: {SnapCount} snapshots, {SyncCount} sync timestamps",
                    _state.Snapshots.Count, _state.LastSyncTimes.Count);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Failed to load sentinel state, starting fresh: {Error}", ex.Message);
            _state = new PersistentState();
        }
    }

    public class SyncSnapshot
    {
        public int RecordCount { get; set; }
        /// <summary>
        /// This is 0 when the target has no id column or its MAX is not numeric.
        /// </summary>
        public long MaxId { get; set; }
        public DateTime? MaxModifyDate { get; set; }
        /// <summary>
        /// QuerySnapshotCore sets this explicitly, so the initializer matters only for deserialized
        /// entries lacking it.
        /// </summary>
        public DateTime CapturedAt { get; set; } = DateTime.UtcNow;
    }

    private class PersistentState
    {
        public Dictionary<string, SyncSnapshot> Snapshots { get; set; } = new();
        public Dictionary<string, DateTime> LastSyncTimes { get; set; } = new();
        public Dictionary<string, string> ReconFingerprints { get; set; } = new();
        /// <summary>
        /// The highest identifier seen in the retained records of the type's incremental passes.
        /// </summary>
        public Dictionary<string, long> HighWaterIds { get; set; } = new();

        public Dictionary<string, DateTime> IncrementalSinceUtc { get; set; } = new();
    }
}
