using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The writes of the master records: customers, suppliers, products and stock, nominal accounts,
// price lists.
//
// Every write goes through the engine's record objects (SalesRecord, PurchaseRecord, StockRecord,
// NominalRecord, StockTranRecord, BankRecord, PriceRecord, PriceListRecord), never by SQL, so a
// record the package holds for another user refuses the write with the engine's own message, and
// the next ODBC read sees what was written. A model member is written to the column the reads take
// it from (its JSON name in upper case, or the column the read's map names); balances, stock
// levels and the deleted flag are never written from a model: transactions and stock movements
// own them.
public partial class SageSdoService
{
    /// <summary>Columns a model never writes: ledger-owned amounts, stock levels and the engine's own.</summary>
    private static readonly HashSet<string> LedgerOwnedColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "BALANCE", "QTY_IN_STOCK", "RECORD_DELETED", "RECORD_MODIFY_DATE",
    };

    private static readonly Dictionary<string, string> PriceWriteColumns = new()
    {
        ["reference"] = "PRICE_ID",
    };

    // ─── Products and stock ──────────────────────────────────────────────────

    public bool UpdateProduct(SageProduct product)
    {
        if (string.IsNullOrWhiteSpace(product?.SageStockCode))
            return Refuse("Stock code is required");
        // The card alone (description, prices, reorder level); the quantity in stock moves only
        // with a stock movement.
        return RecordWrite("update product " + product.SageStockCode, ws =>
        {
            dynamic stock = ws.CreateObject("StockRecord");
            if (!FindLive(stock, "STOCK_CODE", product.SageStockCode))
                return $"Product {product.SageStockCode} not found";
            if (!(bool)stock.Edit())
                return $"Product {product.SageStockCode} could not be held for edit";
            Fill(stock, ModelFields(product, ProductColumns), null, false);
            return (bool)stock.Update() ? null : $"Product {product.SageStockCode} was not written";
        });
    }

    public bool CreateProduct(SageProduct product)
    {
        if (string.IsNullOrWhiteSpace(product?.SageStockCode))
            return Refuse("Stock code is required");
        return RecordWrite("create product " + product.SageStockCode, ws =>
        {
            dynamic stock = ws.CreateObject("StockRecord");
            if (!NewOrRevived(stock, "STOCK_CODE", product.SageStockCode))
                return $"Product {product.SageStockCode} already exists";
            Fill(stock, ModelFields(product, ProductColumns), null, true);
            return (bool)stock.Update() ? null : $"Product {product.SageStockCode} was not written";
        });
    }

    public bool AdjustStock(string stockCode, decimal quantityChange, string reason = null)
        => PostStockMovement(stockCode, quantityChange, reason ?? "",
            string.IsNullOrWhiteSpace(reason) ? "Stock adjustment" : reason, null);

    public bool PostStockAdjustment(string stockCode, decimal quantity, string reference, decimal? costPrice = null)
        => PostStockMovement(stockCode, quantity, reference ?? "",
            string.IsNullOrWhiteSpace(reference) ? "Stock adjustment" : reference, costPrice);

    /// <summary>
    /// Posts one adjustment movement (AI in, AO out) in STOCK_TRAN dated today and moves the
    /// product's quantity in stock by it. The product is held first, so a product another user has
    /// open refuses the movement before anything is written.
    /// </summary>
    private bool PostStockMovement(string stockCode, decimal quantity, string reference, string details, decimal? costPrice)
    {
        if (string.IsNullOrWhiteSpace(stockCode))
            return Refuse("Stock code is required");
        if (quantity == 0)
            return Refuse($"A stock adjustment of {stockCode} needs a quantity other than 0");
        return RecordWrite("stock adjustment " + stockCode, ws =>
        {
            dynamic stock = ws.CreateObject("StockRecord");
            if (!FindLive(stock, "STOCK_CODE", stockCode))
                return $"Product {stockCode} not found";
            if (!(bool)stock.Edit())
                return $"Product {stockCode} could not be held for edit";
            try
            {
                var onHand = Number(stock.Fields.Item("QTY_IN_STOCK").Value);
                dynamic tran = ws.CreateObject("StockTranRecord");
                tran.AddNew();
                tran.Fields.Item("STOCK_CODE").Value = stockCode;
                tran.Fields.Item("TYPE").Value = quantity > 0 ? "AI" : "AO";
                tran.Fields.Item("DATE").Value = DateTime.Today;
                tran.Fields.Item("REFERENCE").Value = reference;
                tran.Fields.Item("DETAILS").Value = details;
                tran.Fields.Item("QUANTITY").Value = quantity;
                tran.Fields.Item("QTY_USED").Value = quantity < 0 ? -quantity : 0m;
                tran.Fields.Item("COST_PRICE").Value = costPrice ?? Number(stock.Fields.Item("COST_PRICE").Value);
                tran.Fields.Item("SALES_PRICE").Value = Number(stock.Fields.Item("SALES_PRICE").Value);
                if (!(bool)tran.Update())
                {
                    stock.MoveFirst(); // leaving the row drops the hold
                    return $"The stock movement of {stockCode} was not written";
                }
                stock.Fields.Item("QTY_IN_STOCK").Value = onHand + quantity;
                var moved = false;
                try
                {
                    moved = (bool)stock.Update();
                }
                finally
                {
                    // A movement whose quantity did not land is taken back, so the two stay together.
                    if (!moved) tran.Delete();
                }
                return moved ? null : $"The quantity in stock of {stockCode} was not written";
            }
            catch
            {
                stock.MoveFirst();
                throw;
            }
        });
    }

    // ─── Nominal accounts ────────────────────────────────────────────────────

    public bool CreateNominalAccount(string nominalCode, string name, string bankType, out string error)
    {
        var code = (nominalCode ?? "").Trim();
        var ok = code.Length is > 0 and <= 8 && code.All(char.IsDigit)
            ? RecordWrite("create nominal " + code, ws =>
            {
                dynamic nominal = ws.CreateObject("NominalRecord");
                if (!NewOrRevived(nominal, "ACCOUNT_REF", code))
                    return $"Nominal code {code} already exists";
                nominal.Fields.Item("NAME").Value = name ?? "";
                if (!(bool)nominal.Update())
                    return $"Nominal code {code} was not written";
                // A bank type makes the account a bank as well.
                if (string.IsNullOrWhiteSpace(bankType))
                    return null;
                dynamic bank = ws.CreateObject("BankRecord");
                if (FindKey(bank, "ACCOUNT_REF", code))
                    bank.Edit();
                else
                {
                    bank.AddNew();
                    bank.Fields.Item("ACCOUNT_REF").Value = code;
                }
                bank.Fields.Item("NAME").Value = name ?? "";
                return (bool)bank.Update() ? null : $"Bank {code} was not written";
            })
            : Refuse($"Nominal code '{nominalCode}' is not a code of 1 to 8 digits");
        error = ok ? "" : LastError;
        return ok;
    }

    public bool DeleteNominalAccount(string nominalCode, out string error)
    {
        var code = (nominalCode ?? "").Trim();
        var ok = RecordWrite("delete nominal " + code, ws =>
        {
            dynamic nominal = ws.CreateObject("NominalRecord");
            if (!FindLive(nominal, "ACCOUNT_REF", code))
                return $"Nominal code {code} not found";
            var balance = Number(nominal.Fields.Item("BALANCE").Value);
            if (balance != 0)
                return $"Nominal code {code} has a balance of {balance.ToString("0.00", CultureInfo.InvariantCulture)} and cannot be deleted";
            if (!(bool)nominal.Edit())
                return $"Nominal code {code} could not be held for edit";
            nominal.Fields.Item("RECORD_DELETED").Value = 1;
            if (!(bool)nominal.Update())
                return $"Nominal code {code} was not deleted";
            dynamic bank = ws.CreateObject("BankRecord");
            if (FindKey(bank, "ACCOUNT_REF", code))
                bank.Delete();
            return null;
        });
        error = ok ? "" : LastError;
        return ok;
    }

    // ─── Customers and suppliers ─────────────────────────────────────────────

    public bool CreateCustomer(SageCustomer customer)
        => CreateAccount("SalesRecord", "Customer", customer?.SageAccountRef, customer, CustomerColumns);

    public bool UpdateCustomer(SageCustomer customer, ISet<string> providedFields = null)
        => UpdateAccount("SalesRecord", "Customer", customer?.SageAccountRef, customer, CustomerColumns, providedFields);

    public bool CreateSupplier(SageSupplier supplier)
        => CreateAccount("PurchaseRecord", "Supplier", supplier?.SageAccountRef, supplier, SupplierColumns);

    public bool UpdateSupplier(SageSupplier supplier, ISet<string> providedFields = null)
        => UpdateAccount("PurchaseRecord", "Supplier", supplier?.SageAccountRef, supplier, SupplierColumns, providedFields);

    /// <summary>
    /// Marks the supplier deleted, as the package keeps a deleted account: the next delta read
    /// carries sage_deleted and the key lists leave it out. An account with a balance is refused.
    /// </summary>
    public bool DeleteSupplier(string accountRef)
    {
        if (string.IsNullOrWhiteSpace(accountRef))
            return Refuse("Account reference is required");
        return RecordWrite("delete supplier " + accountRef, ws =>
        {
            dynamic supplier = ws.CreateObject("PurchaseRecord");
            if (!FindLive(supplier, "ACCOUNT_REF", accountRef))
                return $"Supplier {accountRef} not found";
            var balance = Number(supplier.Fields.Item("BALANCE").Value);
            if (balance != 0)
                return $"Supplier {accountRef} has a balance of {balance.ToString("0.00", CultureInfo.InvariantCulture)} and cannot be deleted";
            if (!(bool)supplier.Edit())
                return $"Supplier {accountRef} could not be held for edit";
            supplier.Fields.Item("RECORD_DELETED").Value = 1;
            return (bool)supplier.Update() ? null : $"Supplier {accountRef} was not deleted";
        });
    }

    private bool CreateAccount(string objectName, string what, string? accountRef, object? model, IReadOnlyDictionary<string, string> columns)
    {
        var problem = model == null ? $"{what} data is required" : AccountRefProblem(accountRef);
        if (problem != null)
            return Refuse(problem);
        return RecordWrite($"create {what.ToLowerInvariant()} {accountRef}", ws =>
        {
            dynamic account = ws.CreateObject(objectName);
            if (!NewOrRevived(account, "ACCOUNT_REF", accountRef!))
                return $"{what} {accountRef} already exists";
            Fill(account, ModelFields(model!, columns), null, true);
            return (bool)account.Update() ? null : $"{what} {accountRef} was not written";
        });
    }

    /// <summary>
    /// Writes the fields the event carried (providedFields, the JSON names), or every field when
    /// it names none.
    /// </summary>
    private bool UpdateAccount(string objectName, string what, string? accountRef, object? model,
        IReadOnlyDictionary<string, string> columns, ISet<string>? providedFields)
    {
        if (model == null)
            return Refuse($"{what} data is required");
        if (string.IsNullOrWhiteSpace(accountRef))
            return Refuse("Account reference is required");
        var only = providedFields is { Count: > 0 } ? providedFields : null;
        return RecordWrite($"update {what.ToLowerInvariant()} {accountRef}", ws =>
        {
            dynamic account = ws.CreateObject(objectName);
            if (!FindLive(account, "ACCOUNT_REF", accountRef))
                return $"{what} {accountRef} not found";
            if (!(bool)account.Edit())
                return $"{what} {accountRef} could not be held for edit";
            Fill(account, ModelFields(model, columns), only, false);
            return (bool)account.Update() ? null : $"{what} {accountRef} was not written";
        });
    }

    /// <summary>An account reference the package takes: 1 to 8 characters, no spaces.</summary>
    private static string? AccountRefProblem(string? accountRef)
    {
        if (string.IsNullOrWhiteSpace(accountRef))
            return "Account reference is required";
        if (accountRef.Length > 8 || accountRef.Any(char.IsWhiteSpace))
            return $"Account reference '{accountRef}' must be 1 to 8 characters without spaces";
        return null;
    }

    // ─── Prices ──────────────────────────────────────────────────────────────

    /// <summary>Removes one PRICE row; a row already gone is nothing left to clean.</summary>
    public bool DeletePriceRecord(string reference)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return Refuse("Price record reference is required");
        return RecordWrite("delete price " + reference, ws =>
        {
            dynamic price = ws.CreateObject("PriceRecord");
            if (!FindKey(price, "PRICE_ID", reference))
            {
                _logger?.LogInformation("Price record {Reference} is not in Sage; nothing to delete", reference);
                return null;
            }
            return (bool)price.Delete() ? null : $"Price record {reference} was not deleted";
        });
    }

    public bool SetCustomerPriceList(string accountRef, string priceListRef)
    {
        if (string.IsNullOrWhiteSpace(accountRef))
            return Refuse("Account reference is required");
        // An empty list reference is the package's "no defined table".
        var list = string.IsNullOrWhiteSpace(priceListRef) ? "ND" : priceListRef.Trim();
        return RecordWrite("price list of " + accountRef, ws =>
        {
            if (list != "ND" && !FindKey(ws.CreateObject("PriceListRecord"), "PRICE_LIST_REF", list))
                return $"Price list {list} not found";
            dynamic customer = ws.CreateObject("SalesRecord");
            if (!FindLive(customer, "ACCOUNT_REF", accountRef))
                return $"Customer {accountRef} not found";
            if (!(bool)customer.Edit())
                return $"Customer {accountRef} could not be held for edit";
            customer.Fields.Item("PRICE_LIST_REF").Value = list;
            return (bool)customer.Update() ? null : $"Customer {accountRef} was not written";
        });
    }

    /// <summary>Adds the price list header, or writes the values given over the one there.</summary>
    public bool UpsertPriceList(string reference, string description, int? currencySdo, bool? hasStaticPrices, DateTime? lastUpdated)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return Refuse("Price list reference is required");
        if (reference.Length > 8 || reference.Equals("ND", StringComparison.OrdinalIgnoreCase))
            return Refuse($"Price list reference '{reference}' must be 1 to 8 characters and not ND");
        return RecordWrite("price list " + reference, ws =>
        {
            dynamic list = ws.CreateObject("PriceListRecord");
            if (FindKey(list, "PRICE_LIST_REF", reference))
            {
                if (!(bool)list.Edit())
                    return $"Price list {reference} could not be held for edit";
            }
            else
            {
                list.AddNew();
                list.Fields.Item("PRICE_LIST_REF").Value = reference;
                list.Fields.Item("DESCRIPTION").Value = description ?? reference;
            }
            if (description != null) list.Fields.Item("DESCRIPTION").Value = description;
            if (currencySdo != null) list.Fields.Item("CURRENCY").Value = currencySdo.Value;
            if (hasStaticPrices != null) list.Fields.Item("STATIC_PRICES").Value = hasStaticPrices.Value;
            if (lastUpdated != null) list.Fields.Item("LAST_UPDATED").Value = lastUpdated.Value;
            return (bool)list.Update() ? null : $"Price list {reference} was not written";
        });
    }

    /// <summary>
    /// With line references: removes those price records of the list and keeps the list. Without:
    /// removes the list and its prices, unless a customer is still on it. A list already gone is
    /// nothing left to remove.
    /// </summary>
    public bool DeletePriceList(string reference, IEnumerable<string> lineReferences)
    {
        if (string.IsNullOrWhiteSpace(reference))
            return Refuse("Price list reference is required");
        var lines = (lineReferences ?? Enumerable.Empty<string>()).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        List<string> prices, customers;
        try
        {
            prices = Read("SELECT PRICE_ID FROM PRICE WHERE PRICING_REF = ? AND TYPE = 'C' ORDER BY PRICE_ID",
                r => r.GetStringSafe("PRICE_ID"), reference);
            customers = lines.Count > 0 ? new List<string>()
                : Read("SELECT ACCOUNT_REF FROM SALES_LEDGER WHERE PRICE_LIST_REF = ? AND RECORD_DELETED = 0 ORDER BY ACCOUNT_REF",
                    r => r.GetStringSafe("ACCOUNT_REF"), reference);
        }
        catch (Exception ex)
        {
            return Refuse($"Reading price list {reference} failed: {ex.Message}");
        }
        if (customers.Count > 0)
            return Refuse($"Price list {reference} is in use by {string.Join(", ", customers)} and cannot be deleted");

        return RecordWrite("delete price list " + reference, ws =>
        {
            dynamic price = ws.CreateObject("PriceRecord");
            foreach (var id in lines.Count > 0 ? prices.Intersect(lines).ToList() : prices)
            {
                if (FindKey(price, "PRICE_ID", id))
                    price.Delete();
            }
            if (lines.Count > 0)
                return null;
            dynamic list = ws.CreateObject("PriceListRecord");
            if (FindKey(list, "PRICE_LIST_REF", reference))
                list.Delete();
            return null;
        });
    }

    /// <summary>Adds the PRICE row of the reference, or writes the fields given over the one there.</summary>
    public bool UpsertPriceRecord(SagePriceWrite write)
    {
        if (string.IsNullOrWhiteSpace(write?.Reference))
            return Refuse("Price record reference is required");
        return RecordWrite("price " + write.Reference, ws =>
        {
            dynamic price = ws.CreateObject("PriceRecord");
            if (FindKey(price, "PRICE_ID", write.Reference))
            {
                if (!(bool)price.Edit())
                    return $"Price record {write.Reference} could not be held for edit";
            }
            else
            {
                price.AddNew();
                price.Fields.Item("PRICE_ID").Value = write.Reference;
            }
            Fill(price, ModelFields(write, PriceWriteColumns), null, true);
            return (bool)price.Update() ? null : $"Price record {write.Reference} was not written";
        });
    }


    // ─── Record write helpers ────────────────────────────────────────────────

    /// <summary>
    /// Runs one record write on the session. The write returns null when done, else the reason it
    /// refused; that reason, or the engine's message when it throws, is left in LastError.
    /// </summary>
    private bool RecordWrite(string step, Func<dynamic, string?> write)
    {
        try
        {
            var refusal = Sdo(write, step);
            if (refusal == null)
            {
                _logger?.LogInformation("Sage {Step} written", step);
                return true;
            }
            LastError = refusal;
        }
        catch (Exception ex)
        {
            LastError = Reason(ex);
        }
        _logger?.LogWarning("Sage {Step} refused: {Error}", step, LastError);
        return false;
    }

    private bool Refuse(string reason)
    {
        LastError = reason;
        _logger?.LogWarning("Sage write refused: {Error}", reason);
        return false;
    }

    /// <summary>Loads the row whose key is exactly <paramref name="key"/>.</summary>
    private static bool FindKey(dynamic record, string keyColumn, string key)
    {
        record.Fields.Item(keyColumn).Value = key;
        return (bool)record.Find(false);
    }

    /// <summary>As FindKey, for a record not marked deleted.</summary>
    private static bool FindLive(dynamic record, string keyColumn, string key)
        => FindKey(record, keyColumn, key) && Number(record.Fields.Item("RECORD_DELETED").Value) == 0;

    /// <summary>
    /// Readies a new row of the key, or takes up the deleted record that had it. False when a live
    /// record holds the key.
    /// </summary>
    private static bool NewOrRevived(dynamic record, string keyColumn, string key)
    {
        if (FindKey(record, keyColumn, key))
        {
            if (Number(record.Fields.Item("RECORD_DELETED").Value) == 0)
                return false;
            record.Edit();
            record.Fields.Item("RECORD_DELETED").Value = 0;
            return true;
        }
        record.AddNew();
        record.Fields.Item(keyColumn).Value = key;
        return true;
    }

    /// <summary>
    /// Sets each model field the record has a column for, leaving the key and the ledger-owned
    /// columns alone. <paramref name="only"/> names the JSON names to write (null: all);
    /// <paramref name="skipNulls"/> leaves a null to the column's default.
    /// </summary>
    private static void Fill(dynamic record, List<(string Json, string Column, object? Value)> fields, ISet<string>? only, bool skipNulls)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        dynamic recordFields = record.Fields;
        for (int i = 1; i <= (int)recordFields.Count; i++)
            columns.Add((string)recordFields.Item(i).Name);
        var key = (string)recordFields.Item(1).Name;

        foreach (var (json, column, value) in fields)
        {
            if (!columns.Contains(column) || LedgerOwnedColumns.Contains(column)
                || string.Equals(column, key, StringComparison.OrdinalIgnoreCase))
                continue;
            if (only != null && !only.Contains(json)) continue;
            if (value == null && skipNulls) continue;
            recordFields.Item(column).Value = value;
        }
    }

    /// <summary>A model's [JsonProperty] members with the column each is read from, as the reads map them.</summary>
    private static List<(string Json, string Column, object? Value)> ModelFields(object model, IReadOnlyDictionary<string, string>? columns)
    {
        var fields = new List<(string, string, object?)>();
        foreach (var member in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var json = member.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>()?.PropertyName;
            if (json == null || !member.CanRead) continue;
            var column = columns != null && columns.TryGetValue(json, out var named) ? named : json.ToUpperInvariant();
            fields.Add((json, column, member.GetValue(model)));
        }
        return fields;
    }

    private static decimal Number(object? value)
        => value == null || value is DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
}
