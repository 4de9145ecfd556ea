/*
 * Sends ledger postings (journals, bank payments, receipts, allocations, purchases, invoices and a
 * queued credit allocation) to the running connector, then checks the answer events and the
 * company database through sqlite3. Each helper emits an event or queues an admin item and polls
 * the recorded answers until one matches its push id or request id. The service and its database
 * persist across the tests in the collection. Tests therefore use distinct ids and compare
 * balances before and after a posting rather than absolute figures. Refusals are checked for their
 * message and, where it matters, for having written nothing.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace SageConnector.Tests;

/// <summary>The ledger postings: journals, bank entries, receipts, purchases, allocations and invoices.</summary>
[Collection("Running service")]
public class LedgerWriteTests
{
    /// <summary>
    /// The service shared by every class in the "Running service" collection; xUnit runs the tests
    /// of one collection one after another, so each test sees what earlier ones posted.
    /// </summary>
    private readonly RunningService _svc;

    public LedgerWriteTests(RunningService svc) => _svc = svc;

    /// <summary>
    /// Emits a two-line journal with a fixed 40.00 debit to 5000 against a credit that callers
    /// vary, then waits for the journal_post_result with the same push_id. With the defaults both
    /// sides are 40.00; passing credit 39.99 leaves them 0.01 apart, and creditCode lets a test
    /// name an unknown nominal code.
    /// </summary>
    private JsonNode JournalResult(int pushId, string date, string credit = "40.00", string creditCode = "2100")
    {
        _svc.Emit("post_journal", new
        {
            push_id = pushId, reference = "ACC" + pushId, journal_date = date, narrative = "Accrual",
            lines = new object[]
            {
                new { nominal_code = "5000", debit = "40.00", credit = "0", details = "Rent accrual" },
                new { nominal_code = creditCode, debit = "0", credit },
            },
        });
        JsonNode? result = null;
        // The assignment inside the predicate keeps the matched event so it can be returned once
        // the wait ends; LastOrDefault takes the newest answer if more than one carries this push
        // id.
        RunningService.WaitFor(() => (result = _svc.Events("journal_post_result").LastOrDefault(e => (int?)e["push_id"] == pushId)) != null,
            $"journal_post_result for push {pushId}");
        return result!;
    }

    /// <summary>
    /// Runs a query through the sqlite3 shell on the service's database; the shell prints columns
    /// joined by | and one row per line, which is the form the assertions compare against, and Trim
    /// drops the trailing newline.
    /// </summary>
    private string Sql(string sql) => DemoCompany.Run("sqlite3", _svc.Database, sql).Trim();

    /// <summary>
    /// Reads a customer's sales-ledger balance so tests can assert a change relative to it rather
    /// than a figure left by earlier postings.
    /// </summary>
    private decimal Balance(string account) => decimal.Parse(Sql($"SELECT BALANCE FROM SALES_LEDGER WHERE ACCOUNT_REF = '{account}';"));

    [Fact]
    public void PostJournal_PostsTheTransactionAndAnswersWithItsNumber()
    {
        var result = JournalResult(9101, "2025-06-30");
        Assert.True((bool)result["ok"]!, (string?)result["error"]);
        var tran = (long)result["tran_number"]!;
        // The journal's 40.00 is recorded under type JD, and both split rows, one JC and one JD
        // ordered by type, carry the journal reference ACC9101 as INV_REF.
        Assert.Equal("JD|2025-06-30|40.0", Sql($"SELECT TYPE, DATE, NET_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER = {tran};"));
        Assert.Equal("JC|2100|40.0|ACC9101\nJD|5000|40.0|ACC9101",
            Sql($"SELECT TYPE, NOMINAL_CODE, NET_AMOUNT, INV_REF FROM AUDIT_SPLIT WHERE HEADER_NUMBER = {tran} ORDER BY TYPE;"));
    }

    [Fact]
    public void PostJournal_RefusesAClosedPeriodAnUnknownAccountAndAnUnbalancedJournal()
    {
        // Counting headers before and after shows that none of the three refused journals wrote a
        // header.
        var before = Sql("SELECT COUNT(*) FROM AUDIT_HEADER;");
        // The demo company's ledger is closed to 2025-03-31.
        Assert.Equal("The date is in a closed period", (string?)JournalResult(9102, "2025-03-30")["error"]);
        Assert.Equal("Unknown nominal code 9990", (string?)JournalResult(9103, "2025-06-30", creditCode: "9990")["error"]);
        // Credit 39.99 against the 40.00 debit leaves the journal 0.01 out; only the start of the
        // message is checked.
        Assert.StartsWith("The journal does not balance", (string?)JournalResult(9104, "2025-06-30", credit: "39.99")["error"]);
        Assert.Equal(before, Sql("SELECT COUNT(*) FROM AUDIT_HEADER;"));
    }

    /// <summary>
    /// Same emit-and-wait pattern as JournalResult but matched on request_id, for postings whose
    /// answers each come on their own result event.
    /// </summary>
    private JsonNode Result(string evt, object request, string resultEvent, int requestId)
    {
        _svc.Emit(evt, request);
        JsonNode? result = null;
        RunningService.WaitFor(() => (result = _svc.Events(resultEvent).LastOrDefault(e => (int?)e["request_id"] == requestId)) != null,
            $"{resultEvent} for request {requestId}");
        return result!;
    }

    /// <summary>
    /// A 120.00 payment out of bank 1200 with one line of 100.00 net plus 20.00 VAT on T1, so the
    /// gross is net and VAT together; callers change only the bank code, to try one that is not a
    /// bank.
    /// </summary>
    private static object BankPayment(int requestId, string bank = "1200") => new
    {
        request_id = requestId, reference = "DD-RATES", type = "PAYMENT", bank_code = bank, date = "15-07-2025", amount = "120.00",
        details = "Business rates", lines = new[] { new { nominal_code = "5000", details = "Rates", net = "100.00", tax_code = "T1", vat = "20.00" } },
    };

    [Fact]
    public void PostBank_PostsAPayment_AndDoesNotPostTheSameOneTwice()
    {
        var first = Result("post_bank", BankPayment(9201), "bank_post_result", 9201);
        Assert.True((bool)first["ok"]!, (string?)first["error"]);
        var tran = (long)first["tran_number"]!;
        // The day-month-year date sent is stored in year-month-day form, with the gross of 120.0
        // on the BP header.
        Assert.Equal("BP|1200|2025-07-15|120.0", Sql($"SELECT TYPE, BANK_CODE, DATE, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER = {tran};"));
        Assert.Equal("BP|5000|100.0|20.0|T1", Sql($"SELECT TYPE, NOMINAL_CODE, NET_AMOUNT, TAX_AMOUNT, TAX_CODE FROM AUDIT_SPLIT WHERE HEADER_NUMBER = {tran};"));

        // Asked again under another request id (the first answer was lost): found, not posted again.
        var again = Result("post_bank", BankPayment(9202), "bank_post_result", 9202);
        // The second request repeats the reference, bank, date and amount and differs only in
        // request id; it is flagged as already present and answers with the first transaction
        // number instead of posting again.
        Assert.True((bool)again["already_in_sage"]!);
        Assert.Equal(tran, (long)again["tran_number"]!);
        // 5000 is the expense code used on the line, accepted there as a nominal code but refused
        // as a bank.
        Assert.Equal("Unknown bank account 5000", (string?)Result("post_bank", BankPayment(9203, "5000"), "bank_post_result", 9203)["error"]);
    }

    /// <summary>
    /// Builds a receipt into bank 1200 whose reference is derived from the request id, so each
    /// receipt request carries its own reference; allocations are passed through as given.
    /// </summary>
    private static object Receipt(int requestId, string account, string amount, params object[] allocations) => new
    {
        request_id = requestId, reference = "REC" + requestId, account_ref = account, bank_code = "1200", date = "20-07-2025",
        amount, allocations,
    };

    [Fact]
    public void PostReceipt_PostsTheReceiptAndAllocatesItToTheInvoicesItCan()
    {
        // Invoice 1001 (transaction 1, 1250.40) has 474.00 allocated already.
        var balance = Balance("ABS001");
        // Two allocations: 60.00 of the 100.00 receipt to invoice 1001, and one to 1999, which is
        // not on this account; the receipt is still posted and each allocation gets its own
        // result.
        var result = Result("post_receipt", Receipt(9301, "ABS001", "100.00",
            new { invoice_number = "1001", amount = "60.00" }, new { invoice_number = "1999", amount = "" }), "receipt_post_result", 9301);
        Assert.True((bool)result["ok"]!, (string?)result["error"]);
        var tran = (long)result["tran_number"]!;
        Assert.Equal("SR|ABS001|1200|100.0", Sql($"SELECT TYPE, ACCOUNT_REF, BANK_CODE, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER = {tran};"));
        // The whole 100.00 comes off the customer's balance, not just the 60.00 allocated.
        Assert.Equal(balance - 100m, Balance("ABS001"));
        var lines = result["allocations"]!.AsArray();
        Assert.True((bool)lines[0]!["ok"]!, (string?)lines[0]!["error"]);
        Assert.Equal(1, (long)lines[0]!["tran_number"]!);
        // AUDIT_USAGE links the invoice's transaction to the receipt through CROSS_REF, recording
        // 60.0 as an SR usage.
        Assert.Equal($"1|{tran}|SR|60.0", Sql($"SELECT TRAN_NUMBER, CROSS_REF, TYPE, AMOUNT FROM AUDIT_USAGE WHERE CROSS_REF = {tran} AND TRAN_NUMBER = 1;"));
        Assert.Equal("Invoice 1999 is not posted on account ABS001.", (string?)lines[1]!["error"]);
    }

    [Fact]
    public void PostAllocation_PutsAReceiptAgainstAnInvoice_OnceOnly_AndOnTheSameAccount()
    {
        // Invoice 1003 is transaction 7 (99.99) on O'NEIL.
        var receipt = (long)Result("post_receipt", Receipt(9401, "O'NEIL", "99.99"), "receipt_post_result", 9401)["tran_number"]!;
        // Pairs invoice transaction 7 (tran_a) with the receipt (tran_b) on O'NEIL; the apostrophe
        // in the account code travels in the JSON as it stands.
        object Allocation(int id, long tranB) => new { request_id = id, reference = "ALLOC", account_ref = "O'NEIL", tran_a = 7, tran_b = tranB, amount = "" };

        var done = Result("post_allocation", Allocation(9402, receipt), "allocation_post_result", 9402);
        Assert.True((bool)done["ok"]!, (string?)done["error"]);
        // The 99.99 receipt meets the 99.99 invoice exactly, so the invoice is left with nothing
        // outstanding.
        Assert.Equal("99.99", (string?)done["allocated"]);
        Assert.Equal("0.00", (string?)done["outstanding_a"]);
        // Repeating the same pair is reported as already allocated rather than allocated a second
        // time.
        Assert.True((bool)Result("post_allocation", Allocation(9403, receipt), "allocation_post_result", 9403)["already_allocated"]!);
        // Transaction 1 is the ABS001 invoice used in the receipt test, so pairing it on O'NEIL is
        // refused.
        Assert.Equal("Transaction 1 is not on account O'NEIL.", (string?)Result("post_allocation", Allocation(9404, 1), "allocation_post_result", 9404)["error"]);
    }

    [Fact]
    public void PostPurchase_PostsTheInvoiceAndItsPayment_AndAllocatesOneToTheOther()
    {
        // A supplier invoice of 50.00 net plus 10.00 VAT with a payment from bank 1200 attached,
        // sent as one request.
        object Purchase(int id, string supplier) => new
        {
            request_id = id, reference = "BACS-0801", type = "INVOICE", invoice_ref = "FA-7781", supplier_ref = supplier, date = "01-08-2025",
            lines = new[] { new { nominal_code = "5000", net = "50.00", tax_code = "T1", vat = "10.00" } },
            payment = new { bank_code = "1200" },
        };
        var result = Result("post_purchase", Purchase(9501, "FAS001"), "purchase_post_result", 9501);
        Assert.True((bool)result["ok"]!, (string?)result["error"]);
        // The answer gives two transactions, the PI document and the PP payment, each 60.0 gross.
        var (doc, pay) = ((long)result["document_tran_number"]!, (long)result["payment_tran_number"]!);
        Assert.Equal("PI|FAS001|60.0\nPP|FAS001|60.0", Sql($"SELECT TYPE, ACCOUNT_REF, GROSS_AMOUNT FROM AUDIT_HEADER WHERE TRAN_NUMBER IN ({doc}, {pay}) ORDER BY TYPE;"));
        // The payment is allocated to the invoice in full: 60.00 allocated, 0.00 left.
        Assert.Equal(("60.00", "0.00"), ((string?)result["allocated"], (string?)result["outstanding"]));
        Assert.Equal("Unknown supplier account 'NOSUCH'.", (string?)Result("post_purchase", Purchase(9502, "NOSUCH"), "purchase_post_result", 9502)["error"]);
    }

    [Fact]
    public void PostInvoice_MakesTheInvoiceAndPostsItToTheLedger()
    {
        // A sales invoice with one stock line, 2 desks at 100.00 plus 40.00 VAT for 240.00 gross,
        // and one text-only line; post = true asks for a ledger posting as well as the invoice.
        object Invoice(int id, string date) => new
        {
            request_id = id, date, type = "SI", account = "BRI002", reference = "WEB-" + id, post = true,
            lines = new object[]
            {
                new { stock_code = "DESK-120", description = "Desk", quantity = "2", unit_price = "100.00", tax_code = "T1", vat = "40.00", nominal_code = "4000" },
                new { text = "Delivered to site", description = "" },
            },
        };
        var balance = Balance("BRI002");
        var result = Result("post_invoice", Invoice(9601, "05-08-2025"), "invoice_post_result", 9601);
        Assert.True((bool)result["ok"]!, (string?)result["error"]);
        var number = (int)result["invoice_number"]!;
        Assert.Equal(("240.00", 1), ((string?)result["gross_value"], (int)result["texts_written"]!));
        // INVOICE_ITEM holds both lines, the text line included, and POSTED_CODE 1 marks the
        // invoice posted.
        Assert.Equal("1|1|BRI002|240.0|2", Sql($"SELECT INVOICE_TYPE_CODE, POSTED_CODE, ACCOUNT_REF, GROSS_AMOUNT, (SELECT COUNT(*) FROM INVOICE_ITEM WHERE INVOICE_NUMBER = {number}) FROM INVOICE WHERE INVOICE_NUMBER = {number};"));
        // The ledger transaction is found by its details text, and its split carries the invoice
        // number as INV_REF.
        Assert.Equal($"SI|240.0|{number}", Sql($"SELECT h.TYPE, h.GROSS_AMOUNT, s.INV_REF FROM AUDIT_HEADER h JOIN AUDIT_SPLIT s ON s.HEADER_NUMBER = h.TRAN_NUMBER WHERE h.DETAILS = 'Invoice {number}';"));
        Assert.Equal(balance + 240m, Balance("BRI002"));

        // In the closed period nothing is made.
        Assert.Equal("The date is in a closed period", (string?)Result("post_invoice", Invoice(9602, "30-03-2025"), "invoice_post_result", 9602)["error"]);
        // No invoice numbered above the one just made exists, so the refused request created none.
        Assert.Equal("0", Sql($"SELECT COUNT(*) FROM INVOICE WHERE INVOICE_NUMBER > {number};"));
    }

    [Fact]
    public void CreditAllocate_FromTheQueue_PutsAPostedCreditNoteAgainstItsInvoice_AndWaitsForAnUnpostedOne()
    {
        // Creates a one-line zero-rated document on CAS003 and returns its invoice number; the
        // balance check below shows SI adding to the account and SC taking off.
        int Document(int id, string type, string price, bool post = true) => (int)Result("post_invoice", new
        {
            request_id = id, date = "06-08-2025", type, account = "CAS003", post,
            lines = new[] { new { description = "Chair", quantity = "1", unit_price = price, tax_code = "T0", vat = "0" } },
        }, "invoice_post_result", id)["invoice_number"]!;
        var balance = Balance("CAS003");
        var (invoice, credit) = (Document(9701, "SI", "80.00"), Document(9702, "SC", "30.00"));
        // The 80.00 invoice adds and the 30.00 credit note takes off, a net change of 50.00.
        Assert.Equal(balance + 50m, Balance("CAS003"));

        // Queues the allocation of a credit note to the invoice, and gives its first reports.
        List<JsonNode> Acks(int creditNote, int count, int maxAttempts = 3)
        {
            // Queues the allocation through the admin API, blocking on .Result, and keeps the
            // created item, whose id ties the acks to it.
            var queued = _svc.Admin.PostAsJsonAsync("admin/queue", new
            {
                entity_type = "credit_allocate", operation = "create", entity_code = creditNote.ToString(), max_attempts = maxAttempts,
                payload = new { account_ref = "CAS003", credit_note_number = creditNote.ToString(), invoice_number = invoice.ToString() },
            }).Result.Content.ReadFromJsonAsync<JsonObject>().Result!;
            var acks = new List<JsonNode>();
            // Polls the recorded acks until at least count of them belong to this item, then
            // returns all of them.
            _svc.Await(() => (acks = _svc.Get("admin/store/acks")!.AsArray().Where(a => (int?)a!["id"] == (int)queued["id"]!).ToList()!).Count >= count,
                $"{count} report(s) on the credit allocation", 150);
            return acks;
        }
        var ack = Acks(credit, 1)[0];
        Assert.True((string?)ack["kind"] == "complete", ack.ToJsonString());
        // sage_ref reports the 30.00 applied and the 50.00 the invoice still owes, 80.00 − 30.00.
        Assert.Equal("applied|30.00|50.00", (string?)ack["body"]!["sage_ref"]);
        Assert.StartsWith($"Credit note {credit} (transaction", (string?)ack["body"]!["verification"]);

        // A credit note not posted yet: the item waits for it round after round, using up no attempt.
        Assert.All(Acks(Document(9703, "SC", "10.00", post: false), 2, maxAttempts: 1), a => Assert.Equal("wait", (string?)a["kind"]));
    }
}
