// Stand-in for the accounting package's engine, for local runs and tests.
// A posting object: a header and its items, written together by one Update in one database
// transaction. The header key, when not set, is the next number of the header table; each item's
// link column takes it (and ITEM_NUMBER, where the item table has it and it is unset, the item's
// place). A header dated before the company's lock date (COMPANY.LOCK_DATE with
// CLOSED_LEDGER_ENABLED = 1) is refused. A transaction on a customer or supplier moves that
// account's balance, as the package's posting does. The tables are named in ObjectMap.Postings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SdoStandIn
{
    public class PostingObject
    {
        private readonly Workspace _workspace;
        private readonly PostingEntry _entry;
        private bool _posted;

        internal PostingObject(Workspace workspace, PostingEntry entry)
        {
            _workspace = workspace;
            _entry = entry;
            Name = entry.Name;
            Header = new RecordObject(workspace, entry.HeaderTable, entry.HeaderTable);
            Header.AddNew();
            Items = new PostingItems(workspace, entry.ItemTable);
        }

        /// <summary>The object name it was made under, e.g. TransactionPost.</summary>
        public string Name { get; }
        /// <summary>The header row; after Update its key field holds the posted key.</summary>
        public RecordObject Header { get; }
        public PostingItems Items { get; }

        /// <summary>
        /// Posts the header and its items. Throws SdoException when the date is in a closed period or
        /// the database refuses a row; then nothing is written. False when already posted.
        /// </summary>
        public bool Update()
        {
            _workspace.EnsureConnected();
            if (_posted)
                return false;
            RefuseClosedPeriod();

            _workspace.InTransaction(() =>
            {
                var key = Header.Fields.Item(_entry.KeyColumn);
                if (key.Value == null || Convert.ToInt64(key.Value, CultureInfo.InvariantCulture) == 0)
                    key.Value = Convert.ToInt64(_workspace.Scalar(
                        $"SELECT COALESCE(MAX({RecordObject.Quote(_entry.KeyColumn)}), 0) + 1 FROM {RecordObject.Quote(_entry.HeaderTable)}"),
                        CultureInfo.InvariantCulture);
                if (!Header.Update())
                    throw new SdoException($"Update failed on {Name}: no header fields set");
                var posted = Header.Fields.Item(_entry.KeyColumn).Value;
                var number = 0;
                foreach (var item in Items.All)
                {
                    number++;
                    item.Fields.Item(_entry.LinkColumn).Value = posted;
                    // Order and invoice lines are numbered in the order added, unless the caller numbered them.
                    var itemNumber = item.Fields.All.FirstOrDefault(f => f.Name == "ITEM_NUMBER");
                    if (itemNumber != null && itemNumber.Value == null)
                        itemNumber.Value = number;
                    item.Update();
                }
                MoveAccountBalance();
            });
            _posted = true;
            return true;
        }

        /// <summary>
        /// A transaction on a customer (type S..) or supplier (P..) moves that account's balance by its
        /// gross: up for an invoice, down for a credit, receipt or payment.
        /// </summary>
        private void MoveAccountBalance()
        {
            if (_entry.HeaderTable != "AUDIT_HEADER")
                return;
            var type = Convert.ToString(Header.Fields.Item("TYPE").Value, CultureInfo.InvariantCulture) ?? "";
            var ledger = type.StartsWith("S") ? "SALES_LEDGER" : type.StartsWith("P") ? "PURCHASE_LEDGER" : null;
            if (ledger == null)
                return;
            var gross = Convert.ToDouble(Header.Fields.Item("GROSS_AMOUNT").Value ?? 0, CultureInfo.InvariantCulture);
            _workspace.Execute($"UPDATE {ledger} SET BALANCE = BALANCE + ?, RECORD_MODIFY_DATE = ? WHERE ACCOUNT_REF = ?",
                type.EndsWith("I") ? gross : -gross, Workspace.Now(), Header.Fields.Item("ACCOUNT_REF").Value);
        }

        private void RefuseClosedPeriod()
        {
            var date = AsDate(Header.Fields.Item(_entry.DateColumn).Value);
            if (date == null)
                return;
            var company = _workspace.Rows("SELECT LOCK_DATE, CLOSED_LEDGER_ENABLED FROM COMPANY").FirstOrDefault();
            if (company == null || Convert.ToInt32(company[1] ?? 0, CultureInfo.InvariantCulture) != 1)
                return;
            var lockDate = AsDate(company[0]);
            if (lockDate != null && date.Value < lockDate.Value)
                throw new SdoException("The date is in a closed period");
        }

        private static DateTime? AsDate(object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime d: return d.Date;
                case DateTimeOffset o: return o.LocalDateTime.Date;
                default:
                    var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                    if (DateTime.TryParseExact(text, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "dd-MM-yyyy" },
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                        return parsed.Date;
                    throw new SdoException($"Invalid date {text}");
            }
        }
    }

    /// <summary>The items of a posting object, in the order added.</summary>
    public class PostingItems : IEnumerable
    {
        private readonly Workspace _workspace;
        private readonly string _table;

        internal PostingItems(Workspace workspace, string table)
        {
            _workspace = workspace;
            _table = table;
        }

        internal List<RecordObject> All { get; } = new List<RecordObject>();

        public int Count => All.Count;

        /// <summary>A new item; its fields are written by the posting's Update.</summary>
        public RecordObject Add()
        {
            var item = new RecordObject(_workspace, _table, _table);
            item.AddNew();
            All.Add(item);
            return item;
        }

        /// <summary>1-based.</summary>
        public RecordObject Item(int index)
        {
            if (index < 1 || index > All.Count)
                throw new SdoException($"Item {index} not found");
            return All[index - 1];
        }

        public IEnumerator GetEnumerator() => All.GetEnumerator();
    }
}
