// Stand-in for the accounting package's engine, for local runs and tests.
// A workspace: one login to one company. It opens the company's SQLite file through ODBC
// (Driver=SQLite3), checks the user against USERS, records the login in ENGINE_LOGINS and the
// records it holds for edit in ENGINE_LOCKS, and makes the record objects.
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SdoStandIn
{
    public class Workspace
    {
        /// <summary>The database file a company's data path must hold.</summary>
        public const string DatabaseFileName = "company.sqlite";

        internal const string StampFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly int CurrentPid = Process.GetCurrentProcess().Id;
        private static readonly string CurrentHost = Environment.MachineName;

        /// <summary>Workspaces of this process that are connected now, by id.</summary>
        private static readonly HashSet<string> LiveIds = new HashSet<string>();

        private readonly object _sync = new object();
        private readonly string _id = Guid.NewGuid().ToString("N");
        private OdbcConnection _connection;
        private OdbcTransaction _transaction; // set while a posting object writes
        private string _userName;

        internal Workspace(string name, int version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public int Version { get; }
        public bool Connected { get { lock (_sync) return _connection != null; } }

        /// <summary>
        /// Logs in to the company whose database is <paramref name="dataPath"/>/company.sqlite.
        /// Throws SdoException when the files are missing, the login is wrong or the user is
        /// already logged in elsewhere.
        /// </summary>
        public bool Connect(string dataPath, string userName, string password, string reserved)
        {
            lock (_sync)
            {
                if (_connection != null)
                    Disconnect();

                var file = string.IsNullOrWhiteSpace(dataPath) ? null : Path.Combine(dataPath, DatabaseFileName);
                if (file == null || !Directory.Exists(dataPath) || !File.Exists(file))
                    throw new SdoException($"Cannot find all files in data path {dataPath}");

                var connection = new OdbcConnection($"Driver=SQLite3;Database={Path.GetFullPath(file)};Timeout=10000");
                try
                {
                    connection.Open();
                    _connection = connection;

                    var user = Rows("SELECT USER_NAME, PASSWORD FROM USERS WHERE UPPER(USER_NAME) = UPPER(?)", userName ?? "")
                        .FirstOrDefault();
                    if (user == null || !string.Equals(Convert.ToString(user[1]) ?? "", password ?? "", StringComparison.Ordinal))
                        throw new SdoException("Invalid username or password");
                    var canonical = Convert.ToString(user[0]);

                    RemoveStaleHolders();
                    if (Rows("SELECT WORKSPACE_ID FROM ENGINE_LOGINS WHERE UPPER(USER_NAME) = UPPER(?)", canonical).Count > 0)
                        throw new SdoException($"User {canonical} is already in use");
                    try
                    {
                        Execute("INSERT INTO ENGINE_LOGINS (USER_NAME, WORKSPACE_ID, WORKSPACE_NAME, PID, HOST, STARTED) VALUES (?, ?, ?, ?, ?, ?)",
                            canonical, _id, Name, CurrentPid, CurrentHost, Now());
                    }
                    catch (OdbcException)
                    {
                        // Another workspace logged in between the check and the insert.
                        throw new SdoException($"User {canonical} is already in use");
                    }

                    _userName = canonical;
                    lock (LiveIds) LiveIds.Add(_id);
                    return true;
                }
                catch
                {
                    _connection = null;
                    connection.Dispose();
                    throw;
                }
            }
        }

        /// <summary>Logs out: frees this workspace's login and record locks. Safe to call twice.</summary>
        public void Disconnect()
        {
            lock (_sync)
            {
                if (_connection == null)
                    return;
                try
                {
                    Execute("DELETE FROM ENGINE_LOCKS WHERE WORKSPACE_ID = ?", _id);
                    Execute("DELETE FROM ENGINE_LOGINS WHERE WORKSPACE_ID = ?", _id);
                }
                catch (OdbcException)
                {
                    // The rows go stale with this workspace and the next login removes them.
                }
                finally
                {
                    lock (LiveIds) LiveIds.Remove(_id);
                    _connection.Dispose();
                    _connection = null;
                    _userName = null;
                }
            }
        }

        /// <summary>The user this workspace logged in as, or null.</summary>
        public string UserName { get { lock (_sync) return _userName; } }

        /// <summary>Every record object name CreateObject accepts in this company, in a fixed order (posting objects are not listed).</summary>
        public string[] ObjectNames
        {
            get
            {
                var tables = ObjectNamesTables();
                return ObjectMap.Entries.Where(e => tables.Contains(e.Value)).Select(e => e.Key).ToArray();
            }
        }

        private HashSet<string> ObjectNamesTables()
            => new HashSet<string>(
                Rows("SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => Convert.ToString(r[0])),
                StringComparer.OrdinalIgnoreCase);

        public object CreateObject(string objectName)
        {
            EnsureConnected();
            var posting = ObjectMap.PostingFor(objectName);
            if (posting != null)
            {
                var tables = ObjectNamesTables();
                if (!tables.Contains(posting.HeaderTable) || !tables.Contains(posting.ItemTable))
                    throw new SdoException($"Unknown object {objectName}");
                return new PostingObject(this, posting);
            }
            var entry = ObjectMap.Entries.FirstOrDefault(e => string.Equals(e.Key, objectName, StringComparison.OrdinalIgnoreCase));
            if (entry.Key == null || !ObjectNames.Contains(entry.Key))
                throw new SdoException($"Unknown object {objectName}");
            return new RecordObject(this, entry.Key, entry.Value);
        }

        // ---- record locks ----

        /// <summary>Holds (table, key) for this workspace. Throws when a live workspace holds it.</summary>
        internal void Lock(string table, string key)
        {
            lock (_sync)
            {
                foreach (var row in Rows("SELECT WORKSPACE_ID, PID, HOST FROM ENGINE_LOCKS WHERE TABLE_NAME = ? AND RECORD_KEY = ?", table, key))
                {
                    var holder = Convert.ToString(row[0]);
                    if (holder == _id)
                        return;
                    if (HolderAlive(holder, Convert.ToInt32(row[1]), Convert.ToString(row[2])))
                        throw new SdoException("Record is locked by another user");
                    Execute("DELETE FROM ENGINE_LOCKS WHERE WORKSPACE_ID = ?", holder);
                }
                try
                {
                    Execute("INSERT INTO ENGINE_LOCKS (TABLE_NAME, RECORD_KEY, WORKSPACE_ID, PID, HOST, LOCKED_AT) VALUES (?, ?, ?, ?, ?, ?)",
                        table, key, _id, CurrentPid, CurrentHost, Now());
                }
                catch (OdbcException)
                {
                    // Taken by another workspace between the check and the insert.
                    throw new SdoException("Record is locked by another user");
                }
            }
        }

        internal void Unlock(string table, string key)
        {
            lock (_sync)
                Execute("DELETE FROM ENGINE_LOCKS WHERE TABLE_NAME = ? AND RECORD_KEY = ? AND WORKSPACE_ID = ?", table, key, _id);
        }

        // ---- database access, shared by the record objects ----

        /// <summary>Runs <paramref name="work"/> in one database transaction: all of it is written, or none.</summary>
        internal void InTransaction(Action work)
        {
            lock (_sync)
            {
                EnsureConnected();
                _transaction = _connection.BeginTransaction();
                try
                {
                    work();
                    _transaction.Commit();
                }
                catch
                {
                    _transaction.Rollback();
                    throw;
                }
                finally
                {
                    _transaction.Dispose();
                    _transaction = null;
                }
            }
        }

        internal void EnsureConnected()
        {
            if (!Connected)
                throw new SdoException("Not connected");
        }

        internal int Execute(string sql, params object[] args)
        {
            lock (_sync)
            {
                using (var cmd = Command(sql, args))
                    return cmd.ExecuteNonQuery();
            }
        }

        internal object Scalar(string sql, params object[] args)
        {
            lock (_sync)
            {
                using (var cmd = Command(sql, args))
                    return cmd.ExecuteScalar();
            }
        }

        /// <summary>Every row of the result, each as its column values (DBNull as null).</summary>
        internal List<object[]> Rows(string sql, params object[] args)
        {
            lock (_sync)
            {
                var rows = new List<object[]>();
                using (var cmd = Command(sql, args))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        for (int i = 0; i < values.Length; i++)
                            values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        rows.Add(values);
                    }
                }
                return rows;
            }
        }

        private OdbcCommand Command(string sql, object[] args)
        {
            EnsureConnected();
            var cmd = _connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = _transaction;
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, ToDbValue(args[i]));
            return cmd;
        }

        /// <summary>A value as the driver takes it: dates as text, booleans as 0/1, decimals as double.</summary>
        internal static object ToDbValue(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DBNull _: return value;
                case DateTime d: return d.ToString(StampFormat, CultureInfo.InvariantCulture);
                case DateTimeOffset o: return o.LocalDateTime.ToString(StampFormat, CultureInfo.InvariantCulture);
                case bool b: return b ? 1 : 0;
                case decimal m: return (double)m;
                case float f: return (double)f;
                case char c: return c.ToString();
                case Enum e: return Convert.ToInt32(e, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        internal static string Now() => DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture);

        // ---- who is still there ----

        /// <summary>Removes logins and locks whose workspace is gone (its process ended, or it disconnected in this one).</summary>
        private void RemoveStaleHolders()
        {
            var holders = Rows("SELECT WORKSPACE_ID, PID, HOST FROM ENGINE_LOGINS UNION SELECT WORKSPACE_ID, PID, HOST FROM ENGINE_LOCKS");
            foreach (var row in holders)
            {
                var holder = Convert.ToString(row[0]);
                if (HolderAlive(holder, Convert.ToInt32(row[1]), Convert.ToString(row[2])))
                    continue;
                Execute("DELETE FROM ENGINE_LOCKS WHERE WORKSPACE_ID = ?", holder);
                Execute("DELETE FROM ENGINE_LOGINS WHERE WORKSPACE_ID = ?", holder);
            }
        }

        /// <summary>
        /// True while the workspace that wrote a row may still be connected: in this process, while it
        /// is connected; in another process on this machine, while that process runs; on another
        /// machine, always (it cannot be checked from here).
        /// </summary>
        private static bool HolderAlive(string workspaceId, int pid, string host)
        {
            if (!string.Equals(host, CurrentHost, StringComparison.OrdinalIgnoreCase))
                return true;
            if (pid == CurrentPid)
            {
                lock (LiveIds) return LiveIds.Contains(workspaceId);
            }
            if (Directory.Exists("/proc/self"))
                return Directory.Exists("/proc/" + pid.ToString(CultureInfo.InvariantCulture));
            try
            {
                using (var process = Process.GetProcessById(pid))
                    return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false; // no such process
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
