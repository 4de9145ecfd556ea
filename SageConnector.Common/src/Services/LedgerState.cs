using System;
using System.Globalization;

namespace SageConnector.Common.Services;

// Sage's own ledger position: Financial Data → Period/Year End.
public sealed class LedgerState
{
    /// <summary>
    /// False means the read failed. LedgerDateCheck then ignores the lock fields and Note reports
    /// sage_lock_unread.
    /// </summary>
    public bool Ok { get; set; }
    public int? FinancialYear { get; set; }
    public int? StartMonth { get; set; }
    public DateTime? ClosedLedgerDate { get; set; }
    /// <summary>
    /// Tri-state: null means the flag was not read, which Note treats as sage_lock_unread even when
    /// Ok is true.
    /// </summary>
    public bool? ClosedLedgerEnabled { get; set; }
    // Not lock-related, but co-located.
    public string RetainedEarningsNominal { get; set; }
    public string ReadVia { get; set; } = "odbc";
    public string Note { get; set; }
}

// Posting-date checks.
//
//   ledger_period_closed   — the envelope's closed_to: a posting dated on or
//                            before it (or an unparseable closed_to) is denied.
//   sage_period_locked     — the posting date is earlier than Sage's own lock
//                            date.
//   sage_lock_unread       — Sage's lock state could not be read, or a lock is
//                            enabled without a lock date to check against.
//
// The comparison is strict less-than: a posting dated exactly on Sage's lock date
// is allowed.
public sealed class LedgerDateCheck
{
    private readonly LedgerState _state;

    public LedgerDateCheck(LedgerState state)
    {
        // A null state becomes a default one with Ok false, so Note reports sage_lock_unread and
        // only the closed_to check applies.
        _state = state ?? new LedgerState();
    }

    // Null when Sage's lock state was read and can be checked; otherwise the
    // sage_lock_unread reason code.
    public string Note
    {
        get
        {
            if (!_state.Ok) return "sage_lock_unread";
            if (_state.ClosedLedgerEnabled == null) return "sage_lock_unread";
            if (_state.ClosedLedgerEnabled == true && _state.ClosedLedgerDate == null)
                return "sage_lock_unread";
            return null;
        }
    }

    // Null when the date passes both checks; otherwise the local denial string
    // (carries ledger_period_closed or sage_period_locked verbatim). closedTo is
    // the ISO yyyy-MM-dd (or null) from the request envelope.
    public string Check(DateTime postingDate, string closedTo)
    {
        // A null closed_to skips the envelope check entirely. The check is on-or-before, so a
        // posting dated on closed_to itself is denied.
        if (closedTo != null)
        {
            if (!DateTime.TryParseExact(closedTo, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var closedToDate))
                return "ledger_period_closed: Invalid closed_to date; nothing was written to Sage.";
            // Both sides are truncated to .Date, so a posting later on the closed_to day is still
            // denied.
            if (postingDate.Date <= closedToDate.Date)
                return $"ledger_period_closed: {postingDate:yyyy-MM-dd} is on or before {closedToDate:yyyy-MM-dd}; nothing was written to Sage.";
        }

        // Runs only when the lock was read and is enabled. An unread lock passes Check and
        // surfaces only through Note, so callers need both.
        if (_state.Ok && _state.ClosedLedgerEnabled == true && _state.ClosedLedgerDate != null
            && postingDate.Date < _state.ClosedLedgerDate.Value.Date)
            return $"sage_period_locked: {postingDate:yyyy-MM-dd} is before Sage's lock date {_state.ClosedLedgerDate:yyyy-MM-dd}; nothing was written to Sage.";
        return null;
    }
}
