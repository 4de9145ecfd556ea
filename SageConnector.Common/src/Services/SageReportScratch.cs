using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace SageConnector.Common.Services;

/// <summary>
/// Sage's report engine writes scratch .S50 files (VATRET.nnn, VATDET.nnn,
/// VATSUM.nnn and friends) in the company data folder and deletes them once the
/// report completes. If a report is interrupted, a zero-byte scratch can be left
/// behind and read by a later report as if it were its output.
///
/// A leftover scratch that is zero bytes and takes no further writes has produced no
/// data, so removing it cannot discard anything. Anything that holds content, or that
/// a live engine still has open, is left strictly alone.
/// </summary>
public static class SageReportScratch
{
    /// <summary>
    /// The engine's stems as they appear inside the .S50 name, keyed by report.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Stems
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["VAT_RETURN"] = "VATRET",
            ["VAT_DETAILS"] = "VATDET",
            ["VAT_SUMMARY"] = "VATSUM",
            ["ECSALES_FILL"] = "ECSALES_FILL",
            ["ECSALES_SPLIT"] = "ECSALES_SPLIT",
            ["RTD_SUMMARY"] = "RTDSUM",
            ["UPDATE_LEDGER"] = "UPDATE",
            ["VAT_REV_CHARGE_HEADER"] = "VAT_RC_HEADER",
            ["VAT_REV_CHARGE_DETAIL"] = "VAT_RC_DETAIL",
            ["VAT_REV_CHARGE_RETURN"] = "VAT_RC_RETURN",
        };

    /// <summary>
    /// The sync types that run one of those reports.
    /// </summary>
    public static readonly ISet<string> SyncTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "vat_returns", "vat_details", "vat_summaries",
        "ecsales_fills", "ecsales_splits", "rtd_summaries", "update_ledgers",
        "vat_rev_charge_headers", "vat_rev_charge_details", "vat_rev_charge_returns",
    };

    /// <summary>
    /// A scratch this young could belong to a report still running, so the sweep
    /// only touches files created and last written at least this long ago.
    /// </summary>
    public static readonly System.TimeSpan MinAge = System.TimeSpan.FromHours(1);

    /// <summary>
    /// Built from the escaped stem values and anchored at both ends, so "VATRET.001.S50" matches
    /// but "VATRET.S50" and "XVATRET.001.S50" do not.
    /// </summary>
    private static readonly Regex ScratchName = new(
        @"^(" + string.Join("|", Stems.Values.Select(Regex.Escape)) + @")\.\d+\.S50$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True for `STEM.nnn.S50`, the exact shape of an engine scratch file.</summary>
    public static bool IsScratchName(string fileName) => ScratchName.IsMatch(fileName);

    /// <summary>
    /// Deletes zero-byte scratch reports in <paramref name="dataPath"/>. Never throws:
    /// this runs before a report and must not be the thing that fails one.
    /// </summary>
    public static Result Sweep(string? dataPath, ILogger? logger = null, System.DateTime? nowUtc = null)
    {
        var deleted = 0;
        var inUse = 0;
        var failed = 0;
        string? firstError = null;

        try
        {
            // A blank or missing folder returns all zeros and logs nothing.
            if (string.IsNullOrWhiteSpace(dataPath) || !Directory.Exists(dataPath))
                return new Result(0, 0, 0);

            // nowUtc lets callers fix the clock; otherwise the current UTC time is used.
            var threshold = (nowUtc ?? System.DateTime.UtcNow) - MinAge;

            foreach (var file in new DirectoryInfo(dataPath)
                .EnumerateFiles("*.S50", SearchOption.TopDirectoryOnly))
            {
                // Files with any content are skipped without ever being opened.
                if (!IsScratchName(file.Name) || file.Length != 0) continue;
                // Both timestamps must be at or before the threshold. With now at 10:00 UTC the
                // threshold is 09:00, so a file last written at 09:30 is kept.
                if (file.CreationTimeUtc > threshold || file.LastWriteTimeUtc > threshold) continue;

                try
                {
                    // Open exclusively first: if that open is refused the file is
                    // still held by another process and is counted as in use
                    // rather than as a delete failure.
                    using (new FileStream(file.FullName, FileMode.Open,
                        FileAccess.Read, FileShare.None)) { }
                    file.Delete();
                    deleted++;
                }
                catch (IOException)
                {
                    inUse++;
                }
                catch (Exception ex)
                {
                    // Only the first error message is kept for the warning.
                    failed++;
                    firstError ??= $"{file.Name}: {ex.Message}";
                }
            }
        }
        catch (Exception ex)
        {
            // An error while enumerating ends the sweep; counts gathered before it are still
            // returned.
            failed++;
            firstError ??= ex.Message;
        }

        // Held files alone are not logged; they only appear alongside at least one deletion.
        if (deleted > 0)
            logger?.LogInformation("Cleared {Deleted} empty Sage report file(s) from {Dir} ({InUse} still held by a running process)",
                deleted, dataPath, inUse);
        if (failed > 0)
            logger?.LogWarning("Could not clear {Failed} empty Sage report file(s) from {Dir}: {Error}",
                failed, dataPath, firstError);

        return new Result(deleted, inUse, failed);
    }

    public sealed record Result(int Deleted, int InUse, int Failed);
}
