namespace SageConnector.Common.Services;

/// <summary>
/// A single, app-wide record of whether this app-instance is in the middle of
/// something that we would lose by being updated or shut down.
///
/// For the whole process to be "in hand" means nothing is in it.
///
/// Nothing about a request belongs here. If it is something that needs answering,
/// it belongs on that app's existing surface. Call sites simply enter and exit
/// around their work, so the occupancy itself stays in one place.
/// </summary>
public static class WorkInHand
{
    private static readonly object Lock = new();
    private static readonly Dictionary<long, string> Active = new();
    private static long _next;
    private static DateTime _lastActiveUtc = DateTime.MinValue;

    /// <summary>
    /// Marks the app as busy until the returned value is disposed. Scope it
    /// tightly, around the synchronous work only, and never hold one across an
    /// await on anything we don't control.
    /// </summary>
    public static IDisposable Begin(string what)
    {
        lock (Lock)
        {
            // Ids start at 1 because of the pre-increment; 0 is kept to mark a ticket that has
            // already been released.
            var id = ++_next;
            Active[id] = what;
            // Entering counts as activity as well as leaving, so LastActiveUtc moves at both the
            // start and the end of the work.
            _lastActiveUtc = DateTime.UtcNow;
            return new Ticket(id);
        }
    }

    /// <summary>What is holding it up right now, or null. For the log only; nothing consults this.</summary>
    public static string? Current
    {
        // With several occupants this is any one of them; dictionary enumeration order is not
        // guaranteed to be entry order once ids have been removed.
        get { lock (Lock) return Active.Count == 0 ? null : Active.Values.First(); }
    }

    /// <summary>
    /// When the last occupant entered or left, or <see cref="DateTime.MinValue"/> if there
    /// has never been one this run. "Still busy" and "busy a minute ago" are
    /// not the same answer; the updater needs the latter.
    /// </summary>
    public static DateTime LastActiveUtc
    {
        get { lock (Lock) return _lastActiveUtc; }
    }

    private sealed class Ticket : IDisposable
    {
        private long _id;
        public Ticket(long id) => _id = id;
        public void Dispose()
        {
            lock (WorkInHand.Lock)
            {
                // A second Dispose is a no-op. It neither removes another ticket's entry nor moves
                // LastActiveUtc.
                if (_id == 0) return;
                WorkInHand.Active.Remove(_id);
                _id = 0;
                // Stamping on exit means "busy a minute ago" counts from when the work finished,
                // not from when it began.
                _lastActiveUtc = DateTime.UtcNow;
            }
        }
    }
}
