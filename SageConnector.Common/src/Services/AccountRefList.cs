using System.Collections.Generic;
using System.Linq;

namespace SageConnector.Common.Services;

/// <summary>
/// Account reference lists for Sage queries. The query is chunked at <see cref="MaxPerQuery"/>
/// refs per statement, and an empty list never becomes a query at all.
/// </summary>
public static class AccountRefList
{
    /// <summary>The max accounts asked about at once.</summary>
    public const int MaxAccounts = 50;
    public const int MaxRefLength = 8;
    /// <summary>Refs per Sage query.</summary>
    public const int MaxPerQuery = 20;

    /// <summary>Split into ≤ <paramref name="size"/> chunks that together cover the whole list, in order.</summary>
    public static IEnumerable<IReadOnlyList<string>> Chunk(IReadOnlyList<string> refs, int size = MaxPerQuery)
    {
        // A zero step would loop forever, so non-positive sizes fall back instead of throwing.
        if (size <= 0) size = MaxPerQuery;
        // Example: 45 refs with size 20 give chunks of 20, 20 and 5. An empty list gives no
        // chunks.
        for (var i = 0; i < refs.Count; i += size)
            yield return refs.Skip(i).Take(size).ToList();
    }

    /// <summary>
    /// The WHERE clause for "this row's <paramref name="column"/> is one of N refs" — a fully
    /// PARAMETERIZED OR-chain, never string-interpolated. e.g. OrChain("ACCT_ID", 3) =>
    /// "(ACCT_ID = ? OR ACCT_ID = ? OR ACCT_ID = ?)". Callers must add exactly one ?-value per term.
    /// </summary>
    public static string OrChain(string column, int count)
    {
        // Zero terms would produce "()", which is not a valid condition.
        if (count <= 0) throw new System.ArgumentOutOfRangeException(nameof(count), "at least one account");
        return "(" + string.Join(" OR ", Enumerable.Repeat(column + " = ?", count)) + ")";
    }

    /// <summary>
    /// For each asked ref: how many of the rows we got back carried that account. Order follows the
    /// asked list.
    /// </summary>
    public static IReadOnlyList<(string Account, int Rows)> CountByAccount(
        IReadOnlyList<string> asked, IEnumerable<string> rowAccounts)
    {
        var counts = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var a in asked) counts[a] = 0;
        foreach (var r in rowAccounts)
        {
            var k = (r ?? "").Trim();
            // Row values are trimmed and matched case-insensitively. Accounts that were not asked
            // for are ignored.
            if (counts.ContainsKey(k)) counts[k]++;
        }
        return asked.Select(a => (a, counts[a])).ToList();
    }

    /// <summary>Trim + drop blanks/over-length + dedupe (case-insensitive), capped at <paramref name="max"/>.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? refs, int max = MaxAccounts)
    {
        var list = new List<string>();
        if (refs == null || max <= 0) return list;
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in refs)
        {
            var t = (r ?? "").Trim();
            // Over-length refs are dropped, not truncated. Among case variants, the first spelling
            // seen is kept.
            if (t.Length == 0 || t.Length > MaxRefLength || !seen.Add(t)) continue;
            list.Add(t);
            // The cap counts kept refs, not input items, so skipped blanks don't use it up.
            if (list.Count >= max) break;
        }
        return list;
    }
}
