// Stand-in for the accounting package's engine, for local runs and tests.
// The one place that says which tables of the company database are objects, and under which name.
// A table not listed here (users, the engine's own logins and locks) is not an object. A later round
// that adds tables to schema.sql adds their lines here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SdoStandIn
{
    internal static class ObjectMap
    {
        /// <summary>Object name and table, in the order ObjectNames lists them.</summary>
        internal static readonly IReadOnlyList<KeyValuePair<string, string>> Entries = new[]
        {
            Pair("SetupData", "COMPANY"),
            Pair("SalesRecord", "SALES_LEDGER"),
            Pair("PurchaseRecord", "PURCHASE_LEDGER"),
            Pair("StockRecord", "STOCK"),
            Pair("StockTranRecord", "STOCK_TRAN"),
            Pair("BankRecord", "BANK"),
            Pair("PriceRecord", "PRICE"),
            Pair("PriceListRecord", "PRICE_LIST"),
            Pair("NominalRecord", "NOMINAL_LEDGER"),
            Pair("HeaderData", "AUDIT_HEADER"),
            Pair("UsageData", "AUDIT_USAGE"),
            Pair("SopData", "SALES_ORDER"),
            Pair("SopItem", "SOP_ITEM"),
            Pair("PopData", "PURCHASE_ORDER"),
            Pair("PopItem", "POP_ITEM"),
            Pair("InvoiceData", "INVOICE"),
            Pair("InvoiceItem", "INVOICE_ITEM"),
            Pair("DiscountSettings", "DISCOUNT_SETTINGS"),
            Pair("StockDiscount", "STOCK_DISCOUNT"),
        };

        /// <summary>
        /// Posting objects: a header table and its item table written together by one Update. The
        /// header key is the header table's first column; each item's link column takes it; the header's
        /// date column is checked against the company's closed period.
        /// </summary>
        internal static readonly IReadOnlyList<PostingEntry> Postings = new[]
        {
            new PostingEntry("TransactionPost", "AUDIT_HEADER", "AUDIT_SPLIT", "TRAN_NUMBER", "HEADER_NUMBER", "DATE"),
            new PostingEntry("InvoicePost", "INVOICE", "INVOICE_ITEM", "INVOICE_NUMBER", "INVOICE_NUMBER", "INVOICE_DATE"),
            new PostingEntry("SopPost", "SALES_ORDER", "SOP_ITEM", "ORDER_NUMBER", "ORDER_NUMBER", "ORDER_DATE"),
            new PostingEntry("PopPost", "PURCHASE_ORDER", "POP_ITEM", "ORDER_NUMBER", "ORDER_NUMBER", "ORDER_DATE"),
        };

        /// <summary>The posting behind an object name (any case), or null.</summary>
        internal static PostingEntry PostingFor(string objectName)
            => Postings.FirstOrDefault(p => string.Equals(p.Name, objectName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The table behind an object name (any case), or null.</summary>
        internal static string TableFor(string objectName)
            => Entries.FirstOrDefault(e => string.Equals(e.Key, objectName, StringComparison.OrdinalIgnoreCase)).Value;

        private static KeyValuePair<string, string> Pair(string objectName, string table)
            => new KeyValuePair<string, string>(objectName, table);
    }

    /// <summary>One posting object: its name, header and item tables, key, link and date columns.</summary>
    internal sealed class PostingEntry
    {
        internal PostingEntry(string name, string headerTable, string itemTable, string keyColumn, string linkColumn, string dateColumn)
        {
            Name = name;
            HeaderTable = headerTable;
            ItemTable = itemTable;
            KeyColumn = keyColumn;
            LinkColumn = linkColumn;
            DateColumn = dateColumn;
        }

        internal string Name { get; }
        internal string HeaderTable { get; }
        internal string ItemTable { get; }
        internal string KeyColumn { get; }
        internal string LinkColumn { get; }
        internal string DateColumn { get; }
    }
}
