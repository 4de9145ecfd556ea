using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace SageConnector.Common.Services;

/// <summary>
/// Tier 0: a bare restat of the .DTA files a sync type reads, compared with
/// what the last successful push recorded. If nothing on disk changed since,
/// the whole read pass is skipped.
/// </summary>
/// <remarks>
/// Fails open: if the data path can't be resolved, a type is not mapped,
/// a file is missing or a stat fails, <see cref="CanSkip"/> returns false
/// and the type syncs as it always did. The gate can only ever WITHHOLD work
/// that was provably pointless — it never substitutes for a sync.
/// </remarks>
public class DtaFileGate
{
    private readonly string _dataPath;
    private readonly string _statePath;
    private readonly ILogger? _logger;
    /// <summary>
    /// Keys are "syncType|FILE" and hold the length and last-write ticks seen at the last
    /// successful push.
    /// </summary>
    private Dictionary<string, FileStamp> _state = new(StringComparer.OrdinalIgnoreCase);

    // sync type -> DTA files it reads. Types not listed here are never skipped.
    private static readonly Dictionary<string, string[]> BackingFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        ["transactions"] = new[] { "HEADER.DTA", "SPLITS.DTA" },
        ["audit_vat"] = new[] { "HEADER.DTA", "SPLITS.DTA" },
        ["stock_trans"] = new[] { "STKTRANS.DTA" },
        ["audit_journals"] = new[] { "HEADER.DTA", "SPLITS.DTA" },
        ["audit_history_headers"] = new[] { "HEADER.DTA", "SPLITS.DTA" },

        ["departments"] = new[] { "DEPARTM.DTA" },
        ["country_codes"] = new[] { "COUNTRY.DTA" },
        ["chart_lists"] = new[] { "CATEGORY.DTA" },
        ["chart_categories"] = new[] { "CATEGORY.DTA" },
        ["projects"] = new[] { "PROJECT.DTA" },
        ["project_cost_codes"] = new[] { "PCCOSTCD.DTA" },
        ["fixed_assets"] = new[] { "ASTDATA.DTA" },
        ["fixed_asset_cats"] = new[] { "ASTCAT.DTA" },

        ["contact_histories"] = new[] { "CONTACT.DTA" },
        ["sage_stock_categories"] = new[] { "STKCAT.DTA" },

        ["bank_statements"] = new[] { "BANK.DTA" },
        ["sage_banks"] = new[] { "BANK.DTA" },
        ["sage_allocations"] = new[] { "USAGE.DTA" },

        ["invoice_line_texts"] = new[] { "INVITEM.DTA", "SRVTEXT.DTA", "INVOICE.DTA" },
        ["invoice_postings"] = new[] { "INVOICE.DTA" },
        ["bank_statement_lines"] = new[] { "BANK.DTA" },

        ["currencies"] = new[] { "CURRENCY.DTA" },

        // VAT ledger types: same HEADER.DTA/SPLITS.DTA backing as `transactions`.
        ["vat_audit"] = new[] { "HEADER.DTA", "SPLITS.DTA" },
        ["vat_ledger_records"] = new[] { "VATLEDGER.DTA" },

        ["control_accounts"] = new[] { "ACCOUNT.DTA" }
    };

    public DtaFileGate(string dataPath, string statePath, ILogger? logger = null)
    {
        _dataPath = dataPath;
        _statePath = statePath;
        _logger = logger;
        Load();
    }

    /// <summary>
    /// A missing state file leaves the state empty, so every mapped type syncs until it has been
    /// recorded once. An unreadable file does the same.
    /// </summary>
    private void Load()
    {
        try
        {
            if (File.Exists(_statePath))
            {
                var json = File.ReadAllText(_statePath);
                _state = JsonConvert.DeserializeObject<Dictionary<string, FileStamp>>(json)
                         ?? new(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "DtaFileGate: could not read {Path}; every type will sync", _statePath);
            _state = new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A failed write is only logged. Stamps already in memory still apply for the life of this
    /// instance.
    /// </summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_statePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(_statePath, JsonConvert.SerializeObject(_state, Formatting.Indented));
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "DtaFileGate: could not write {Path}", _statePath);
        }
    }

    /// <summary>
    /// True when every backing file the type reads is physically unchanged
    /// since the last successful push. False on anything doubtful — an
    /// unmapped type, an unresolved data path, a missing file, a missing or
    /// mismatched stamp, or a stat error.
    /// </summary>
    public bool CanSkip(string syncType)
    {
        // Unmapped types always sync.
        if (!BackingFiles.TryGetValue(syncType, out var files)) return false;
        if (string.IsNullOrWhiteSpace(_dataPath)) return false;

        try
        {
            foreach (var file in files)
            {
                var fi = new FileInfo(Path.Combine(_dataPath, file));
                if (!fi.Exists) return false;

                // The key includes the sync type, so types sharing HEADER.DTA keep separate
                // stamps. One type's push never lets another type skip.
                var key = syncType + "|" + file;
                if (!_state.TryGetValue(key, out var stamp)) return false;
                // Length and last-write time must both match exactly; any difference, in either
                // direction, counts as a change.
                if (stamp.Length != fi.Length) return false;
                if (stamp.TicksUtc != fi.LastWriteTimeUtc.Ticks) return false;
            }
            _logger?.LogInformation(
                "{Type}: backing file(s) {Files} unchanged since the last sync - skipping (Tier 0)",
                syncType, string.Join(", ", files));
            // Reached only when every backing file existed and matched its stamp.
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "DtaFileGate: stat failed for {Type}; syncing anyway", syncType);
            return false;
        }
    }

    /// <summary>Records the stamps of a type's backing files after a successful
    /// push. No-op for unmapped types or unresolved paths.</summary>
    public void RecordSynced(string syncType)
    {
        if (!BackingFiles.TryGetValue(syncType, out var files)) return;
        if (string.IsNullOrWhiteSpace(_dataPath)) return;

        try
        {
            foreach (var file in files)
            {
                var fi = new FileInfo(Path.Combine(_dataPath, file));
                // A missing file gets no new stamp. CanSkip still returns false for the type while
                // the file is absent.
                if (!fi.Exists) continue;
                _state[syncType + "|" + file] = new FileStamp
                {
                    Length = fi.Length,
                    TicksUtc = fi.LastWriteTimeUtc.Ticks
                };
            }
            // Saved once, after all of this type's files are stamped.
            Save();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "DtaFileGate: could not record stamps for {Type}", syncType);
        }
    }

    private sealed class FileStamp
    {
        public long Length { get; set; }
        public long TicksUtc { get; set; }
    }
}
