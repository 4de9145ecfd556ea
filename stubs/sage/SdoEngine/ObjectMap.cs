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
            Pair("NominalRecord", "NOMINAL_LEDGER"),
            Pair("HeaderData", "AUDIT_HEADER"),
            Pair("StockTranRecord", "STOCK_TRAN"),
            Pair("BankRecord", "BANK"),
            Pair("PriceRecord", "PRICE"),
        };

        /// <summary>The table behind an object name (any case), or null.</summary>
        internal static string TableFor(string objectName)
            => Entries.FirstOrDefault(e => string.Equals(e.Key, objectName, StringComparison.OrdinalIgnoreCase)).Value;

        private static KeyValuePair<string, string> Pair(string objectName, string table)
            => new KeyValuePair<string, string>(objectName, table);
    }
}
