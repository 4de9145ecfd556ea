namespace SageConnector.Common.Services;

/// <summary>
/// How the single-account SDO listing is filtered. An account's ref can carry apostrophes or the literal
/// <c>[</c>, <c>%</c> and <c>_</c> characters. Sage's filter parser rejects some of these with an "Invalid filter"
/// exception, so the filter is narrowed as far as Sage takes it and the account is then found by matching in C#.
/// </summary>
public static class SalesLedgerFilter
{
    /// <summary>Sage does not accept every filter expression; it rejects some with an "Invalid filter" exception.</summary>
    public static bool IsInvalidFilter(string message) =>
        !string.IsNullOrEmpty(message)
        && message.IndexOf("Invalid filter", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Apostrophes are doubled so the ref stays inside the quoted literal, e.g. O'NEIL becomes
    /// ACCOUNT_REF='O''NEIL'.
    /// </summary>
    public static string LiteralWhere(string accountRef) =>
        "ACCOUNT_REF='" + accountRef.Replace("'", "''") + "'";

    /// <summary>
    /// A <c>like</c> prefix filter that still covers every account it can match. Null when the ref leads straight
    /// into a guard, leaving nothing to narrow by.
    /// </summary>
    public static string PrefixLike(string accountRef)
    {
        // A one-character ref leaves no interior once its last character is dropped, so there is
        // nothing to narrow by.
        if (accountRef.Length < 2)
            return null;

        // The ref without its last character, cut short before the first LIKE special character.
        var interior = accountRef[..^1];
        // The cut keeps LIKE special characters out of the pattern. Example: "AB_C1" gives
        // interior "AB_C", guard 2, pattern "AB%".
        var guard = interior.IndexOfAny(new[] { '%', '_', '[' });
        if (guard == 0) return null;
        if (guard > 0) interior = interior[..guard];

        // The pattern only narrows the listing; rows it returns still have to be checked with
        // SameAccount.
        return interior.Replace("'", "''") + "%";
    }

    /// <summary>
    /// Whether a row is the account asked after, ignoring case and surrounding whitespace.
    /// </summary>
    public static bool SameAccount(object rowRef, string accountRef) =>
        string.Equals((Convert.ToString(rowRef) ?? "").Trim(), accountRef.Trim(),
            StringComparison.OrdinalIgnoreCase);
}
