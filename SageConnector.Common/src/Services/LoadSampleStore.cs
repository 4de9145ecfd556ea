using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace SageConnector.Common.Services;

// Connector-side persistence for load history and the unsent-sample outbox.
public static class LoadSampleStore
{
    public sealed class State
    {
        public List<SageLoadMonitor.HourState> Hours { get; set; } = new();
        // Delivery order.
        public List<SageLoadMonitor.HourSample> Unsent { get; set; } = new();
    }

    /// <summary>
    /// Writes to a .tmp sibling and then moves it over path, so an interrupted write leaves the
    /// previous file intact.
    /// </summary>
    public static void Save(string path, SageLoadMonitor monitor,
        IEnumerable<SageLoadMonitor.HourSample> unsent)
    {
        var state = new State { Hours = monitor.ExportHours(), Unsent = unsent.ToList() };
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, path, overwrite: true);
    }

    // Restores the monitor's hours and returns the outbox for the service.
    // Fault-tolerant: a missing, unreadable or corrupt file loads as empty.
    public static List<SageLoadMonitor.HourSample> Load(string path, SageLoadMonitor monitor)
    {
        try
        {
            if (!File.Exists(path)) return new();
            var state = JsonSerializer.Deserialize<State>(File.ReadAllText(path));
            // A file holding JSON null deserializes to null; it loads as empty and leaves the
            // monitor's hours untouched.
            if (state == null) return new();
            monitor.ImportHours(state.Hours);
            // Null entries are skipped; the newest MaxPendingHours samples are
            // kept, matching the monitor's queue cap.
            return (state.Unsent ?? new()).Where(u => u != null).OrderBy(u => u.HourStartUtc)
                .TakeLast(monitor.MaxPendingHours).ToList();
        }
        catch
        {
            return new();
        }
    }
}
