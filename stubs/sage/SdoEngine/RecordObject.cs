// Stand-in for the accounting package's engine, for local runs and tests.
// A record object: one table of the company database, walked in key order (the key is the table's
// first column), with a Fields collection holding the current row. Edit and Delete hold the row in
// ENGINE_LOCKS; Update writes with parameters and stamps RECORD_MODIFY_DATE where the table has it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SdoStandIn
{
    public class RecordObject
    {
        private const string ModifyDateColumn = "RECORD_MODIFY_DATE";

        private enum Pending { None, Adding, Editing }

        private readonly Workspace _workspace;
        private readonly string _keyColumn;
        private readonly bool _hasModifyDate;

        private List<long> _rowIds;   // the table's rows in key order, read by MoveFirst/MoveLast/Find
        private int _position = -1;
        private long? _currentRowId;  // null: no current row
        private string _currentKey;   // the current row's key as it was read (the lock's key)
        private Pending _pending;

        internal RecordObject(Workspace workspace, string objectName, string table)
        {
            _workspace = workspace;
            Name = objectName;
            TableName = table;

            // cid, name, type, notnull, dflt_value, pk
            var columns = workspace.Rows($"PRAGMA table_info({Quote(table)})")
                .Select(r => new Field(Convert.ToString(r[1]), Convert.ToString(r[2]) ?? ""))
                .ToList();
            Fields = new Fields(this, columns);
            _keyColumn = columns[0].Name;
            _hasModifyDate = columns.Any(c => string.Equals(c.Name, ModifyDateColumn, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The object name it was made under, e.g. SalesRecord.</summary>
        public string Name { get; }
        /// <summary>The table behind it, e.g. SALES_LEDGER.</summary>
        public string TableName { get; }
        public Fields Fields { get; }

        /// <summary>Rows in the table now.</summary>
        public int Count => Convert.ToInt32(_workspace.Scalar($"SELECT COUNT(*) FROM {Quote(TableName)}"), CultureInfo.InvariantCulture);

        public bool MoveFirst()
        {
            ReadRowIds();
            return MoveTo(0);
        }

        public bool MoveNext()
        {
            if (_rowIds == null)
                ReadRowIds();
            return MoveTo(_position + 1);
        }

        public bool MoveLast()
        {
            ReadRowIds();
            return MoveTo(_rowIds.Count - 1);
        }

        /// <summary>
        /// Loads the first row, in key order, whose key equals the key field's Value (or, when
        /// <paramref name="partial"/>, starts with it).
        /// </summary>
        public bool Find(bool partial)
        {
            _workspace.EnsureConnected();
            var key = Fields.Item(_keyColumn).Value;
            if (key == null || key is DBNull)
                return false;
            var value = Workspace.ToDbValue(key);
            var where = partial
                ? $"substr({Quote(_keyColumn)}, 1, length(?)) = ?"
                : $"{Quote(_keyColumn)} = ?";
            var args = partial ? new[] { value, value } : new[] { value };
            var found = _workspace.Scalar(
                $"SELECT rowid FROM {Quote(TableName)} WHERE {where} ORDER BY {Quote(_keyColumn)}, rowid LIMIT 1", args);
            if (found == null || found is DBNull)
                return false;
            ReadRowIds();
            return MoveTo(_rowIds.IndexOf(Convert.ToInt64(found, CultureInfo.InvariantCulture)));
        }

        /// <summary>Clears the fields for a new row; Update inserts it.</summary>
        public void AddNew()
        {
            _workspace.EnsureConnected();
            CancelPending();
            foreach (var field in Fields.All)
                field.Reset(null);
            _currentRowId = null;
            _currentKey = null;
            _pending = Pending.Adding;
        }

        /// <summary>Holds the current row for this workspace; Update writes it.</summary>
        public bool Edit()
        {
            _workspace.EnsureConnected();
            if (_currentRowId == null)
                return false;
            _workspace.Lock(TableName, _currentKey);
            _pending = Pending.Editing;
            return true;
        }

        /// <summary>Inserts the row begun by AddNew, or writes the changed fields of the row held by Edit.</summary>
        public bool Update()
        {
            _workspace.EnsureConnected();
            var changed = Fields.All.Where(f => f.Changed
                && !(_hasModifyDate && string.Equals(f.Name, ModifyDateColumn, StringComparison.OrdinalIgnoreCase))).ToList();
            var names = changed.Select(f => f.Name).ToList();
            var values = changed.Select(f => f.DbValue()).ToList();
            if (_hasModifyDate)
            {
                names.Add(ModifyDateColumn);
                values.Add(Workspace.Now());
            }

            long rowId;
            try
            {
                if (_pending == Pending.Adding)
                {
                    if (names.Count == 0)
                        return false;
                    _workspace.Execute(
                        $"INSERT INTO {Quote(TableName)} ({string.Join(", ", names.Select(Quote))}) VALUES ({string.Join(", ", names.Select(_ => "?"))})",
                        values.ToArray());
                    rowId = Convert.ToInt64(_workspace.Scalar("SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
                }
                else if (_pending == Pending.Editing && _currentRowId != null)
                {
                    rowId = _currentRowId.Value;
                    if (names.Count > 0)
                    {
                        values.Add(rowId);
                        _workspace.Execute(
                            $"UPDATE {Quote(TableName)} SET {string.Join(", ", names.Select(n => Quote(n) + " = ?"))} WHERE rowid = ?",
                            values.ToArray());
                    }
                    _workspace.Unlock(TableName, _currentKey);
                }
                else
                {
                    return false; // neither AddNew nor Edit came first
                }
            }
            catch (System.Data.Odbc.OdbcException ex)
            {
                throw new SdoException($"Update failed on {Name}: {ex.Message}", ex);
            }

            _pending = Pending.None;
            ReadRowIds();
            return MoveTo(_rowIds.IndexOf(rowId));
        }

        /// <summary>Deletes the current row, unless another workspace holds it.</summary>
        public bool Delete()
        {
            _workspace.EnsureConnected();
            if (_currentRowId == null)
                return false;
            _workspace.Lock(TableName, _currentKey);
            try
            {
                _workspace.Execute($"DELETE FROM {Quote(TableName)} WHERE rowid = ?", _currentRowId.Value);
            }
            catch (System.Data.Odbc.OdbcException ex)
            {
                throw new SdoException($"Delete failed on {Name}: {ex.Message}", ex);
            }
            finally
            {
                _workspace.Unlock(TableName, _currentKey);
            }
            _pending = Pending.None;
            // MoveNext goes on to the row after the deleted one.
            if (_rowIds != null && _position >= 0 && _position < _rowIds.Count)
            {
                _rowIds.RemoveAt(_position);
                _position--;
            }
            _currentRowId = null;
            _currentKey = null;
            return true;
        }

        // ---- cursor ----

        private void ReadRowIds()
        {
            _rowIds = _workspace.Rows($"SELECT rowid FROM {Quote(TableName)} ORDER BY {Quote(_keyColumn)}, rowid")
                .Select(r => Convert.ToInt64(r[0], CultureInfo.InvariantCulture))
                .ToList();
            _position = -1;
        }

        /// <summary>Loads the row at <paramref name="index"/> of the key order; false past either end.</summary>
        private bool MoveTo(int index)
        {
            _workspace.EnsureConnected();
            CancelPending();
            while (index >= 0 && index < _rowIds.Count)
            {
                var row = _workspace.Rows($"SELECT * FROM {Quote(TableName)} WHERE rowid = ?", _rowIds[index]).FirstOrDefault();
                if (row != null)
                {
                    _position = index;
                    _currentRowId = _rowIds[index];
                    var fields = Fields.All;
                    for (int i = 0; i < fields.Count && i < row.Length; i++)
                        fields[i].Reset(row[i]);
                    _currentKey = KeyText(fields[0].Value);
                    return true;
                }
                _rowIds.RemoveAt(index); // deleted since the order was read
            }
            _position = index < 0 ? -1 : _rowIds.Count;
            _currentRowId = null;
            _currentKey = null;
            return false;
        }

        /// <summary>Leaving a row drops an unfinished AddNew or Edit, and the lock Edit took.</summary>
        private void CancelPending()
        {
            if (_pending == Pending.Editing && _currentKey != null && _workspace.Connected)
                _workspace.Unlock(TableName, _currentKey);
            _pending = Pending.None;
        }

        private static string KeyText(object key) => Convert.ToString(key, CultureInfo.InvariantCulture) ?? "";

        internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>The fields of a record object, in column order.</summary>
    public class Fields : IEnumerable
    {
        private readonly RecordObject _owner;

        internal Fields(RecordObject owner, List<Field> fields)
        {
            _owner = owner;
            All = fields;
        }

        internal List<Field> All { get; }

        public int Count => All.Count;

        /// <summary>A field by column name (any case) or by 1-based position.</summary>
        public Field Item(object nameOrOneBasedIndex)
        {
            if (nameOrOneBasedIndex is int || nameOrOneBasedIndex is short || nameOrOneBasedIndex is long || nameOrOneBasedIndex is byte)
            {
                var index = Convert.ToInt32(nameOrOneBasedIndex, CultureInfo.InvariantCulture);
                if (index >= 1 && index <= All.Count)
                    return All[index - 1];
            }
            else
            {
                var name = Convert.ToString(nameOrOneBasedIndex, CultureInfo.InvariantCulture);
                var field = All.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field != null)
                    return field;
            }
            throw new SdoException($"Field {nameOrOneBasedIndex} not found on {_owner.Name}");
        }

        [System.Runtime.CompilerServices.IndexerName("Field")]
        public Field this[object nameOrOneBasedIndex] => Item(nameOrOneBasedIndex);

        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }

    /// <summary>One column of the current row.</summary>
    public class Field
    {
        private object _value;

        internal Field(string name, string declaredType)
        {
            Name = name;
            DeclaredType = declaredType.ToUpperInvariant();
        }

        public string Name { get; }
        /// <summary>The column's declared type in the database, e.g. VARCHAR(60), DATE, TIMESTAMP.</summary>
        public string DeclaredType { get; }

        /// <summary>The current row's value (null for SQL NULL). Setting it marks the field for the next Update.</summary>
        public object Value
        {
            get => _value;
            set
            {
                _value = value is DBNull ? null : value;
                Changed = true;
            }
        }

        internal bool Changed { get; private set; }

        internal void Reset(object value)
        {
            _value = value;
            Changed = false;
        }

        /// <summary>The value to write: a date alone for a DATE column, else as Workspace.ToDbValue gives it.</summary>
        internal object DbValue()
        {
            if (DeclaredType == "DATE")
            {
                if (_value is DateTime d) return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (_value is DateTimeOffset o) return o.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return Workspace.ToDbValue(_value);
        }
    }
}
