using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SageConnector.Common.Config;

namespace SageConnector.Common.Reporting;

/// <summary>
/// The local queue that no network problem can lose, and the one thing in here
/// that every part calls. Writes are synchronous and short.
///
/// Every shipping process (the supervisor with its companies, and the updater)
/// appends its own entries to its own file, and the supervisor ships all of
/// them. One place holding the queue means every caller writes to it in the
/// same form, with the same file names and the same directory.
/// </summary>
public static class ReportOutbox
{
    /// <summary>
    /// Ships treats these two process names as shipped for every company; any other process name is
    /// matched against a company name.
    /// </summary>
    public const string Supervisor = "supervisor";
    public const string Updater = "updater";
    /// <summary>
    /// Null fields are left out of each written line rather than written as null.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    private static readonly object WriteLock = new();
    /// <summary>
    /// Per-run counter used in entry ids, so two entries with the same tick still get different
    /// ids.
    /// </summary>
    private static long _seq;
    /// <summary>
    /// Name of the file that has already had its cap notice in this run, so each file gets one
    /// notice.
    /// </summary>
    private static string? _overflowedFile;
  
    /// <summary>
    /// 2 MiB (2,097,152 bytes) per process file per UTC day.
    /// </summary>
    public const long MaxBytesPerDay = 2L * 1024 * 1024;

    /// <summary>
    /// The same message from the same process is written once per window;
    /// repeats within it are only counted, and the count is added to the next
    /// one that gets written.
    /// </summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Keyed by process, level and message. Holds when the last copy was written and how many
    /// copies have been dropped since.
    /// </summary>
    private static readonly Dictionary<string, (DateTime at, int suppressed)> Recent = new();

    public static string Dir => Path.Combine(ConnectorConfig.AppDataDirectory, "outbox");

    /// <summary>
    /// Does the file at <paramref name="fileName"/> belong to this company?
    /// Your own, the supervisor's and the updater's. One predicate, so getting
    /// shipped and marked are answers to the same question.
    /// </summary>
    public static bool Ships(string company, string fileName)
    {
        var owner = ProcessOf(fileName);
        // The company match ignores case.
        return owner == Supervisor || owner == Updater
               || string.Equals(owner, company, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the file belongs to, from its name: <c>name-yyyyMMdd.jsonl</c>, so
    /// no file has to be read to tell whose it is.
    /// </summary>
    private static string ProcessOf(string fileName)
    {
        var stem = Path.GetFileNameWithoutExtension(fileName); // testnode-20260912
        // The last dash is used, so a process name may contain dashes: "a-b-yyyyMMdd" gives "a-b".
        var dash = stem.LastIndexOf('-');
        // A name with no dash, or one whose only dash comes first, is taken whole.
        return dash > 0 ? stem[..dash] : stem;
    }

    /// <param name="utc">The entry's UTC time; the file is named after its day.</param>
    public static string FileFor(string process, DateTime utc) => Path.Combine(Dir, $"{process}-{utc:yyyyMMdd}.jsonl");

    public static void Append(ReportEntry entry)
    {
        try
        {
            lock (WriteLock)
            {
                // 10-minute cap.
                var key = $"{entry.Process}\u0001{entry.Level}\u0001{entry.Message}";
                // The window runs from the last written copy, not the last seen one, so a steady
                // repeat still writes one line per window.
                if (Recent.TryGetValue(key, out var seen) && entry.At - seen.at < RepeatWindow)
                {
                    Recent[key] = (seen.at, seen.suppressed + 1);  
                    return;                                        
                }

                // When the key is new, seen is the default (0 suppressed), so no count is added.
                if (seen.suppressed > 0)
                    entry.Message += $" (and {seen.suppressed} more like it in the previous {RepeatWindow.TotalMinutes:0} min)";
                Recent[key] = (entry.At, 0);
                // Bounds memory. Clearing also forgets pending suppressed counts, so the next copy
                // of each message is written without a count.
                if (Recent.Count > 500) Recent.Clear();    

                Directory.CreateDirectory(Dir);
                var file = FileFor(entry.Process, entry.At);
                var name = Path.GetFileName(file);
                // Size is checked before writing, so the file can pass the cap by one line and
                // then the notice.
                var size = File.Exists(file) ? new FileInfo(file).Length : 0L;
                if (size >= MaxBytesPerDay)
                {
                    // From here, entries for that file are dropped until the UTC day changes, and
                    // with it the file name.
                    if (_overflowedFile == name) return; // nothing more until tomorrow
                    _overflowedFile = name;
                    // The entry that crossed the cap is replaced by the notice and is not written.
                    entry = new ReportEntry
                    {
                        At = entry.At, Level = "Warning", Process = entry.Process, Version = entry.Version,
                        Context = nameof(ReportOutbox),
                        Message = $"Reporting stopped for today: this process has written {MaxBytesPerDay / 1024 / 1024} MB of " +
                                  $"warnings. The rest are only in the log files on the machine."
                    };
                }

                // Any Id the caller set is replaced. Example: "updater-<ticks>-42".
                entry.Id = $"{entry.Process}-{entry.At.Ticks}-{Interlocked.Increment(ref _seq)}";
                // One JSON object per line. The trailing \n is what marks a line as complete for
                // ReadPending.
                var line = JsonSerializer.Serialize(entry, Json) + "\n";
                // FileShare.ReadWrite lets ReadPending read while this appends. The lock only
                // orders writers within this process.
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                var bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        catch
        {
            // Writing about a failure can't report that writing about a failure failed. The log file has this one.
        }
    }

    /// <summary>
    /// Holds the whole queue for two weeks. If the site has not taken the
    /// entries in that long, the extra days of history are the least of
    /// anyone's problems.
    /// </summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(14);

    /// <summary>
    /// Deletes whole files that have not been written to for <see cref="KeepFor"/>.
    /// </summary>
    public static void Prune()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var file in Directory.GetFiles(Dir, "*.jsonl"))
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) > KeepFor)
                    File.Delete(file);
        }
        catch {  }
    }

    /// <summary>
    /// Everything from the positions after the last delivery, one read per
    /// file rather than the whole thing. The queue itself holds up to 14 days
    /// so that it survives being down, but what is sitting in it on a normal
    /// day is what arrived since the supervisor last sent some.
    /// </summary>
    public static ReportBatch ReadPending(string company, int max = 200)
    {
        var batch = new ReportBatch();
        try
        {
            if (!Directory.Exists(Dir)) return batch;
            var cursor = LoadCursor(company);
            // Oldest day first across all processes, by the yyyyMMdd suffix, then by full name
            // within a day.
            foreach (var file in Directory.GetFiles(Dir, "*.jsonl")
                         .Where(f => Ships(company, f))
                         .OrderBy(f => Path.GetFileNameWithoutExtension(f).Substring(Path.GetFileNameWithoutExtension(f).LastIndexOf('-') + 1))
                         .ThenBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(file);
                // A file with no cursor entry is read from byte 0.
                cursor.TryGetValue(name, out var from);
                byte[] bytes;
                // Writers may keep appending, and Prune may delete the file, while it is held open
                // here.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read,FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Nothing past the cursor, so the file is skipped.
                    if (stream.Length <= from) continue;
                    stream.Seek(from, SeekOrigin.Begin);
                    // The length is a snapshot; bytes appended after it wait for the next pass.
                    bytes = new byte[stream.Length - from];
                    var read = 0;
                    while (read < bytes.Length)
                    {
                        var n = stream.Read(bytes, read, bytes.Length - read);
                        if (n == 0) break;
                        read += n;
                    }
                    // Keep only the bytes actually read if the file came up short.
                    if (read < bytes.Length) Array.Resize(ref bytes, read);
                }
                var end = from;
                var lineStart = 0;
                // Stops at max entries. Bytes after the line that reached max are left for a later
                // pass.
                for (var i = 0; i < bytes.Length && batch.Entries.Count < max; i++)
                {
                    if (bytes[i] != '\n') continue;
                    var line = Encoding.UTF8.GetString(bytes, lineStart, i - lineStart);
                    lineStart = i + 1;
                    // The end moves just past each newline, blank and unparsable lines included,
                    // so those lines are not read again. Example: from 100 with a newline at
                    // bytes[49] gives end 150.
                    end = from + lineStart;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        var entry = JsonSerializer.Deserialize<ReportEntry>(line, Json);
                        if (entry != null) batch.Entries.Add(entry);
                    }
                    catch { /* a line that is not valid JSON is skipped */ }
                }

                // A trailing line with no newline yet does not move the end, so a half-written
                // line is picked up once it is complete.
                if (end > from) batch.EndPositions[name] = end;
                // max counts across all files, not per file.
                if (batch.Entries.Count >= max) break;
            }
        }
        catch { 
                /* can't read the queue */
        }

        return batch;
    }

    /// <summary>Deliveries are per company because companies have been separate ingest keys since the start. Any one of them gets through, the rest catch up.</summary>
    public static void MarkDelivered(string company, ReportBatch batch)
    {
        try
        {
            var cursor = LoadCursor(company);
            // Only files in this batch move forward; the others keep their saved position.
            foreach (var (name, end) in batch.EndPositions)
                cursor[name] = end;
            // Forget files that no longer exist.
            foreach (var name in cursor.Keys.Where(k => !File.Exists(Path.Combine(Dir, k))).ToList())
                cursor.Remove(name);
            var path = CursorPath(company);
            // Written to a temp file and renamed over the old one, so a failure mid-write leaves
            // the previous cursor whole.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(cursor));
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // the entries are sent again next time
        }
    }

    /// <summary>
    /// The ".json" name means the "*.jsonl" scans never pick up a cursor, or its .tmp, as a queue
    /// file.
    /// </summary>
    private static string CursorPath(string company) => Path.Combine(Dir, $"cursor.{company}.json");

    /// <summary>
    /// A missing or unreadable cursor gives an empty one, so every shipping file is sent again from
    /// the start and the site drops repeats by Id.
    /// </summary>
    private static Dictionary<string, long> LoadCursor(string company)
    {
        try
        {
            var path = CursorPath(company);
            if (File.Exists(path)) return JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(path)) ?? new();
        }
        catch { /* an unreadable cursor means starting from the beginning */ }

        return new Dictionary<string, long>();
    }
}
