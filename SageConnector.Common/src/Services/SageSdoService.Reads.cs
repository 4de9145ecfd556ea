using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The entity reads of ISageService (delta reads, key lists), from the company data over the
// ODBC DSN that SageOdbcDsn names.
//
// A delta read (a modifiedSince or since other than null or DateTime.MinValue) takes the rows
// whose RECORD_MODIFY_DATE is at or after that time, in the package's local time (see Bound); a
// row with no stamp is met only by a full read. Deleted records
// (RECORD_DELETED = 1) are left out of full reads and key lists, so a full sync's key list never
// keeps a deleted record alive on the server; a delta leaves them out too, except where the model
// has a sage_deleted field, which then carries the delete.
public partial class SageSdoService
{
    /// <summary>The form the package stores its modify stamps in ('yyyy-MM-dd HH:mm:ss').</summary>
    private const string StampFormat = "yyyy-MM-dd HH:mm:ss";

    private const string ModifiedSince = "RECORD_MODIFY_DATE >= ?";
    private const string NotDeleted = "RECORD_DELETED = 0";

    // Where a model's JSON name is not its column's name in lower case, the column it reads from.
    private static readonly Dictionary<string, string> ProductColumns = new()
    {
        ["sage_stock_code"] = "STOCK_CODE",
        ["sale_price"] = "SALES_PRICE",
    };

    private static readonly Dictionary<string, string> CustomerColumns = new()
    {
        ["sage_account_ref"] = "ACCOUNT_REF",
        ["sage_deleted"] = "RECORD_DELETED",
    };

    private static readonly Dictionary<string, string> SupplierColumns = new()
    {
        ["sage_account_ref"] = "ACCOUNT_REF",
        ["sage_memo"] = "MEMO",
        ["sage_deleted"] = "RECORD_DELETED",
    };

    private static readonly Dictionary<string, string> InvoiceColumns = new()
    {
        ["sage_invoice_number"] = "INVOICE_NUMBER",
        ["sage_account_ref"] = "ACCOUNT_REF",
        ["sage_deleted"] = "RECORD_DELETED",
    };

    // order_number is the sender's own number, kept in CUST_ORDER_NUMBER; ORDER_NUMBER is Sage's.
    private static readonly Dictionary<string, string> SalesOrderColumns = new()
    {
        ["sage_order_number"] = "ORDER_NUMBER",
        ["order_number"] = "CUST_ORDER_NUMBER",
        ["sage_account_ref"] = "ACCOUNT_REF",
    };

    private static readonly Dictionary<string, string> PurchaseOrderColumns = new()
    {
        ["sage_order_number"] = "ORDER_NUMBER",
        ["sage_account_ref"] = "ACCOUNT_REF",
    };

    private static readonly Dictionary<string, string> NominalColumns = new()
    {
        ["nominal_code"] = "ACCOUNT_REF",
    };

    private static readonly Dictionary<string, string> PostingColumns = new()
    {
        ["invoice_gross"] = "GROSS_AMOUNT",
    };

    /// <summary>The session the discount settings were last read in (see DiscountSettingsDueForSession).</summary>
    private object? _discountSettingsSession;

    /// <summary>Stands for "no SDO session" when the settings are read over ODBC alone.</summary>
    private static readonly object NoSession = new();

    // ─── Products ────────────────────────────────────────────────────────────

    public List<SageProduct> GetProducts(DateTime? modifiedSince = null)
    {
        // The model has no deleted flag: a deleted product is left out of the delta too, and the
        // full read's codes are the key list the server keeps.
        var sql = "SELECT * FROM STOCK" + Where(NotDeleted, SinceCondition(modifiedSince)) + " ORDER BY STOCK_CODE";
        return Read(sql, Columns<SageProduct>(ProductColumns), SinceArgs(modifiedSince));
    }

    public List<string> GetProductKeys()
        => ReadKeys("product", "SELECT STOCK_CODE FROM STOCK WHERE RECORD_DELETED = 0 ORDER BY STOCK_CODE", "STOCK_CODE");

    public bool ProductExists(string stockCode, out string error)
    {
        try
        {
            var count = Read("SELECT COUNT(*) AS cnt FROM STOCK WHERE STOCK_CODE = ? AND RECORD_DELETED = 0",
                r => r.GetInt32Safe("cnt"), stockCode);
            // A read that answered: a deleted record counts as not there.
            error = null;
            return count.Count > 0 && count[0] > 0;
        }
        catch (Exception ex)
        {
            // Unreadable is not "no": the caller keeps its ledger row on an error.
            error = $"Could not check stock code {stockCode}: {ex.Message}";
            LastError = error;
            _logger?.LogWarning("{Error}", error);
            return false;
        }
    }

    // ─── Bills of materials ──────────────────────────────────────────────────

    public List<SageBillOfMaterials> GetBillsOfMaterials(DateTime? modifiedSince = null)
    {
        modifiedSince = Bound(modifiedSince);
        // The caller reads LastError after an empty full read to tell a failure from a company
        // without assemblies, so it speaks for this read alone.
        LastError = "";
        try
        {
            // An assembly is sent whole: a delta takes every line of each assembly one of whose
            // lines changed.
            var sql = "SELECT * FROM STOCK_COMP"
                + (modifiedSince == null ? "" : " WHERE ASSEMBLY_CODE IN (SELECT ASSEMBLY_CODE FROM STOCK_COMP WHERE " + ModifiedSince + ")")
                + " ORDER BY ASSEMBLY_CODE, SORT_ORDER";
            var component = Columns<SageBomComponent>();
            var rows = Read(sql, r => (Assembly: r.GetStringSafe("ASSEMBLY_CODE"), Level: r.GetInt32Safe("ASSEMBLY_LEVEL"), Line: component(r)),
                SinceArgs(modifiedSince));

            return rows.GroupBy(r => r.Assembly)
                .Select(g => new SageBillOfMaterials
                {
                    AssemblyCode = g.Key,
                    AssemblyLevel = g.First().Level,
                    Components = g.Select(r => r.Line).ToList(),
                })
                .ToList();
        }
        catch (Exception ex)
        {
            LastError = $"Failed to get bills of materials: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            throw;
        }
    }

    // ─── Orders ──────────────────────────────────────────────────────────────

    public List<SageSalesOrder> GetSalesOrders(DateTime? since = null)
        => ReadOrders<SageSalesOrder>("SALES_ORDER", "SOP_ITEM", since, SalesOrderColumns, (o, items) => o.Items = items);

    public List<SagePurchaseOrder> GetPurchaseOrders(DateTime? since = null)
        => ReadOrders<SagePurchaseOrder>("PURCHASE_ORDER", "POP_ITEM", since, PurchaseOrderColumns, (o, items) => o.Items = items);

    public List<string> GetSalesOrderKeys()
        => ReadKeys("sales order", "SELECT ORDER_NUMBER FROM SALES_ORDER WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER", "ORDER_NUMBER");

    public List<string> GetPurchaseOrderKeys()
        => ReadKeys("purchase order", "SELECT ORDER_NUMBER FROM PURCHASE_ORDER WHERE RECORD_DELETED = 0 ORDER BY ORDER_NUMBER", "ORDER_NUMBER");

    /// <summary>
    /// Order headers with their lines. A delta takes the orders stamped since the time and the
    /// orders one of whose lines is, since a line can change while its header does not. Deleted
    /// orders are left out: the models have no deleted flag.
    /// </summary>
    private List<T> ReadOrders<T>(string headers, string lines, DateTime? since,
        Dictionary<string, string> columns, Action<T, List<SageInvoiceItem>> setItems) where T : new()
    {
        since = Bound(since);
        var where = Where(NotDeleted, since == null ? null
            : $"({ModifiedSince} OR ORDER_NUMBER IN (SELECT ORDER_NUMBER FROM {lines} WHERE {ModifiedSince}))");
        var args = since is DateTime bound ? new object?[] { Stamp(bound), Stamp(bound) } : Array.Empty<object?>();

        var map = Columns<T>(columns);
        var orders = Read($"SELECT * FROM {headers}{where} ORDER BY ORDER_NUMBER",
            r => (Number: r.GetInt64Safe("ORDER_NUMBER"), Order: map(r)), args);
        var items = ReadLines($"SELECT * FROM {lines} WHERE ORDER_NUMBER IN (SELECT ORDER_NUMBER FROM {headers}{where}) ORDER BY ORDER_NUMBER, ITEM_NUMBER",
            "ORDER_NUMBER", args);

        foreach (var (number, order) in orders)
            setItems(order, items.TryGetValue(number, out var list) ? list : new List<SageInvoiceItem>());
        return orders.Select(o => o.Order).ToList();
    }

    /// <summary>Document lines (SageInvoiceItem) grouped by the document number in column key.</summary>
    private Dictionary<long, List<SageInvoiceItem>> ReadLines(string sql, string key, object?[] args)
    {
        var line = Columns<SageInvoiceItem>();
        return Read(sql, r => (Number: r.GetInt64Safe(key), Line: line(r)), args)
            .GroupBy(r => r.Number)
            .ToDictionary(g => g.Key, g => g.Select(r => r.Line).ToList());
    }

    // ─── Customers and suppliers ─────────────────────────────────────────────

    public List<SageCustomer> GetCustomers(DateTime? modifiedSince = null)
    {
        modifiedSince = Bound(modifiedSince);
        // A full read leaves deleted accounts out, so its refs are the key list the server keeps;
        // a delta brings them with sage_deleted set, so the server hears of the delete at once.
        var sql = "SELECT * FROM SALES_LEDGER"
            + Where(modifiedSince == null ? NotDeleted : ModifiedSince) + " ORDER BY ACCOUNT_REF";
        var map = Columns<SageCustomer>(CustomerColumns);
        return Read(sql, r =>
        {
            var customer = map(r);
            // The read fills the record's own fields and the extended ones (credit, bank, contact).
            customer.RecordFields = true;
            customer.ExtendedFields = true;
            return customer;
        }, SinceArgs(modifiedSince));
    }

    public List<SageSupplier> GetSuppliers(DateTime? modifiedSince = null)
    {
        modifiedSince = Bound(modifiedSince);
        // Same deleted-row rule as GetCustomers.
        var sql = "SELECT * FROM PURCHASE_LEDGER"
            + Where(modifiedSince == null ? NotDeleted : ModifiedSince) + " ORDER BY ACCOUNT_REF";
        var map = Columns<SageSupplier>(SupplierColumns);
        return Read(sql, r =>
        {
            var supplier = map(r);
            supplier.ExtendedFields = true;
            return supplier;
        }, SinceArgs(modifiedSince));
    }

    public List<SageCustomAlert> GetCustomAlerts()
        => Read("SELECT * FROM CUSTOM_ALERT ORDER BY ALERT_ID", Columns<SageCustomAlert>());

    // ─── Invoices ────────────────────────────────────────────────────────────

    public List<SageInvoice> GetInvoices(DateTime? modifiedSince = null)
    {
        modifiedSince = Bound(modifiedSince);
        // Same deleted-row rule as GetCustomers: sage_deleted carries a delete in a delta.
        var where = Where(modifiedSince == null ? NotDeleted : ModifiedSince);
        var args = SinceArgs(modifiedSince);
        var map = Columns<SageInvoice>(InvoiceColumns);
        var invoices = Read("SELECT * FROM INVOICE" + where + " ORDER BY INVOICE_NUMBER", r =>
        {
            var invoice = map(r);
            invoice.InvoiceType = r.GetInt32Safe("INVOICE_TYPE_CODE") == 2 ? "SC" : "SI";
            return (Number: r.GetInt64Safe("INVOICE_NUMBER"), Invoice: invoice);
        }, args);
        var items = ReadLines("SELECT * FROM INVOICE_ITEM WHERE INVOICE_NUMBER IN (SELECT INVOICE_NUMBER FROM INVOICE"
            + where + ") ORDER BY INVOICE_NUMBER, ITEM_NUMBER", "INVOICE_NUMBER", args);

        foreach (var (number, invoice) in invoices)
            invoice.Items = items.TryGetValue(number, out var list) ? list : new List<SageInvoiceItem>();
        return invoices.Select(i => i.Invoice).ToList();
    }

    public List<string> GetInvoiceKeys()
        => ReadKeys("invoice", "SELECT INVOICE_NUMBER FROM INVOICE WHERE RECORD_DELETED = 0 ORDER BY INVOICE_NUMBER", "INVOICE_NUMBER");

    // Reference-table reads (sent through SendListAsync): a failure counts in ReferenceReadFailures.
    public List<SageInvoiceLineText> GetInvoiceLineTexts(DateTime? modifiedSince = null)
        => ReadReference("invoice line texts",
            "SELECT * FROM INVOICE_ITEM" + Where(SinceCondition(modifiedSince)) + " ORDER BY INVOICE_NUMBER, ITEM_NUMBER",
            Columns<SageInvoiceLineText>(), SinceArgs(modifiedSince));

    public List<SageInvoicePosting> GetInvoicePostings(DateTime? modifiedSince = null)
        => ReadReference("invoice postings",
            "SELECT * FROM INVOICE" + Where(NotDeleted, SinceCondition(modifiedSince)) + " ORDER BY INVOICE_NUMBER",
            Columns<SageInvoicePosting>(PostingColumns), SinceArgs(modifiedSince));

    // ─── Nominal ledger and audit trail ──────────────────────────────────────

    public List<SageNominalAccount> GetNominalAccounts(DateTime? modifiedSince = null)
        => Read("SELECT * FROM NOMINAL_LEDGER" + Where(NotDeleted, SinceCondition(modifiedSince)) + " ORDER BY ACCOUNT_REF",
            Columns<SageNominalAccount>(NominalColumns), SinceArgs(modifiedSince));

    public List<SageTransaction> GetTransactions(DateTime? modifiedSince = null, long? aboveTranNumber = null)
    {
        modifiedSince = Bound(modifiedSince);
        // A deleted transaction stays in the audit trail, so it is read, with its deleted_flag.
        // Null or DateTime.MinValue sets no lower bound: a full read. Otherwise the rows modified
        // since the time, or (with the second cursor) numbered above aboveTranNumber.
        string? condition = null;
        var args = new List<object?>();
        if (modifiedSince != null)
        {
            condition = ModifiedSince;
            args.Add(Stamp(modifiedSince.Value));
            if (aboveTranNumber != null)
            {
                condition = $"({ModifiedSince} OR TRAN_NUMBER > ?)";
                args.Add(aboveTranNumber.Value);
            }
        }

        try
        {
            return Read("SELECT * FROM AUDIT_HEADER" + Where(condition) + " ORDER BY TRAN_NUMBER",
                Columns<SageTransaction>(), args.ToArray());
        }
        catch (Exception ex)
        {
            // The caller tells a failed read by this prefix on a new LastError, and retries
            // without the number cursor.
            LastError = $"Failed to get transactions: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            return new List<SageTransaction>();
        }
    }

    public List<SageTransaction> GetTransactionsForAccounts(IReadOnlyCollection<string> accountRefs)
    {
        var refs = AccountRefList.Normalize(accountRefs);
        var rows = new List<SageTransaction>();
        // An empty list never becomes a query; each query asks for at most MaxPerQuery accounts.
        foreach (var chunk in AccountRefList.Chunk(refs))
        {
            rows.AddRange(Read("SELECT * FROM AUDIT_HEADER WHERE " + AccountRefList.OrChain("ACCOUNT_REF", chunk.Count)
                + " ORDER BY TRAN_NUMBER", Columns<SageTransaction>(), chunk.Cast<object?>().ToArray()));
        }
        return rows.OrderBy(t => t.TransactionNumber).ToList();
    }

    public List<SageInvoiceAllocation> GetInvoiceAllocations(DateTime? modifiedSince = null)
        => Read("SELECT * FROM AUDIT_USAGE" + Where("TYPE = 'SC'", SinceCondition(modifiedSince)) + " ORDER BY USAGE_NUMBER",
            Columns<SageInvoiceAllocation>(), SinceArgs(modifiedSince));

    // ─── Prices and delivery addresses ───────────────────────────────────────

    public List<SageCustomerPrice> GetCustomerPrices(DateTime? modifiedSince = null)
        => Read("SELECT * FROM CUSTOMER_PRICE" + Where(SinceCondition(modifiedSince)) + " ORDER BY PRICE_ID",
            Columns<SageCustomerPrice>(), SinceArgs(modifiedSince));

    public List<SageDeliveryAddress> GetSalesDeliveryAddresses(DateTime? modifiedSince = null)
        => ReadDeliveryAddresses("SALES_DEL_ADDR", modifiedSince);

    public List<SageDeliveryAddress> GetPurchaseDeliveryAddresses(DateTime? modifiedSince = null)
        => ReadDeliveryAddresses("PURCHASE_DEL_ADDR", modifiedSince);

    private List<SageDeliveryAddress> ReadDeliveryAddresses(string table, DateTime? modifiedSince)
        => Read($"SELECT * FROM {table}" + Where(NotDeleted, SinceCondition(modifiedSince)) + " ORDER BY ACCOUNT_REF, ADDRESS_REF",
            Columns<SageDeliveryAddress>(), SinceArgs(modifiedSince));

    // ─── Discounts ───────────────────────────────────────────────────────────

    /// <summary>
    /// True until the discount settings have been read once in the current login session (a new
    /// login makes them due again).
    /// </summary>
    public bool DiscountSettingsDueForSession
        => !ReferenceEquals(_discountSettingsSession, (object?)_workspace ?? NoSession);

    /// <summary>Every product's quantity-break table; null when the read failed (LastError says why).</summary>
    public List<SageProductDiscounts>? GetProductDiscounts()
    {
        try
        {
            var level = Columns<SageDiscountLevel>();
            return Read("SELECT * FROM STOCK_DISCOUNT ORDER BY STOCK_CODE, LEVEL",
                    r => (Code: r.GetStringSafe("STOCK_CODE"), Level: level(r)))
                .GroupBy(r => r.Code)
                .Select(g => new SageProductDiscounts { StockCode = g.Key, Levels = g.Select(r => r.Level).ToList() })
                .ToList();
        }
        catch (Exception ex)
        {
            LastError = $"Failed to get product discounts: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            return null;
        }
    }

    /// <summary>The company's discount settings; null when the read failed (LastError says why).</summary>
    public SageDiscountSettings? GetDiscountSettings()
    {
        try
        {
            var rows = Read("SELECT * FROM DISCOUNT_SETTINGS ORDER BY SETTINGS_ID", Columns<SageDiscountSettings>());
            // A company that never set them has the defaults.
            var settings = rows.Count > 0 ? rows[0] : new SageDiscountSettings();
            _discountSettingsSession = (object?)_workspace ?? NoSession;
            return settings;
        }
        catch (Exception ex)
        {
            LastError = $"Failed to get discount settings: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            return null;
        }
    }

    /// <summary>
    /// A fingerprint of the whole discount set: the same tables give the same text whatever the
    /// order they were read in, and 10 and 10.00 count as the same number.
    /// </summary>
    public static string DiscountFingerprint(List<SageProductDiscounts> set)
    {
        var text = new StringBuilder();
        foreach (var product in (set ?? new List<SageProductDiscounts>()).OrderBy(p => p.StockCode, StringComparer.Ordinal))
        {
            text.Append(product.StockCode).Append('\n');
            foreach (var l in (product.Levels ?? new List<SageDiscountLevel>()).OrderBy(l => l.Level))
            {
                text.Append(l.Level.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(l.Quantity.ToString("G29", CultureInfo.InvariantCulture)).Append('|')
                    .Append(l.DiscountRate.ToString("G29", CultureInfo.InvariantCulture)).Append('\n');
            }
        }
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()))).Replace("-", "");
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    /// <summary>
    /// A key-only read. A failure gives an empty list (never sent, so it prunes nothing) and leaves
    /// its reason in LastError.
    /// </summary>
    private List<string> ReadKeys(string what, string sql, string column)
    {
        try
        {
            return Read(sql, r => Convert.ToString(r.GetValue(r.GetOrdinal(column)), CultureInfo.InvariantCulture) ?? "")
                .Where(k => k.Length > 0).ToList();
        }
        catch (Exception ex)
        {
            LastError = $"Reading {what} keys failed: {ex.Message}";
            _logger?.LogWarning("{Error}", LastError);
            return new List<string>();
        }
    }

    /// <summary>
    /// The time as the package stores its stamps. A DateTime parameter reaches the driver as
    /// 'yyyy-MM-dd HH:mm:ss.fff' text, which sorts after the stored stamp of the same second and
    /// would drop the rows stamped exactly at the bound; the stored form keeps them.
    /// </summary>
    private static string Stamp(DateTime time) => time.ToString(StampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The lower bound of a delta read as the package's stamps hold it: in the local time of the
    /// machine the package stamps on, so a UTC time (the sentinel's last-sync times) is turned
    /// into local time; any other kind is taken as already local. Null or DateTime.MinValue (a
    /// type never synced) is no bound at all, a full read.
    /// </summary>
    private static DateTime? Bound(DateTime? since)
    {
        if (since == null || since.Value == DateTime.MinValue) return null;
        return since.Value.Kind == DateTimeKind.Utc ? since.Value.ToLocalTime() : since.Value;
    }

    private static string? SinceCondition(DateTime? since) => Bound(since) == null ? null : ModifiedSince;

    private static object?[] SinceArgs(DateTime? since)
        => Bound(since) is DateTime bound ? new object?[] { Stamp(bound) } : Array.Empty<object?>();

    /// <summary>" WHERE a AND b" of the conditions given (nulls skipped), or "" when there are none.</summary>
    private static string Where(params string?[] conditions)
    {
        var given = conditions.Where(c => !string.IsNullOrEmpty(c)).ToList();
        return given.Count == 0 ? "" : " WHERE " + string.Join(" AND ", given);
    }

    /// <summary>
    /// A row mapper for a model: each [JsonProperty] member is read from the column of its JSON
    /// name in upper case, or from the column columns names for it. A member whose column the row
    /// does not carry, a null and a value that does not convert leave the member as constructed.
    /// </summary>
    private static Func<OdbcDataReader, T> Columns<T>(IReadOnlyDictionary<string, string>? columns = null) where T : new()
    {
        List<(PropertyInfo Member, int Ordinal)>? plan = null;
        return r =>
        {
            // Worked out from the first row's columns, then kept for the rest of the reader.
            plan ??= Plan(typeof(T), r, columns);
            var item = new T();
            foreach (var (member, ordinal) in plan)
            {
                if (r.IsDBNull(ordinal)) continue;
                var value = ToMember(r.GetValue(ordinal), member.PropertyType);
                if (value != null) member.SetValue(item, value);
            }
            return item;
        };
    }

    private static List<(PropertyInfo, int)> Plan(Type type, OdbcDataReader r, IReadOnlyDictionary<string, string>? columns)
    {
        var ordinals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < r.FieldCount; i++)
            ordinals[r.GetName(i)] = i;

        var plan = new List<(PropertyInfo, int)>();
        foreach (var member in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var json = member.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>()?.PropertyName;
            if (json == null || !member.CanWrite) continue;
            var column = columns != null && columns.TryGetValue(json, out var named) ? named : json.ToUpperInvariant();
            if (ordinals.TryGetValue(column, out var ordinal)) plan.Add((member, ordinal));
        }
        return plan;
    }

    /// <summary>
    /// A column value as the member's type, or null when it does not convert. A date read into a
    /// text member is written 'yyyy-MM-dd' (with the time when it has one); flags are 0/1.
    /// </summary>
    private static object? ToMember(object value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (target == typeof(string))
            {
                if (value is DateTime d)
                    return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : StampFormat, CultureInfo.InvariantCulture);
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (target == typeof(DateTime))
                return value is DateTime dt ? dt : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
            if (target == typeof(bool))
                return value is string s && bool.TryParse(s, out var b) ? b : Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            if (target.IsPrimitive || target == typeof(decimal))
                return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
