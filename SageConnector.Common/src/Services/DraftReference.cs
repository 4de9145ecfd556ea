using System;

namespace SageConnector.Common.Services;

/// <summary>
/// Refetch reference for transaction drafts.
///
/// The bank-transfer flow writes a unique reference into the journal details
/// and finds it again on the read-back pass. The reference rides at the
/// END of details as ` [reference]`, within the 60-char details limit.
/// </summary>
public static class DraftReference
{
    /// <summary>
    /// Appends ` [reference]` to details, trimming the free text first so
    /// the reference always survives within the 60-char limit.
    /// </summary>
    public static string Details(string details, string reference)
    {
        // The reference must be 1-30 characters with no brackets. Brackets delimit the tag, so one
        // inside it would confuse the EndsWith test in Matches.
        reference = (reference ?? "").Trim();
        if (reference.Length == 0 || reference.Length > 30 ||
            reference.Contains('[') || reference.Contains(']'))
            throw new ArgumentException("Draft reference must be 1-30 " +
                "characters and contain no brackets.", nameof(reference));

        var tag = " [" + reference + "]";
        var text = (details ?? "").Trim();
        // Free text gets whatever the tag leaves of 60. A 10-char reference makes a 13-char tag,
        // leaving 47; a 30-char one leaves 27, so max never goes negative.
        var max = 60 - tag.Length;
        if (text.Length > max)
            text = text.Substring(0, max).TrimEnd();
        return text + tag;
    }

    /// <summary>True when a details string carries the reference tag.</summary>
    public static bool Matches(string details, string reference) =>
        !string.IsNullOrWhiteSpace(reference) &&
        (details ?? "").TrimEnd().EndsWith(" [" + reference.Trim() + "]",
            StringComparison.OrdinalIgnoreCase);
}
