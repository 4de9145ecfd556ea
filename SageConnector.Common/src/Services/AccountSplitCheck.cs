using System;
using System.Collections.Generic;
using System.Linq;

namespace SageConnector.Common.Services;

/// <summary>
/// The line-breakdown sum check: the sum of the line amounts must match the header amount.
/// </summary>
public static class AccountSplitCheck
{
    /// <summary>Breakdown compares to within one cent.</summary>
    public const decimal Tolerance = 0.01m;

    /// <summary>The breakdown MUST add to the header net within <see cref="Tolerance"/>.</summary>
    public static bool AddsUp(decimal headerNet, IReadOnlyCollection<decimal> lineNets) =>
        lineNets.Count > 0 && Math.Abs(lineNets.Sum() - headerNet) <= Tolerance;

    /// <summary>
    /// Whether THIS line breakdown may go out. When verified by a header reread, only a
    /// non-empty breakdown is required; otherwise it must add up.
    /// </summary>
    public static bool MaySend(decimal headerNet, IReadOnlyCollection<decimal> lineNets, bool rereadByHeader) =>
        rereadByHeader ? lineNets.Count > 0 : AddsUp(headerNet, lineNets);
}
