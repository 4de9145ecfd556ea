using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The probes and one-shot fixes of the service's command-line modes, and the nested types the
// write side shares.
public partial class SageSdoService
{
    public string BackfillInvoiceNames(List<int> invoiceNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public string BackfillSalesOrderNames(List<int> orderNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public string FixOrderNominalAndTax(int orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeCloseSalesOrder(int orderNumber, int invoiceNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeV34WritePaths()
        => throw new NotImplementedException("SageSdoService writes");

    public string RunFix(string fixName, Dictionary<string, string> args, bool apply)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestHeaderEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestPostedOrderCommentEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestRecordLocking(string orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestSalesOrderSerialComment()
        => throw new NotImplementedException("SageSdoService writes");

    /// <summary>A one-shot repair that --fix can run.</summary>
    public sealed record FixInfo(string Name, string Summary, string Usage);

    public static IReadOnlyList<FixInfo> AvailableFixes { get; } = Array.Empty<FixInfo>();

    /// <summary>
    /// Collects the line-discount mismatches that the writes inside it meet, for the reply.
    /// </summary>
    public sealed class LineDiscountScope : IDisposable
    {
        private readonly SageSdoService _owner;

        internal LineDiscountScope(SageSdoService owner) => _owner = owner;

        public List<Dictionary<string, object?>>? Mismatches { get; internal set; }

        public void Dispose()
        {
            if (ReferenceEquals(_owner._discountScope, this))
                _owner._discountScope = null;
        }
    }

    /// <summary>
    /// The text a probe or test mode returns: a first line naming the probe and the company, one
    /// "OK step: ..." or "FAILED step: ..." line a step, and a last line with the outcome.
    /// </summary>
    private sealed class ProbeReport
    {
        private readonly StringBuilder _text = new();

        public ProbeReport(string probe, string? company) => _text.AppendLine($"{probe} on {company}");

        public int Passed { get; private set; }
        public int Failed { get; private set; }

        /// <summary>Runs one step: what it returns is reported as OK, what it throws as FAILED.</summary>
        public bool Step(string step, Func<string> run)
        {
            try
            {
                Ok(step, run());
                return true;
            }
            catch (Exception ex)
            {
                Fail(step, Reason(ex));
                return false;
            }
        }

        public void Ok(string step, string what)
        {
            Passed++;
            _text.AppendLine($"OK {step}: {what}");
        }

        public void Fail(string step, string reason)
        {
            Failed++;
            _text.AppendLine($"FAILED {step}: {reason}");
        }

        /// <summary>The report with its last line: the outcome given, else the count of steps.</summary>
        public string Finish(string? outcome = null)
        {
            _text.Append(outcome ?? (Failed == 0 ? $"PASSED: {Passed} step(s) OK" : $"FAILED: {Failed} of {Passed + Failed} step(s) failed"));
            return _text.ToString();
        }
    }

    /// <summary>A write's bool result as a probe step: the text given when it worked, else LastError thrown.</summary>
    private string Checked(bool ok, string what) => ok ? what : throw new InvalidOperationException(LastError);

    public string BenchLineEditProbe()
    {
        var report = new ProbeReport("bench-line-edit", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, Enumerable.Range(1, 3).Select(n => TestLine(product, n, 1m)).ToList());
        if (number == null) return report.Finish();
        // Each edit writes every line at a new quantity: 2, then 3, then 4.
        for (var edit = 1; edit <= 3; edit++)
        {
            var lines = Enumerable.Range(1, 3).Select(n => TestLine(product, n, edit + 1)).ToList();
            report.Step($"edit {edit}", () =>
            {
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var ok = UpdateSalesOrderFull(TestOrder(customer, lines, number));
                return Checked(ok, $"{lines.Count} line(s) to quantity {edit + 1} in {clock.ElapsedMilliseconds} ms");
            });
        }
        report.Step("read back", () =>
        {
            var quantities = ReadBackOrder(number).Items.Select(i => i.Quantity).ToList();
            return quantities.Count == 3 && quantities.All(q => q == 4m)
                ? $"{quantities.Count} line(s) at quantity 4"
                : throw new InvalidOperationException($"quantities read back: {string.Join(", ", quantities)}");
        });
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    public string ProbeSalesOrderToLedger()
    {
        var report = new ProbeReport("probe-so-ledger", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        string invoice = "";
        long? tran = null;
        if (report.Step("post to ledger", () =>
            {
                var ok = PostSalesOrderToLedger(int.Parse(number, CultureInfo.InvariantCulture), out invoice);
                tran = ok ? FindDocumentTran("SI", customer.SageAccountRef, invoice)?.Number : null;
                return Checked(ok, $"invoice {invoice}, transaction {tran}");
            }))
        {
            report.Step("read invoice", () =>
            {
                var read = GetInvoices().FirstOrDefault(i => i.SageInvoiceNumber == invoice)
                    ?? throw new InvalidOperationException($"Invoice {invoice} is not in the reads");
                return $"invoice {invoice}: {read.InvoiceType} on {read.SageAccountRef} for order {read.OrderNumber}, " +
                    $"gross {read.GrossAmount:0.00}, {read.Items.Count} line(s)";
            });
            report.Step("read transaction", () =>
            {
                var read = GetTransactionsForAccounts(new[] { customer.SageAccountRef }).FirstOrDefault(t => t.TransactionNumber == tran)
                    ?? throw new InvalidOperationException($"Transaction {tran} is not in the reads");
                return $"transaction {tran}: {read.Type} on {read.AccountRef}, gross {read.GrossAmount:0.00}, {read.Details}";
            });
        }
        return report.Finish();
    }

    public string ProbeUpdateLedgers(string? bankId)
    {
        var report = new ProbeReport("probe-ledger", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        string? bank = null;
        report.Step("bank", () =>
        {
            var banks = GetSageBanks();
            var found = string.IsNullOrWhiteSpace(bankId) ? banks.FirstOrDefault()
                : banks.FirstOrDefault(b => string.Equals(b.AccountRef, bankId.Trim(), StringComparison.OrdinalIgnoreCase));
            bank = found?.AccountRef ?? throw new InvalidOperationException(string.IsNullOrWhiteSpace(bankId)
                ? "The company has no bank account; no receipt is posted" : $"Bank account {bankId} does not exist; no receipt is posted");
            return $"{found.AccountRef} {found.Name}";
        });
        report.Step("balance before", () => CustomerBalance(customer.SageAccountRef));

        // A reference of its own each run: a posting under a reference already used is not made again.
        var reference = $"{TestReference} {DateTime.Now:yyyyMMddHHmmss}";
        var line = TestLine(product, 1, 1m);
        string invoice = "";
        long tran = 0;
        var invoiced = report.Step("post invoice", () =>
        {
            var ok = PostStandaloneInvoiceFromData(new SageInvoice
            {
                SageAccountRef = customer.SageAccountRef, InvoiceType = "SI", InvoiceDate = DateTime.Today, Reference = TestReference,
                Items = new List<SageInvoiceItem> { line },
            }, reference, "", null, true, out invoice, out tran, false, 0m, null, null);
            return Checked(ok, $"invoice {invoice}, transaction {tran}, splits {string.Join(", ", SplitNumbers(tran))}");
        });
        if (invoiced && bank != null)
        {
            PostReceiptOutcome receipt = null!;
            if (report.Step("post receipt", () =>
                {
                    var ok = PostReceipt(new PostReceiptRequest
                    {
                        Reference = reference, AccountRef = customer.SageAccountRef, BankCode = bank, Details = $"{TestReference} receipt",
                        Date = DateTime.Today.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
                        Amount = (line.NetAmount + line.TaxAmount).ToString("0.00", CultureInfo.InvariantCulture),
                        Allocations = { new ReceiptAllocation { InvoiceNumber = invoice } },
                    }, out receipt, out _);
                    return Checked(ok, $"transaction {receipt.TranNumber} into {bank}, splits {string.Join(", ", SplitNumbers(receipt.TranNumber))}");
                }))
            {
                var allocation = receipt.Allocations.FirstOrDefault();
                if (allocation?.Ok == true)
                    report.Ok("allocate receipt", $"{allocation.Amount:0.00} against invoice {invoice} (transaction {allocation.InvoiceTranNumber})");
                else
                    report.Fail("allocate receipt", allocation?.Error ?? receipt.Note ?? "not allocated");
            }
        }
        report.Step("balance after", () => CustomerBalance(customer.SageAccountRef));
        return report.Finish();
    }

    public string TestAllV34Writes()
    {
        var report = new ProbeReport("test-all-writes", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        // The product, customer and supplier made here take a key of their own each run: the class
        // deletes no product or customer, so those stay.
        var key = "TP" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        var edited = $"{TestReference} edited";

        WriteFamily(report, "product",
            () => Checked(CreateProduct(new SageProduct { SageStockCode = key, Description = TestReference, SalePrice = 1m }),
                $"product {key} (kept: the class deletes no product)"),
            () => Checked(UpdateProduct(new SageProduct { SageStockCode = key, Description = edited, SalePrice = 2m }), "description and sale price"),
            () => ReadBack(GetProducts().FirstOrDefault(p => p.SageStockCode == key)?.Description, edited),
            null);
        WriteFamily(report, "customer",
            () => Checked(CreateCustomer(new SageCustomer { SageAccountRef = key, Name = TestReference }),
                $"customer {key} (kept: the class deletes no customer)"),
            () => Checked(UpdateCustomer(new SageCustomer { SageAccountRef = key, Name = edited }, new HashSet<string> { "name" }), "name"),
            () => ReadBack(GetCustomers().FirstOrDefault(c => c.SageAccountRef == key)?.Name, edited),
            null);
        WriteFamily(report, "supplier",
            () => Checked(CreateSupplier(new SageSupplier { SageAccountRef = key, Name = TestReference }), $"supplier {key}"),
            () => Checked(UpdateSupplier(new SageSupplier { SageAccountRef = key, Name = edited }, new HashSet<string> { "name" }), "name"),
            () => ReadBack(GetSuppliers().FirstOrDefault(s => s.SageAccountRef == key)?.Name, edited),
            () => Checked(DeleteSupplier(key), $"supplier {key} marked deleted"));

        string? order = null;
        WriteFamily(report, "sales order",
            () => Checked((order = CreateSalesOrder(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) }))) != null,
                $"sales order {order}"),
            () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 2m) }, order)), "line quantity 2"),
            () => ReadBack(ReadBackOrder(order!).Items.FirstOrDefault()?.Quantity, 2m),
            () => Checked(DeleteSalesOrder(order!), $"sales order {order} deleted"));

        string? purchase = null;
        WriteFamily(report, "purchase order",
            () =>
            {
                var supplier = GetSuppliers().First().SageAccountRef;
                purchase = CreatePurchaseOrder(new SagePurchaseOrder
                {
                    SageAccountRef = supplier, OrderDate = DateTime.Today, Items = new List<SageInvoiceItem> { TestLine(product, 1, 1m) },
                });
                return Checked(purchase != null, $"purchase order {purchase} on {supplier}");
            },
            () => Checked(UpdatePurchaseOrder(purchase!, new Dictionary<string, object> { ["items"] = new List<SageInvoiceItem> { TestLine(product, 1, 2m) } }),
                "line quantity 2"),
            () => ReadBack(GetPurchaseOrders().FirstOrDefault(o => o.SageOrderNumber == purchase)?.Items.FirstOrDefault()?.Quantity, 2m),
            () => Checked(DeletePurchaseOrder(purchase!), $"purchase order {purchase} deleted"));

        var invoice = 0;
        WriteFamily(report, "invoice",
            () =>
            {
                var made = CreateInvoice(new SageInvoice
                {
                    SageAccountRef = customer.SageAccountRef, InvoiceType = "SI", InvoiceDate = DateTime.Today, Reference = TestReference,
                    Items = new List<SageInvoiceItem> { TestLine(product, 1, 1m) },
                });
                invoice = made == null ? 0 : int.Parse(made, CultureInfo.InvariantCulture);
                return Checked(made != null, $"invoice {made}");
            },
            () => Checked(AmendSalesInvoice(new InvoiceAmendRequest
            {
                Invoice = invoice, Lines = { new JObject { ["item_number"] = 1, ["comment_1"] = edited } },
            }, out _, out _), "line 1 comment"),
            () => ReadBack(GetInvoiceLineTexts().FirstOrDefault(t => t.InvoiceNumber == invoice && t.ItemNumber == 1)?.Comment1, edited),
            () => Checked(DeleteInvoiceByNumber(invoice), $"invoice {invoice} deleted"));

        WriteFamily(report, "price record",
            () => Checked(UpsertPriceRecord(new SagePriceWrite
            {
                Reference = key, Type = "S", PricingRef = customer.SageAccountRef, StockCode = product.SageStockCode, CalcMethod = 0, StoredPrice = 1m,
            }), $"price {key}: {product.SageStockCode} for {customer.SageAccountRef}"),
            () => Checked(UpsertPriceRecord(new SagePriceWrite { Reference = key, StoredPrice = 2m }), "stored price"),
            () => ReadBack(GetSagePrices().FirstOrDefault(p => p.PriceId == key)?.StoredPrice, 2d),
            () => Checked(DeletePriceRecord(key), $"price {key} deleted"));
        return report.Finish();
    }

    public string TestSalesOrderLineAppend()
    {
        var report = new ProbeReport("test-so-append", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var first = TestLine(product, 1, 1m);
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { first });
        if (number == null) return report.Finish();
        report.Step("append line", () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { first, TestLine(product, 2, 2m) }, number)),
            "line 2 added through the order update"));
        report.Step("read back", () =>
        {
            var lines = ReadBackOrder(number).Items.Select(i => i.Description).ToList();
            return lines.SequenceEqual(new[] { $"{TestReference} line 1", $"{TestReference} line 2" })
                ? $"{lines.Count} lines in order: {string.Join(", ", lines)}"
                : throw new InvalidOperationException($"lines read back: {string.Join(", ", lines)}");
        });
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    public string TestV34WritePaths()
    {
        var report = new ProbeReport("test-write", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        report.Step("despatch", () => Checked(MarkSOItemsDispatched(number, new List<(string, decimal)> { (product.SageStockCode, 1m) },
            TestReference, null, null, null, DateTime.Today, null), $"1 x {product.SageStockCode} on sales order {number}"));
        report.Step("post to ledger", () =>
        {
            var ok = PostSalesOrderToLedger(int.Parse(number, CultureInfo.InvariantCulture), out var invoice);
            return Checked(ok, $"invoice {invoice}, transaction {(ok ? FindDocumentTran("SI", customer.SageAccountRef, invoice)?.Number : null)}; " +
                $"sales order {number} and invoice {invoice} are left in place");
        });
        return report.Finish();
    }

    public string VerifyForeignOnCreate()
    {
        var report = new ProbeReport("verify-foreign", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m), TestLine(product, 2, 3m) });
        if (number == null) return report.Finish();
        CheckForeign(report, number);
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    public string VerifyForeignOnUpdate()
    {
        var report = new ProbeReport("verify-foreign-update", CompanyName);
        if (TestSubjects(report) is not (var customer, var product)) return report.Finish();
        var number = CreateTestOrder(report, customer, new List<SageInvoiceItem> { TestLine(product, 1, 1m) });
        if (number == null) return report.Finish();
        var price = product.SalePrice + 1m;
        report.Step("amend order", () => Checked(UpdateSalesOrderFull(TestOrder(customer, new List<SageInvoiceItem> { TestLine(product, 1, 3m, price) }, number)),
            $"line 1 quantity 1 to 3, price {product.SalePrice:0.00} to {price:0.00}"));
        CheckForeign(report, number);
        DeleteTestOrder(report, number);
        return report.Finish();
    }

    // ---- shared by the write tests above ----

    /// <summary>What the test records carry to say that they are test data.</summary>
    private const string TestReference = "TEST-PROBE";

    /// <summary>The first step of a write test: the demo customer and product the reads return first.</summary>
    private (SageCustomer, SageProduct)? TestSubjects(ProbeReport report)
    {
        (SageCustomer, SageProduct)? found = null;
        report.Step("demo records", () =>
        {
            var (customer, product) = (GetCustomers().First(), GetProducts().First());
            found = (customer, product);
            return $"customer {customer.SageAccountRef}, product {product.SageStockCode}";
        });
        return found;
    }

    /// <summary>A test line of the product: at its sale price unless another is given, taxed T1 at 20%.</summary>
    private static SageInvoiceItem TestLine(SageProduct product, int number, decimal quantity, decimal? price = null)
    {
        var unit = price ?? product.SalePrice;
        var net = Math.Round(quantity * unit, 2);
        return new SageInvoiceItem
        {
            StockCode = product.SageStockCode, Description = $"{TestReference} line {number}", Quantity = quantity, UnitPrice = unit,
            NetAmount = net, TaxAmount = Math.Round(net * 0.2m, 2), TaxCode = "T1", NominalCode = "4000",
        };
    }

    /// <summary>A test sales order of these lines; with a number, the order update's form of it.</summary>
    private static SageSalesOrder TestOrder(SageCustomer customer, List<SageInvoiceItem> lines, string? number = null) => new()
    {
        SageOrderNumber = number ?? "", SageAccountRef = customer.SageAccountRef, OrderNumber = TestReference,
        OrderDate = DateTime.Today, Items = lines,
    };

    /// <summary>Creates a test sales order as a step; its number, or null when it was not made.</summary>
    private string? CreateTestOrder(ProbeReport report, SageCustomer customer, List<SageInvoiceItem> lines)
    {
        string? number = null;
        report.Step("create test order", () => Checked((number = CreateSalesOrder(TestOrder(customer, lines))) != null,
            $"sales order {number} on {customer.SageAccountRef} with {lines.Count} line(s)"));
        return number;
    }

    private void DeleteTestOrder(ProbeReport report, string number)
        => report.Step("delete test order", () => Checked(DeleteSalesOrder(number), $"sales order {number} deleted"));

    /// <summary>The sales order as the reads give it back.</summary>
    private SageSalesOrder ReadBackOrder(string number)
        => GetSalesOrders().FirstOrDefault(o => o.SageOrderNumber == number)
            ?? throw new InvalidOperationException($"Sales order {number} is not in the reads");

    /// <summary>A value read back: as a step's text when it is the one written, else thrown.</summary>
    private static string ReadBack(object? read, object written)
        => Equals(read, written) ? $"read back {read}" : throw new InvalidOperationException($"read back {read ?? "nothing"}, not {written}");

    private string CustomerBalance(string account)
        => $"{account} {(GetCustomers().FirstOrDefault(c => c.SageAccountRef == account)?.Balance ?? throw new InvalidOperationException($"Customer {account} is not in the reads")):0.00}";

    /// <summary>
    /// One family of test-all-writes: create, then (when it was made) edit, read back and, where the
    /// class can, delete; one step each.
    /// </summary>
    private static void WriteFamily(ProbeReport report, string family, Func<string> create, Func<string> edit, Func<string> readBack, Func<string>? delete)
    {
        if (!report.Step(family + " create", create)) return;
        report.Step(family + " edit", edit);
        report.Step(family + " read back", readBack);
        if (delete != null) report.Step(family + " delete", delete);
    }

    /// <summary>
    /// Reports each FOREIGN_ amount of the order's header and lines, as the engine holds them, beside
    /// its base amount: the order is in the company's base currency, so the two must be equal.
    /// </summary>
    private void CheckForeign(ProbeReport report, string number)
    {
        var pairs = new List<(string Where, string Column, decimal Foreign, decimal Base)>();
        var read = report.Step("read foreign amounts", () =>
        {
            var order = int.Parse(number, CultureInfo.InvariantCulture);
            var lines = LineIds("SOP_ITEM", "ORDER_NUMBER", order);
            var refusal = SdoWrite(ws =>
            {
                dynamic header = ws.CreateObject("SopData");
                header.Fields.Item("ORDER_NUMBER").Value = order;
                if (!(bool)header.Find(false)) return $"Sales order {number} not found";
                ForeignPairs(pairs, "header", header.Fields);
                for (var i = 0; i < lines.Count; i++)
                {
                    dynamic item = ws.CreateObject("SopItem");
                    item.Fields.Item("ITEM_ID").Value = lines[i];
                    if ((bool)item.Find(false)) ForeignPairs(pairs, $"line {i + 1}", item.Fields);
                }
                return pairs.Count > 0 ? null : $"Sales order {number} has no FOREIGN_ amounts";
            }, "read foreign amounts");
            return refusal == null ? $"{pairs.Count} FOREIGN_ amount(s) on sales order {number}" : throw new InvalidOperationException(refusal);
        });
        if (!read) return;
        foreach (var (where, column, foreign, amount) in pairs)
        {
            var text = $"{foreign:0.00}, {column} {amount:0.00}";
            if (foreign == amount) report.Ok($"{where} FOREIGN_{column}", text);
            else report.Fail($"{where} FOREIGN_{column}", text + ": not the base amount");
        }
    }

    private static void ForeignPairs(List<(string Where, string Column, decimal Foreign, decimal Base)> pairs, string where, dynamic fields)
    {
        for (int i = 1; i <= (int)fields.Count; i++)
        {
            var name = (string)fields.Item(i).Name;
            if (!name.StartsWith("FOREIGN_", StringComparison.OrdinalIgnoreCase)) continue;
            var column = name.Substring("FOREIGN_".Length);
            pairs.Add((where, column, Number(fields.Item(i).Value), Number(fields.Item(column).Value)));
        }
    }
}
