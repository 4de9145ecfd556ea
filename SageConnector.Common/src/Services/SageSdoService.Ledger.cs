/*
 * Validates ledger postings and writes them through the engine: balanced journals, bank payments,
 * receipts and transfers, customer receipts with allocations, supplier invoices and credit notes
 * with an optional payment, allocations between two transactions, and sales invoices. Each public
 * posting method parses its request and stops at the first bad value through RefusePosting, which
 * puts the same text in LastError, the log and the out error. Most then check the closed period
 * with InClosedPeriod, confirm accounts and nominal codes, look for an identical earlier posting
 * with FindPosted, and only then build header and split dictionaries for PostTransaction.
 * Outstanding amounts come from PostedTranSql, which subtracts allocation records from each
 * transaction's gross, and Allocate writes a new allocation record after checking the amount
 * against both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The ledger postings: journals, bank entries, receipts, purchases, allocations and sales
// invoices, with the posting-date checks.
public partial class SageSdoService
{
    /// <summary>
    /// Posts a balanced journal as one transaction: a JD header and one split per line (JD for a
    /// debit, JC for a credit), through the engine's TransactionPost, so the engine refuses a date in
    /// the closed period and numbers the transaction. Every nominal code must exist.
    /// </summary>
    public bool PostJournal(PostJournalRequest request, out long tranNumber, out string error)
    {
        // Both out values are set before any check, so every early return leaves them defined, and
        // error stays null on success.
        tranNumber = 0;
        error = null!;
        // A journal needs at least two lines to balance, so fewer is refused before anything is
        // parsed.
        if (request == null || request.Lines == null || request.Lines.Count < 2)
            return RefusePosting("A journal needs at least two lines.", out error);
        // The other postings accept dd-MM-yyyy or yyyy-MM-dd through TryPostingDate, but a journal
        // date must be exactly yyyy-MM-dd in the invariant culture.
        if (!DateTime.TryParseExact(request.JournalDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return RefusePosting($"Invalid journal date '{request.JournalDate}' (expected yyyy-MM-dd).", out error);
        // Positive signed amounts are debits. The credit total is the negated sum of the negative
        // amounts, so both totals are positive. Example: lines of +100, -60 and -40 give debits
        // 100 and credits 100.
        var debits = request.Lines.Where(l => l.SignedAmount > 0).Sum(l => l.SignedAmount);
        var credits = -request.Lines.Where(l => l.SignedAmount < 0).Sum(l => l.SignedAmount);
        // A journal whose lines are all zero has debits of 0 and is refused even though it
        // balances. Unequal totals are refused with both shown to two places.
        if (debits == 0 || debits != credits)
            return RefusePosting($"The journal does not balance: debits {debits:0.00}, credits {credits:0.00}.", out error);
        // The closed-period check runs before any engine call, so a date before the lock date is
        // refused without touching the engine.
        if (InClosedPeriod(date))
            return RefusePosting(ClosedPeriodMessage, out error);

        try
        {
            // Every line's nominal code must exist and not be deleted, including the nominal of a
            // zero line that is later left out of the splits.
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, request.Lines.Select(l => l.NominalCode)), "journal nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);

            // The header carries the debit total as both net and gross, and it takes the first
            // line's nominal code as its account reference.
            var header = new Dictionary<string, object?>
            {
                ["TYPE"] = "JD", ["ACCOUNT_REF"] = request.Lines[0].NominalCode.Trim(), ["DATE"] = date,
                ["DETAILS"] = PostingText(request.Narrative, 60), ["NET_AMOUNT"] = debits, ["GROSS_AMOUNT"] = debits,
            };
            // Zero lines are dropped, so there can be fewer splits than request lines. Each kept
            // split is JD or JC by the sign of its amount and carries the absolute value. Blank
            // details fall back to the narrative, the reference is cut to 30 characters, and every
            // split gets tax code T9.
            var splits = request.Lines.Where(l => l.SignedAmount != 0).Select(line => new Dictionary<string, object?>
            {
                ["TYPE"] = line.SignedAmount > 0 ? "JD" : "JC", ["ACCOUNT_REF"] = line.NominalCode.Trim(),
                ["NOMINAL_CODE"] = line.NominalCode.Trim(), ["DATE"] = date,
                ["DETAILS"] = PostingText(string.IsNullOrWhiteSpace(line.Details) ? request.Narrative : line.Details, 60),
                ["INV_REF"] = PostingText(request.Reference, 30), ["TAX_CODE"] = "T9", ["NET_AMOUNT"] = Math.Abs(line.SignedAmount),
            }).ToList();
            // Only the header's transaction number is returned; the split numbers from the post
            // are not kept.
            tranNumber = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, splits), "post journal").Header;
        }
        catch (Exception ex)
        {
            // Any exception from the nominal lookup or the post becomes a refusal whose text comes
            // from Reason.
            return RefusePosting(Reason(ex), out error);
        }
        // The logged line count is the request's count, which includes any zero lines left out of
        // the splits.
        _logger?.LogInformation("Posted journal {Reference} ({Lines} lines, {Amount}) as transaction {Tran}",
            request.Reference, request.Lines.Count, debits, tranNumber);
        return true;
    }

    /// <summary>
    /// Posts a bank payment (BP) or receipt (BR) with one split per analysis line, or a transfer
    /// between two banks (a JC split on the bank it leaves, a JD split on the one it reaches), as one
    /// transaction. A transaction already posted under the same reference, type, bank, date and
    /// amount is not posted again: the outcome names it and says AlreadyInSage.
    /// </summary>
    public bool PostBankEntry(PostBankRequest request, out PostBankOutcome outcome, out string error)
    {
        outcome = new PostBankOutcome();
        error = null!;
        if (request == null)
            return RefusePosting("Empty bank entry request.", out error);
        // The type is upper-cased here, so PAYMENT, RECEIPT and TRANSFER are matched regardless of
        // case. A null type becomes empty and is refused on the next check.
        var type = (request.Type ?? "").Trim().ToUpperInvariant();
        var bank = (request.BankCode ?? "").Trim();
        if (type != "PAYMENT" && type != "RECEIPT" && type != "TRANSFER")
            return RefusePosting($"Unknown bank entry type '{request.Type}' (PAYMENT, RECEIPT or TRANSFER).", out error);
        // Both dd-MM-yyyy and yyyy-MM-dd are accepted, although the message names only the first.
        if (!TryPostingDate(request.Date, out var date))
            return RefusePosting($"Invalid bank entry date '{request.Date}' (expected dd-MM-yyyy).", out error);
        if (InClosedPeriod(date))
            return RefusePosting(ClosedPeriodMessage, out error);
        // An absent amount is read as zero. For a payment or receipt this means the lines' total
        // is not compared with any amount. For a transfer it is refused below because the amount
        // is not above zero.
        var amountGiven = !string.IsNullOrWhiteSpace(request.Amount);
        if (!TryAmount(amountGiven ? request.Amount : "0", out var amount))
            return RefusePosting($"Invalid amount '{request.Amount}'.", out error);
        // Blank details fall back to the reference. Details are cut to 60 characters and the
        // reference to 30, matching the column widths used by every split.
        var details = PostingText(string.IsNullOrWhiteSpace(request.Details) ? request.Reference : request.Details, 60);
        var reference = PostingText(request.Reference, 30);

        try
        {
            // Every bank the entry touches is collected here, so all of them can be checked to
            // exist before anything is posted.
            var banks = new List<string> { bank };
            string headerType;
            // Net and tax start at zero. They are filled either from the transfer amount or by
            // summing the lines, and they feed both the header and the duplicate check.
            decimal net = 0, tax = 0;
            var splits = new List<Dictionary<string, object?>>();
            if (type == "TRANSFER")
            {
                var to = (request.ToBankCode ?? "").Trim();
                // The destination bank must be given and must differ from the source, ignoring
                // case, so a transfer into the same bank is refused.
                if (to.Length == 0 || string.Equals(to, bank, StringComparison.OrdinalIgnoreCase))
                    return RefusePosting("A transfer needs a to_bank_code other than its bank_code.", out error);
                if (amount <= 0)
                    return RefusePosting("A transfer needs an amount above zero.", out error);
                banks.Add(to);
                // A transfer's header is a JD for the full amount, with no tax.
                headerType = "JD";
                net = amount;
                // The transfer gets two splits of equal amount: a JC on the source bank and a JD
                // on the destination. Each split uses its bank code as account, nominal and bank.
                foreach (var (side, code) in new[] { ("JC", bank), ("JD", to) })
                    splits.Add(new Dictionary<string, object?>
                    {
                        ["TYPE"] = side, ["ACCOUNT_REF"] = code, ["NOMINAL_CODE"] = code, ["BANK_CODE"] = code, ["DATE"] = date,
                        ["DETAILS"] = details, ["INV_REF"] = reference, ["TAX_CODE"] = "T9", ["NET_AMOUNT"] = amount,
                    });
            }
            else
            {
                headerType = type == "PAYMENT" ? "BP" : "BR";
                // A payment or receipt with no analysis lines is refused.
                if (request.Lines == null || request.Lines.Count == 0)
                    return RefusePosting("A bank payment or receipt needs at least one line.", out error);
                foreach (var line in request.Lines)
                {
                    // The net must parse, while a blank VAT counts as zero. A bad value on any
                    // line refuses the whole entry before anything is posted.
                    if (!TryAmount(line.Net, out var lineNet) || !TryAmount(string.IsNullOrWhiteSpace(line.Vat) ? "0" : line.Vat, out var lineVat))
                        return RefusePosting($"Invalid net or VAT on the line for {line.NominalCode}.", out error);
                    net += lineNet;
                    tax += lineVat;
                    // Each split has the same type as the header (BP or BR), sits on the bank's
                    // account and uses the line's nominal. A blank tax code becomes T9, and blank
                    // details take the entry's details.
                    splits.Add(new Dictionary<string, object?>
                    {
                        ["TYPE"] = headerType, ["ACCOUNT_REF"] = bank, ["NOMINAL_CODE"] = (line.NominalCode ?? "").Trim(), ["BANK_CODE"] = bank,
                        ["DATE"] = date, ["DETAILS"] = string.IsNullOrWhiteSpace(line.Details) ? details : PostingText(line.Details, 60),
                        ["INV_REF"] = reference, ["TAX_CODE"] = string.IsNullOrWhiteSpace(line.TaxCode) ? "T9" : line.TaxCode.Trim(),
                        ["NET_AMOUNT"] = lineNet, ["TAX_AMOUNT"] = lineVat,
                    });
                }
                // When an amount is given, it must equal net plus VAT exactly. Example: lines of
                // 100 net with 20 VAT and 50 net with no VAT total 170, so an amount of 170 passes
                // and 169.99 is refused.
                if (amountGiven && net + tax != amount)
                    return RefusePosting($"The lines come to {net + tax:0.00}, not the amount {amount:0.00}.", out error);
            }

            // Each bank is looked up in the BANK table: one bank for a payment or receipt, two for
            // a transfer. Any not found are listed together in a single refusal.
            var unknownBanks = banks.Where(b => Read("SELECT ACCOUNT_REF FROM BANK WHERE ACCOUNT_REF = ?", r => r.GetString(0), b).Count == 0).ToList();
            if (unknownBanks.Count > 0)
                return RefusePosting("Unknown bank account " + string.Join(", ", unknownBanks), out error);
            // Nominals are taken from the splits, so for a transfer the bank codes themselves must
            // also exist as live nominal accounts.
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, splits.Select(sp => (string)sp["NOMINAL_CODE"]!)), "bank entry nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);

            var gross = net + tax;
            // The duplicate search matches on the header type, the source bank (used as both
            // account and bank), the date, the gross and the cut reference. A blank reference
            // makes FindPosted return null, so such an entry is never treated as a duplicate.
            var already = FindPosted(headerType, bank, bank, date, gross, reference)?.Number;
            // already is a nullable long, so a null result makes this comparison false and the
            // code goes on to post.
            if (already > 0)
            {
                // On a duplicate, the existing header number and its split numbers are returned
                // with AlreadyInSage set, and the call still reports success.
                outcome.HeaderNumber = outcome.FirstTran = already.Value;
                outcome.TranNumbers = SplitNumbers(already.Value);
                outcome.AlreadyInSage = true;
                outcome.Note = $"Already in Sage as transaction {already}; not posted again.";
                _logger?.LogWarning("Bank entry {Reference} is already in Sage as transaction {Tran}; not posted again", reference, already);
                return true;
            }

            var header = new Dictionary<string, object?>
            {
                ["TYPE"] = headerType, ["ACCOUNT_REF"] = bank, ["BANK_CODE"] = bank, ["DATE"] = date, ["DETAILS"] = details,
                ["NET_AMOUNT"] = net, ["TAX_AMOUNT"] = tax, ["GROSS_AMOUNT"] = gross,
            };
            var posted = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, splits), "post bank entry");
            outcome.HeaderNumber = outcome.FirstTran = posted.Header;
            // The split numbers come back in the order the splits were added.
            outcome.TranNumbers = posted.Splits;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        _logger?.LogInformation("Posted bank {Type} {Reference} on {Bank} as transaction {Tran}", type, reference, bank, outcome.FirstTran);
        return true;
    }

    /// <summary>
    /// Posts a customer receipt (SR) into a bank as one transaction, then puts it against each
    /// invoice asked for. A failed allocation leaves the receipt posted and says so on its line. A
    /// receipt already posted under the same reference, account, bank, date and amount is not
    /// posted again.
    /// </summary>
    public bool PostReceipt(PostReceiptRequest request, out PostReceiptOutcome outcome, out string error)
    {
        outcome = new PostReceiptOutcome();
        error = null!;
        if (request == null)
            return RefusePosting("Empty receipt request.", out error);
        var account = (request.AccountRef ?? "").Trim();
        var bank = (request.BankCode ?? "").Trim();
        if (!TryPostingDate(request.Date, out var date))
            return RefusePosting($"Invalid receipt date '{request.Date}' (expected dd-MM-yyyy).", out error);
        if (InClosedPeriod(date))
            return RefusePosting(ClosedPeriodMessage, out error);
        // The receipt amount must parse and be above zero.
        if (!TryAmount(request.Amount, out var amount) || amount <= 0)
            return RefusePosting($"Invalid receipt amount '{request.Amount}'.", out error);
        var reference = PostingText(request.Reference, 30);

        try
        {
            // The customer must be live in the sales ledger and the bank must exist, before any
            // duplicate check or post is made.
            if (Read("SELECT ACCOUNT_REF FROM SALES_LEDGER WHERE ACCOUNT_REF = ? AND RECORD_DELETED = 0", r => r.GetString(0), account).Count == 0)
                return RefusePosting($"Unknown customer account '{account}'.", out error);
            if (Read("SELECT ACCOUNT_REF FROM BANK WHERE ACCOUNT_REF = ?", r => r.GetString(0), bank).Count == 0)
                return RefusePosting($"Unknown bank account {bank}", out error);

            // An SR on the same account and bank with the same date, amount and reference is taken
            // to be this receipt, posted before. Because the method returns inside that branch, no
            // allocations are tried for a duplicate.
            var already = FindPosted("SR", account, bank, date, amount, reference)?.Number;
            if (already > 0)
            {
                outcome.TranNumber = already.Value;
                outcome.AlreadyInSage = true;
                outcome.Note = $"Already in Sage as transaction {already}; not posted again.";
                _logger?.LogWarning("Receipt {Reference} is already in Sage as transaction {Tran}; not posted again", reference, already);
                return true;
            }

            // Blank details become 'Payment received'.
            var details = PostingText(string.IsNullOrWhiteSpace(request.Details) ? "Payment received" : request.Details, 60);
            var header = new Dictionary<string, object?>
            {
                ["TYPE"] = "SR", ["ACCOUNT_REF"] = account, ["BANK_CODE"] = bank, ["DATE"] = date, ["DETAILS"] = details,
                ["NET_AMOUNT"] = amount, ["GROSS_AMOUNT"] = amount,
            };
            // The receipt has a single split that carries the full amount, with the bank code as
            // its nominal and tax code T9.
            var split = new Dictionary<string, object?>
            {
                ["TYPE"] = "SR", ["ACCOUNT_REF"] = account, ["NOMINAL_CODE"] = bank, ["BANK_CODE"] = bank, ["DATE"] = date,
                ["DETAILS"] = details, ["INV_REF"] = reference, ["TAX_CODE"] = "T9", ["NET_AMOUNT"] = amount,
            };
            // The receipt's transaction number is kept so each allocation below can read the
            // receipt's outstanding amount.
            outcome.TranNumber = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, new List<Dictionary<string, object?>> { split }), "post receipt").Header;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        // Logging happens before the allocations because the receipt stays posted whatever they
        // do.
        _logger?.LogInformation("Posted receipt {Reference} from {Account} into {Bank} as transaction {Tran}", reference, account, bank, outcome.TranNumber);

        // Allocations run after the receipt is posted and outside the main try; a null list means
        // none. Each requested invoice gets its own outcome line, added before any lookup, so a
        // failure still shows on it.
        foreach (var wanted in request.Allocations ?? new List<ReceiptAllocation>())
        {
            var line = new ReceiptAllocationLine { InvoiceNumber = (wanted.InvoiceNumber ?? "").Trim() };
            outcome.Allocations.Add(line);
            try
            {
                // The invoice is found as an SI on the same account, either by its details text or
                // by a split carrying the number as its reference.
                var invoice = FindDocumentTran("SI", account, line.InvoiceNumber);
                // The receipt is re-read on every pass, so its outstanding amount reflects the
                // allocations made on earlier lines. Example: a receipt of 500 with 300 allocated
                // to the first invoice has 200 left for the second.
                var receipt = ReadTran(outcome.TranNumber)!;
                if (invoice == null)
                {
                    line.Error = $"Invoice {line.InvoiceNumber} is not posted on account {account}.";
                    continue;
                }
                line.InvoiceTranNumber = invoice.Number;
                // A blank amount takes the smaller of the invoice's and the receipt's outstanding
                // amounts. An unreadable amount becomes -1, which Allocate refuses as nothing to
                // allocate. Example: an invoice with 120 outstanding and a receipt with 200
                // outstanding, with no amount asked, gives a share of 120.
                var share = string.IsNullOrWhiteSpace(wanted.Amount) ? Math.Min(invoice.Outstanding, receipt.Outstanding)
                    : TryAmount(wanted.Amount, out var asked) ? asked : -1;
                // Allocate returns null on success, so Ok follows from its result, and the line's
                // amount is set only when the allocation succeeded.
                line.Error = Allocate(invoice, receipt, share, reference, date);
                line.Ok = line.Error == null;
                line.Amount = line.Ok ? share : 0;
            }
            catch (Exception ex)
            {
                // An exception on one allocation is recorded on its own line, and the loop moves
                // on to the next invoice.
                line.Error = Reason(ex);
            }
        }
        // The method still returns true when allocations failed; the note and the individual lines
        // say which ones.
        if (outcome.Allocations.Any(a => !a.Ok))
            outcome.Note = "The receipt is posted; some allocations failed (see their lines).";
        return true;
    }

    /// <summary>
    /// Posts a supplier invoice (PI) or credit note (PC), one split per line (each line as a bank
    /// entry's: nominal_code, details, net, tax_code, vat), then the payment that came with an
    /// invoice (PP, allocated to it) or, for a credit note, allocates it to the invoice allocate_to
    /// names. A document or payment already posted under the same reference is not posted again.
    /// The supplier must exist.
    /// </summary>
    public bool PostPurchase(PostPurchaseRequest request, out PostPurchaseOutcome outcome, out string error)
    {
        outcome = new PostPurchaseOutcome();
        error = null!;
        if (request == null)
            return RefusePosting("Empty purchase request.", out error);
        var kind = (request.Type ?? "").Trim().ToUpperInvariant();
        // Several spellings are mapped: INVOICE or PI become PI, and CREDIT, CREDIT_NOTE or PC
        // become PC. Example: ' credit_note ' is trimmed and upper-cased to CREDIT_NOTE, which
        // maps to PC.
        var type = kind is "INVOICE" or "PI" ? "PI" : kind is "CREDIT" or "CREDIT_NOTE" or "PC" ? "PC" : null;
        if (type == null)
            return RefusePosting($"Unknown purchase type '{request.Type}' (INVOICE or CREDIT).", out error);
        var supplier = (request.SupplierRef ?? "").Trim();
        if (!TryPostingDate(request.Date, out var date))
            return RefusePosting($"Invalid purchase date '{request.Date}' (expected dd-MM-yyyy).", out error);
        if (InClosedPeriod(date))
            return RefusePosting(ClosedPeriodMessage, out error);
        // The document reference prefers the invoice reference over the general reference and is
        // cut to 30 characters. It becomes every split's INV_REF and is the key for the document's
        // duplicate check.
        var docRef = PostingText(string.IsNullOrWhiteSpace(request.InvoiceRef) ? request.Reference : request.InvoiceRef, 30);
        // Blank details become 'Invoice ' or 'Credit ' followed by the document reference.
        var details = PostingText(string.IsNullOrWhiteSpace(request.Details) ? (type == "PI" ? "Invoice " : "Credit ") + docRef : request.Details, 60);
        if (request.Lines == null || request.Lines.Count == 0)
            return RefusePosting("A purchase needs at least one line.", out error);

        try
        {
            // The supplier must be live in the purchase ledger.
            if (Read("SELECT ACCOUNT_REF FROM PURCHASE_LEDGER WHERE ACCOUNT_REF = ? AND RECORD_DELETED = 0", r => r.GetString(0), supplier).Count == 0)
                return RefusePosting($"Unknown supplier account '{supplier}'.", out error);

            decimal net = 0, tax = 0;
            var splits = new List<Dictionary<string, object?>>();
            foreach (var raw in request.Lines)
            {
                // Each line arrives as loosely typed data and is reparsed as JSON into the bank
                // line shape. A null line becomes an empty object, and its blank net then fails to
                // parse, so the purchase is refused.
                var line = JObject.Parse(raw?.ToString() ?? "{}").ToObject<PostBankLine>()!;
                if (!TryAmount(line.Net, out var lineNet) || !TryAmount(string.IsNullOrWhiteSpace(line.Vat) ? "0" : line.Vat, out var lineVat))
                    return RefusePosting($"Invalid net or VAT on the line for {line.NominalCode}.", out error);
                net += lineNet;
                tax += lineVat;
                // Purchase splits carry no bank code, and a blank tax code becomes T9.
                splits.Add(new Dictionary<string, object?>
                {
                    ["TYPE"] = type, ["ACCOUNT_REF"] = supplier, ["NOMINAL_CODE"] = (line.NominalCode ?? "").Trim(), ["DATE"] = date,
                    ["DETAILS"] = string.IsNullOrWhiteSpace(line.Details) ? details : PostingText(line.Details, 60), ["INV_REF"] = docRef,
                    ["TAX_CODE"] = string.IsNullOrWhiteSpace(line.TaxCode) ? "T9" : line.TaxCode.Trim(), ["NET_AMOUNT"] = lineNet, ["TAX_AMOUNT"] = lineVat,
                });
            }
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, splits.Select(sp => (string)sp["NOMINAL_CODE"]!)), "purchase nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);
            var gross = net + tax;
            // The bank code stays empty when there is no payment; it is used only in the payment
            // branches.
            var bank = (request.Payment?.BankCode ?? "").Trim();
            // Without a payment amount or date, the payment is for the full gross on the
            // document's date.
            var payAmount = gross;
            var payDate = date;
            if (request.Payment != null)
            {
                // Only a purchase invoice may come with a payment; a credit note that has one is
                // refused.
                if (type != "PI")
                    return RefusePosting("Only a purchase invoice can come with a payment.", out error);
                if (Read("SELECT ACCOUNT_REF FROM BANK WHERE ACCOUNT_REF = ?", r => r.GetString(0), bank).Count == 0)
                    return RefusePosting($"Unknown bank account {bank}", out error);
                // A payment amount that is given must parse, be above zero and not exceed the
                // document's gross. Example: with a gross of 240, anything from 0.01 to 240 passes
                // and 250 is refused.
                if (!string.IsNullOrWhiteSpace(request.Payment.Amount) && (!TryAmount(request.Payment.Amount, out payAmount) || payAmount <= 0 || payAmount > gross))
                    return RefusePosting($"Invalid payment amount '{request.Payment.Amount}' for a document of {gross:0.00}.", out error);
                // A payment date that is given is parsed separately and checked against the closed
                // period on its own, because it can differ from the document date.
                if (!string.IsNullOrWhiteSpace(request.Payment.Date) && !TryPostingDate(request.Payment.Date, out payDate))
                    return RefusePosting($"Invalid payment date '{request.Payment.Date}' (expected dd-MM-yyyy).", out error);
                if (InClosedPeriod(payDate))
                    return RefusePosting(ClosedPeriodMessage, out error);
            }

            // The document.
            var document = FindPosted(type, supplier, null, date, gross, docRef);
            // The document's duplicate check passes no bank, which FindPosted compares against an
            // empty bank code. When a match is found, its split numbers are reported and it is not
            // posted again.
            if (document != null)
            {
                outcome.DocumentAlreadyInSage = true;
                outcome.DocumentTranNumbers = SplitNumbers(document.Number);
            }
            else
            {
                var header = new Dictionary<string, object?>
                {
                    ["TYPE"] = type, ["ACCOUNT_REF"] = supplier, ["DATE"] = date, ["DETAILS"] = details,
                    ["NET_AMOUNT"] = net, ["TAX_AMOUNT"] = tax, ["GROSS_AMOUNT"] = gross,
                };
                var posted = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, splits), "post purchase");
                outcome.DocumentTranNumbers = posted.Splits;
                // The new document is read back so its outstanding amount is available for the
                // allocation below.
                document = ReadTran(posted.Header)!;
            }
            outcome.DocumentTran = document.Number;

            // The payment, put against the document; or the credit, put against its invoice.
            PostedTran? debit = null, credit = null;
            if (request.Payment != null)
            {
                // The payment's reference is the general reference, not the document reference, so
                // its duplicate check is keyed separately from the document's.
                var payRef = PostingText(request.Reference, 30);
                // A PP with the same supplier, bank, payment date, amount and reference counts as
                // this payment posted before.
                var payment = FindPosted("PP", supplier, bank, payDate, payAmount, payRef);
                outcome.PaymentType = "PP";
                if (payment != null)
                {
                    outcome.PaymentAlreadyInSage = true;
                    outcome.PaymentTranNumbers = SplitNumbers(payment.Number);
                }
                else
                {
                    // The payment header and its single split carry the amount, with the bank code
                    // as the split's nominal and tax code T9.
                    var header = new Dictionary<string, object?>
                    {
                        ["TYPE"] = "PP", ["ACCOUNT_REF"] = supplier, ["BANK_CODE"] = bank, ["DATE"] = payDate, ["DETAILS"] = "Payment " + docRef,
                        ["NET_AMOUNT"] = payAmount, ["GROSS_AMOUNT"] = payAmount,
                    };
                    var split = new Dictionary<string, object?>
                    {
                        ["TYPE"] = "PP", ["ACCOUNT_REF"] = supplier, ["NOMINAL_CODE"] = bank, ["BANK_CODE"] = bank, ["DATE"] = payDate,
                        ["DETAILS"] = "Payment " + docRef, ["INV_REF"] = payRef, ["TAX_CODE"] = "T9", ["NET_AMOUNT"] = payAmount,
                    };
                    var posted = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, new List<Dictionary<string, object?>> { split }), "post purchase payment");
                    outcome.PaymentTranNumbers = posted.Splits;
                    // The new payment is read back so its outstanding amount can be used in the
                    // allocation.
                    payment = ReadTran(posted.Header)!;
                }
                outcome.PaymentTran = payment.Number;
                (debit, credit) = (document, payment);
            }
            else if (type == "PC" && !string.IsNullOrWhiteSpace(request.AllocateTo))
            {
                // For a credit note with allocate_to, the named invoice is looked up as a PI on
                // the same supplier. If it is absent, the note says so and nothing is allocated.
                debit = FindDocumentTran("PI", supplier, request.AllocateTo.Trim());
                credit = document;
                if (debit == null)
                    outcome.Note = $"The credit note is posted; invoice {request.AllocateTo.Trim()} is not posted on {supplier}, so it is not allocated.";
            }

            // An allocation is tried only when both sides are known. The amount is the smaller of
            // the two outstanding amounts, and nothing is written when that is zero, as when a
            // repeated request finds the pair already settled. Example: an invoice with 240
            // outstanding and a payment with 100 gives an allocation of 100, leaving 140.
            if (debit != null && credit != null)
            {
                var share = Math.Min(debit.Outstanding, credit.Outstanding);
                if (share > 0)
                {
                    // The allocation is dated with the document date when the credit side is the
                    // document itself (a credit note), and with the payment date otherwise. A
                    // refusal leaves the postings in place and appears only in the note.
                    var refused = Allocate(debit, credit, share, PostingText(request.Reference, 30), credit == document ? date : payDate);
                    if (refused != null)
                        outcome.Note = "Posted, but not allocated: " + refused;
                    else
                        outcome.Allocated = share;
                }
            }
            // The document is read again after any allocation, so the outcome shows what is left
            // on it.
            outcome.Outstanding = ReadTran(document.Number)!.Outstanding;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        _logger?.LogInformation("Posted purchase {Type} {Reference} on {Supplier} as transaction {Tran} (payment {Payment}, allocated {Allocated})",
            type, docRef, supplier, outcome.DocumentTran, outcome.PaymentTran, outcome.Allocated);
        return true;
    }

    /// <summary>
    /// Puts two posted transactions on one account against each other: an invoice (SI, PI) and a
    /// receipt, payment or credit (SR, SA, SC, PP, PA, PC) of the same ledger. With no amount the
    /// smaller of the two outstanding amounts is allocated. Two already allocated to each other with
    /// nothing left on either side are reported as AlreadyAllocated, not refused.
    /// </summary>
    public bool PostAllocation(PostAllocationRequest request, out PostAllocationOutcome outcome, out string error)
    {
        outcome = new PostAllocationOutcome();
        error = null!;
        if (request == null)
            return RefusePosting("Empty allocation request.", out error);
        var account = (request.AccountRef ?? "").Trim();
        try
        {
            // Both transactions are read with their outstanding amounts. Each must exist and be on
            // the requested account, ignoring case.
            var a = ReadTran(request.TranA);
            var b = ReadTran(request.TranB);
            foreach (var (tran, number) in new[] { (a, request.TranA), (b, request.TranB) })
            {
                if (tran == null)
                    return RefusePosting($"Transaction {number} is not in Sage.", out error);
                if (!string.Equals(tran.Account, account, StringComparison.OrdinalIgnoreCase))
                    return RefusePosting($"Transaction {number} is not on account {account}.", out error);
            }
            // The debit is a when a has a positive ledger side, and b otherwise; the other
            // transaction becomes the credit.
            var debit = LedgerSide(a!.Type) > 0 ? a : b!;
            var credit = ReferenceEquals(debit, a) ? b! : a;
            // The pair must be one positive side and its exact negative. So a sales invoice (1)
            // pairs only with SR, SA or SC (-1), and a purchase invoice (2) only with PP, PA or PC
            // (-2). Example: a PI with an SR gives 2 and -1 and is refused.
            if (LedgerSide(debit.Type) <= 0 || LedgerSide(credit.Type) != -LedgerSide(debit.Type))
                return RefusePosting($"Transactions {a.Number} ({a.Type}) and {b!.Number} ({b.Type}) cannot be allocated against each other.", out error);

            // Example: a debit with 120 outstanding and a credit with 80 give an open amount of
            // 80.
            var open = Math.Min(debit.Outstanding, credit.Outstanding);
            // When nothing is open and an allocation record already links the two, the call
            // succeeds as AlreadyAllocated and writes nothing. When nothing is open and there is
            // no such record, the code falls through and Allocate refuses the amount.
            if (open <= 0 && AllocatedTogether(debit.Number, credit.Number))
            {
                outcome.AlreadyAllocated = true;
                outcome.OutstandingA = a.Outstanding;
                outcome.OutstandingB = b!.Outstanding;
                outcome.Note = $"Transactions {a.Number} and {b.Number} are already allocated to each other.";
                return true;
            }
            // A blank amount takes the open amount, and an unreadable one becomes -1, which
            // Allocate refuses.
            var amount = string.IsNullOrWhiteSpace(request.Amount) ? open : TryAmount(request.Amount, out var asked) ? asked : -1;
            // This allocation is dated today, not with either transaction's date.
            var refused = Allocate(debit, credit, amount, PostingText(request.Reference, 30), DateTime.Today);
            if (refused != null)
                return RefusePosting(refused, out error);
            outcome.Allocated = amount;
            // Both transactions are re-read so the outcome shows what is left after the
            // allocation, in the request's A and B order.
            outcome.OutstandingA = ReadTran(a.Number)!.Outstanding;
            outcome.OutstandingB = ReadTran(b!.Number)!.Outstanding;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        _logger?.LogInformation("Allocated {Amount} between transactions {TranA} and {TranB} on {Account}",
            outcome.Allocated, request.TranA, request.TranB, account);
        return true;
    }

    /// <summary>
    /// Makes a sales invoice (SI) or credit note (SC) with its lines through the engine's InvoicePost,
    /// numbered as asked or as the next free number, and with "post" also posts it to the ledger
    /// first (an SI/SC transaction, one split per priced line, refused in the closed period) and
    /// marks it posted. A line with text and no price is a text line. An invoice number already
    /// made for the same account is answered as AlreadyInSage; on another account it is refused.
    /// </summary>
    public bool PostSalesInvoice(PostInvoiceRequest request, out PostInvoiceOutcome outcome, out string error)
    {
        outcome = new PostInvoiceOutcome();
        error = null!;
        if (request == null)
            return RefusePosting("Empty invoice request.", out error);
        // A blank type means SI.
        var type = string.IsNullOrWhiteSpace(request.Type) ? "SI" : request.Type.Trim().ToUpperInvariant();
        if (type != "SI" && type != "SC")
            return RefusePosting($"Unknown invoice type '{request.Type}' (SI or SC).", out error);
        if (!TryPostingDate(request.Date, out var date))
            return RefusePosting($"Invalid invoice date '{request.Date}' (expected dd-MM-yyyy or yyyy-MM-dd).", out error);
        if (InClosedPeriod(date))
            return RefusePosting(ClosedPeriodMessage, out error);
        var account = (request.Account ?? "").Trim();
        // A null line list is treated as empty, and it is then refused below as having no priced
        // line.
        var lines = request.Lines ?? new List<PostInvoiceLine>();

        try
        {
            // The customer's name is read here and later written as the invoice's billing name; a
            // null name becomes empty.
            var customer = Read("SELECT NAME FROM SALES_LEDGER WHERE ACCOUNT_REF = ? AND RECORD_DELETED = 0",
                r => r.IsDBNull(0) ? "" : r.GetString(0), account);
            if (customer.Count == 0)
                return RefusePosting($"Unknown customer account '{account}'.", out error);

            var items = new List<Dictionary<string, object?>>();
            var splits = new List<Dictionary<string, object?>>();
            foreach (var line in lines)
            {
                // A line counts as priced when it has a net, a unit price or a stock code. Any
                // other line is a text line, which goes into the invoice items only and never into
                // the ledger splits.
                var priced = !string.IsNullOrWhiteSpace(line.Net) || !string.IsNullOrWhiteSpace(line.UnitPrice) || !string.IsNullOrWhiteSpace(line.StockCode);
                if (!priced)
                {
                    // A text line uses its text, or its description when there is no text, cut to
                    // 255 characters.
                    items.Add(new Dictionary<string, object?> { ["DESCRIPTION"] = PostingText(line.Description, 60), ["TEXT"] = PostingText(line.Text ?? line.Description, 255) });
                    outcome.TextsWritten++;
                    continue;
                }
                // Quantity defaults to 1, and price and VAT default to 0, when they are blank. The
                // net is computed or parsed just below.
                decimal quantity = 1, price = 0, net, vat = 0;
                if ((!string.IsNullOrWhiteSpace(line.Quantity) && !TryAmount(line.Quantity, out quantity))
                    || (!string.IsNullOrWhiteSpace(line.UnitPrice) && !TryAmount(line.UnitPrice, out price))
                    || (!string.IsNullOrWhiteSpace(line.Vat) && !TryAmount(line.Vat, out vat)))
                    return RefusePosting($"Invalid quantity, price or VAT on the line '{line.Description}'.", out error);
                // Without a net, the net is quantity times price rounded to two places, using
                // decimal's default midpoint-to-even rounding. Example: 3 at 3.335 is 10.005,
                // which rounds to 10.00. A given net is used as is and is not compared with
                // quantity times price.
                if (string.IsNullOrWhiteSpace(line.Net))
                    net = Math.Round(quantity * price, 2);
                else if (!TryAmount(line.Net, out net))
                    return RefusePosting($"Invalid net on the line '{line.Description}'.", out error);
                // A blank nominal becomes 4000 and a blank tax code becomes T1 on sales lines.
                var nominal = string.IsNullOrWhiteSpace(line.NominalCode) ? "4000" : line.NominalCode.Trim();
                var taxCode = string.IsNullOrWhiteSpace(line.TaxCode) ? "T1" : line.TaxCode.Trim();
                // Totals build up in the outcome as lines are read, so a refusal partway through
                // leaves partial totals there.
                outcome.Net += net;
                outcome.Vat += vat;
                items.Add(new Dictionary<string, object?>
                {
                    ["STOCK_CODE"] = PostingText(line.StockCode, 30), ["DESCRIPTION"] = PostingText(line.Description, 60),
                    ["TEXT"] = line.Text == null ? null : PostingText(line.Text, 255), ["QUANTITY"] = quantity, ["UNIT_PRICE"] = price,
                    ["NET_AMOUNT"] = net, ["FULL_NET"] = net, ["TAX_AMOUNT"] = vat, ["TAX_CODE"] = taxCode, ["NOMINAL_CODE"] = nominal,
                });
                // Each priced line also becomes a ledger split with the same nominal, tax code,
                // net and VAT. Its INV_REF is added later, once the invoice number is known.
                splits.Add(new Dictionary<string, object?>
                {
                    ["TYPE"] = type, ["ACCOUNT_REF"] = account, ["NOMINAL_CODE"] = nominal, ["DATE"] = date,
                    ["DETAILS"] = PostingText(line.Description, 60), ["TAX_CODE"] = taxCode, ["NET_AMOUNT"] = net, ["TAX_AMOUNT"] = vat,
                });
            }
            if (splits.Count == 0)
                return RefusePosting("An invoice needs at least one priced line.", out error);
            // Gross is net plus VAT over all priced lines.
            outcome.Gross = outcome.Net + outcome.Vat;
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, splits.Select(sp => (string)sp["NOMINAL_CODE"]!)), "invoice nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);

            int number;
            // A requested number is checked against existing invoices. If it exists on another
            // account it is refused. If it exists on the same account it is reported as
            // AlreadyInSage with its posted flag, and nothing is posted or made.
            if (request.InvoiceNumber > 0)
            {
                number = request.InvoiceNumber.Value;
                var existing = Read("SELECT ACCOUNT_REF, POSTED_CODE FROM INVOICE WHERE INVOICE_NUMBER = ?",
                    r => (Account: r.IsDBNull(0) ? "" : r.GetString(0), Posted: Convert.ToInt32(r.GetValue(1), CultureInfo.InvariantCulture) == 1), number);
                if (existing.Count > 0)
                {
                    if (!string.Equals(existing[0].Account, account, StringComparison.OrdinalIgnoreCase))
                        return RefusePosting($"Invoice {number} already exists on account {existing[0].Account}.", out error);
                    outcome.InvoiceNumber = number;
                    outcome.AlreadyInSage = true;
                    outcome.Posted = existing[0].Posted;
                    outcome.Note = $"Invoice {number} is already in Sage; not made again.";
                    return true;
                }
            }
            else
            {
                // Without a requested number, the next one is one more than the highest in the
                // INVOICE table, or 1 when the table is empty.
                number = Read("SELECT COALESCE(MAX(INVOICE_NUMBER), 0) + 1 FROM INVOICE", r => Convert.ToInt32(r.GetValue(0), CultureInfo.InvariantCulture))[0];
            }

            // The label 'Invoice N' or 'Credit N' becomes the ledger header's details, which is
            // the text FindDocumentTran looks for later.
            var label = (type == "SI" ? "Invoice " : "Credit ") + number.ToString(CultureInfo.InvariantCulture);
            // With Post set, the ledger transaction is posted before the invoice record is made,
            // so a closed-period or engine refusal leaves no invoice record behind. Each split
            // gets the invoice number as its reference.
            if (request.Post)
            {
                foreach (var split in splits)
                    split["INV_REF"] = number.ToString(CultureInfo.InvariantCulture);
                var header = new Dictionary<string, object?>
                {
                    ["TYPE"] = type, ["ACCOUNT_REF"] = account, ["DATE"] = date, ["DETAILS"] = label,
                    ["NET_AMOUNT"] = outcome.Net, ["TAX_AMOUNT"] = outcome.Vat, ["GROSS_AMOUNT"] = outcome.Gross,
                };
                // The transaction and split numbers from this post are not kept.
                Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, splits), "post invoice to the ledger");
            }

            // The invoice record uses type code 1 for SI and 2 for SC, posted code 1 when posted
            // here, and an outstanding amount equal to the gross. The order number and notes stay
            // null when they are not sent.
            var invoice = new Dictionary<string, object?>
            {
                ["INVOICE_NUMBER"] = number, ["INVOICE_TYPE_CODE"] = type == "SI" ? 1 : 2, ["POSTED_CODE"] = request.Post ? 1 : 0,
                ["ACCOUNT_REF"] = account, ["INVOICE_DATE"] = date, ["NET_AMOUNT"] = outcome.Net, ["TAX_AMOUNT"] = outcome.Vat,
                ["GROSS_AMOUNT"] = outcome.Gross, ["OUTSTANDING_AMOUNT"] = outcome.Gross, ["BILLING_NAME"] = customer[0],
                ["CUSTOMER_ORDER_NUMBER"] = request.CustOrderNumber == null ? null : PostingText(request.CustOrderNumber, 30),
                ["REFERENCE"] = PostingText(request.Reference, 30), ["NOTES"] = request.Notes == null ? null : PostingText(request.Notes, 255),
            };
            // The invoice is built through the engine's InvoicePost: header fields first, then one
            // item per entry in request order, text lines included. Update's result is returned
            // from the delegate.
            Sdo(ws =>
            {
                dynamic post = ws.CreateObject("InvoicePost");
                foreach (var field in invoice)
                    post.Header.Fields.Item(field.Key).Value = field.Value;
                foreach (var item in items)
                {
                    dynamic line = post.Items.Add();
                    foreach (var field in item)
                        line.Fields.Item(field.Key).Value = field.Value;
                }
                return (bool)post.Update();
            }, "make invoice");
            outcome.InvoiceNumber = number;
            // The next invoice number is simply this one plus one.
            outcome.NextInvoiceNumber = number + 1;
            outcome.Posted = request.Post;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        _logger?.LogInformation("Made {Type} {Invoice} for {Account} ({Gross}, posted {Posted})",
            type, outcome.InvoiceNumber, account, outcome.Gross, outcome.Posted);
        return true;
    }

    /// <summary>
    /// Allocates a posted credit note to a posted invoice on one account: <paramref name="amount"/>,
    /// or with none what both have outstanding. Outcomes: applied; underallocated (the credit is
    /// larger than the invoice's outstanding, and <paramref name="allowPartial"/> lets the rest stay
    /// on it); already_allocated; not_posted (the credit note is made but not yet posted); failed.
    /// The report says what was done, for the post verification.
    /// </summary>
    public CreditAllocationResult AllocateCreditToInvoice(string accountRef, string creditNoteNumber, string invoiceNumber, decimal? amount, bool allowPartial)
    {
        var account = (accountRef ?? "").Trim();
        // A local helper for every failure: it records the report in LastError, logs it, and
        // returns a failed result with zero amounts.
        CreditAllocationResult Failed(string report)
        {
            LastError = report;
            _logger?.LogWarning("Credit allocation refused: {Error}", report);
            return new CreditAllocationResult("failed", 0, 0, 0, report);
        }
        try
        {
            // The credit note is looked up as a posted SC on the account, matched by its 'Credit
            // N' details or by a split reference.
            var credit = FindDocumentTran("SC", account, creditNoteNumber);
            if (credit == null)
            {
                // When it is not posted but there is an unposted, undeleted record of type code 2
                // with that number on the account, the note has been made and is awaiting posting,
                // so it is reported as not_posted rather than failed.
                var made = Read("SELECT INVOICE_NUMBER FROM INVOICE WHERE CAST(INVOICE_NUMBER AS TEXT) = ? AND ACCOUNT_REF = ? AND INVOICE_TYPE_CODE = 2 AND POSTED_CODE = 0 AND RECORD_DELETED = 0",
                    r => r.GetValue(0), creditNoteNumber, account).Count > 0;
                return made
                    ? new CreditAllocationResult("not_posted", 0, 0, 0, $"Credit note {creditNoteNumber} is not posted yet.")
                    : Failed($"Credit note {creditNoteNumber} is not in Sage on account {account}.");
            }
            var invoice = FindDocumentTran("SI", account, invoiceNumber);
            if (invoice == null)
                return Failed($"Invoice {invoiceNumber} is not posted on account {account}.");
            // When either side has nothing outstanding and an allocation record already links the
            // two, the result is already_allocated, giving the credit's remaining amount before
            // the invoice's.
            if ((credit.Outstanding <= 0 || invoice.Outstanding <= 0) && AllocatedTogether(invoice.Number, credit.Number))
                return new CreditAllocationResult("already_allocated", 0, credit.Outstanding, invoice.Outstanding,
                    $"Credit note {creditNoteNumber} is already allocated to invoice {invoiceNumber}.");
            // Example: a credit of 150 against an invoice with 100 outstanding, with no amount
            // asked, gives a share of 100. That is partial because 100 is less than 150, so it
            // fails without allowPartial. A given amount is used as is, even when it is partial
            // and allowPartial is off.
            var share = amount ?? Math.Min(credit.Outstanding, invoice.Outstanding);
            var partial = share < credit.Outstanding;
            if (partial && amount == null && !allowPartial)
                return Failed($"Credit note {creditNoteNumber} ({credit.Outstanding:0.00}) is more than invoice {invoiceNumber} has outstanding ({invoice.Outstanding:0.00}).");
            // The allocation reference is 'Credit ' followed by the note number, and it is dated
            // today.
            var refused = Allocate(invoice, credit, share, "Credit " + creditNoteNumber, DateTime.Today);
            if (refused != null)
                return Failed(refused);
            // Both sides are re-read so the report gives what is left on each after the
            // allocation.
            var creditLeft = ReadTran(credit.Number)!.Outstanding;
            var invoiceLeft = ReadTran(invoice.Number)!.Outstanding;
            _logger?.LogInformation("Allocated {Amount} of credit note {Credit} to invoice {Invoice} on {Account}",
                share, creditNoteNumber, invoiceNumber, account);
            // The status is underallocated when less than the whole outstanding credit was used,
            // and applied otherwise.
            return new CreditAllocationResult(partial ? "underallocated" : "applied", share, creditLeft, invoiceLeft,
                $"Credit note {creditNoteNumber} (transaction {credit.Number}) allocated {share:0.00} to invoice {invoiceNumber} " +
                $"(transaction {invoice.Number}); {creditLeft:0.00} left on the credit, {invoiceLeft:0.00} on the invoice.");
        }
        catch (Exception ex)
        {
            return Failed(Reason(ex));
        }
    }

    /// <summary>
    /// A post of an existing draft (sales_order_post, invoice_post_standalone) is made on the draft's
    /// own date: the draft with this reference (the order's own or Sage number; the invoice's
    /// reference, order number or number), unposted and not deleted, has its date checked. Null when
    /// there is no such draft, no checker, or its date passes; else the checker's reason.
    /// </summary>
    public string? CheckExistingDraftDate(string entityType, string reference, LedgerDateCheck? checker, string? closedTo)
    {
        // With no checker or a blank reference there is nothing to check.
        if (checker == null || string.IsNullOrWhiteSpace(reference))
            return null;
        // Only the two draft kinds have a query, and any other entity type returns null. The order
        // query matches the customer order number or the order number as text. The invoice query
        // looks only at unposted invoices.
        var sql = entityType switch
        {
            "sales_order_post" => "SELECT ORDER_DATE FROM SALES_ORDER WHERE RECORD_DELETED = 0 AND (CUST_ORDER_NUMBER = ? OR CAST(ORDER_NUMBER AS TEXT) = ?)",
            "invoice_post_standalone" => "SELECT INVOICE_DATE FROM INVOICE WHERE RECORD_DELETED = 0 AND POSTED_CODE = 0 " +
                                         "AND (REFERENCE = ? OR ORDER_NUMBER = ? OR CAST(INVOICE_NUMBER AS TEXT) = ?)",
            _ => null,
        };
        if (sql == null)
            return null;
        // Every ? placeholder receives the same reference, so the argument count follows the
        // query: two for an order, three for an invoice.
        var args = Enumerable.Repeat<object?>(reference, sql.Count(c => c == '?')).ToArray();
        // Null dates are kept as null and skipped, and every matching draft's date is checked in
        // turn.
        var dates = Read(sql, r => r.IsDBNull(0) ? (DateTime?)null : Convert.ToDateTime(r.GetValue(0), CultureInfo.InvariantCulture), args);
        foreach (var date in dates.Where(d => d != null))
        {
            // The first date the checker refuses gives the returned reason; when every date
            // passes, the result is null.
            var reason = checker.Check(date!.Value, closedTo);
            if (reason != null)
                return reason;
        }
        return null;
    }

    /// <summary>
    /// Holds the report from the last write's check of its own result. It is set by
    /// SetPostVerification and cleared by ClearPostVerification.
    /// </summary>
    private string? _postVerification;

    /// <summary>Forgets the verification of the last write, before the next one.</summary>
    public void ClearPostVerification() => _postVerification = null;

    /// <summary>What the last write found when it checked its own result (e.g. an allocation's report), or null.</summary>
    public string? LastPostVerification => _postVerification;

    /// <summary>
    /// Sets the report that LastPostVerification returns; passing null clears it.
    /// </summary>
    public void SetPostVerification(string? report) => _postVerification = report;

    /// <summary>Leaves <paramref name="message"/> in LastError and error, and logs it; false.</summary>
    private bool RefusePosting(string message, out string error)
    {
        // Every posting refusal in this file passes through here, so LastError, the log and the
        // out error carry the same text.
        error = message;
        LastError = message;
        _logger?.LogWarning("Posting refused: {Error}", message);
        return false;
    }

    /// <summary>The codes, of those given, that have no live nominal account (looked up on the engine).</summary>
    private static List<string> MissingNominals(dynamic ws, IEnumerable<string> codes)
    {
        var missing = new List<string>();
        // One NominalRecord object is reused for every lookup.
        dynamic nominal = ws.CreateObject("NominalRecord");
        // Codes are trimmed and de-duplicated, so each is looked up once and reported once.
        foreach (var code in codes.Select(c => (c ?? "").Trim()).Distinct())
        {
            nominal.Fields.Item("ACCOUNT_REF").Value = code;
            // A code counts as missing when it is blank, the engine cannot find it, or it is
            // flagged deleted; a blank code is reported as (blank).
            if (code.Length == 0 || !(bool)nominal.Find(false) || Convert.ToInt32(nominal.Fields.Item("RECORD_DELETED").Value ?? 0) != 0)
                missing.Add(code.Length == 0 ? "(blank)" : code);
        }
        return missing;
    }

    /// <summary>
    /// Posts one transaction through the engine's TransactionPost: the header's fields and one split
    /// per entry. The engine numbers it and refuses a date in the closed period. Gives the header's
    /// number and the splits' numbers.
    /// </summary>
    private static (long Header, List<long> Splits) PostTransaction(dynamic ws, Dictionary<string, object?> header,
        List<Dictionary<string, object?>> splits)
    {
        // Fields are set by name from the dictionaries, so every key must be a field that the
        // engine's record knows.
        dynamic post = ws.CreateObject("TransactionPost");
        foreach (var field in header)
            post.Header.Fields.Item(field.Key).Value = field.Value;
        // The split objects are kept so their numbers can be read after Update assigns them.
        var items = new List<dynamic>();
        foreach (var split in splits)
        {
            dynamic item = post.Items.Add();
            foreach (var field in split)
                item.Fields.Item(field.Key).Value = field.Value;
            items.Add(item);
        }
        // After Update, the header's TRAN_NUMBER and each split's SPLIT_NUMBER are read back and
        // converted with the invariant culture.
        post.Update();
        object number = post.Header.Fields.Item("TRAN_NUMBER").Value;
        var numbers = new List<long>();
        foreach (var item in items)
        {
            object splitNumber = item.Fields.Item("SPLIT_NUMBER").Value;
            numbers.Add(Convert.ToInt64(splitNumber, CultureInfo.InvariantCulture));
        }
        return (Convert.ToInt64(number, CultureInfo.InvariantCulture), numbers);
    }

    /// <summary>
    /// A posted transaction, with what is still outstanding on it after its allocations. An allocation
    /// record dated before the transaction is not its own: it names an earlier transaction of that
    /// number, cleared from the audit trail.
    /// </summary>
    private sealed record PostedTran(long Number, string Type, string Account, decimal Gross, decimal Outstanding);

    /// <summary>
    /// Outstanding is gross minus every allocation record that names the transaction on either side
    /// and is dated on or after it. Only undeleted headers are read. The text ends with AND so each
    /// caller appends its own condition. Example: an invoice of 240 with allocation records of 100
    /// and 40 shows 100 outstanding.
    /// </summary>
    private const string PostedTranSql =
        "SELECT h.TRAN_NUMBER, h.TYPE, h.ACCOUNT_REF, h.GROSS_AMOUNT, h.GROSS_AMOUNT - COALESCE((SELECT SUM(u.AMOUNT) FROM AUDIT_USAGE u " +
        "WHERE (u.TRAN_NUMBER = h.TRAN_NUMBER OR u.CROSS_REF = h.TRAN_NUMBER) AND u.DATE >= h.DATE), 0) FROM AUDIT_HEADER h WHERE h.DELETED_FLAG = 0 AND ";

    /// <summary>
    /// Columns map in order to number, type, account (null becomes empty), gross and outstanding;
    /// gross and outstanding are rounded to two places.
    /// </summary>
    private static PostedTran MapPostedTran(System.Data.Odbc.OdbcDataReader r) => new(
        Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), r.GetString(1), r.IsDBNull(2) ? "" : r.GetString(2),
        Math.Round(Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture), 2),
        Math.Round(Convert.ToDecimal(r.GetValue(4), CultureInfo.InvariantCulture), 2));

    /// <summary>The live transaction with this number, or null.</summary>
    private PostedTran? ReadTran(long number)
        => Read(PostedTranSql + "h.TRAN_NUMBER = ?", MapPostedTran, number).FirstOrDefault();

    /// <summary>
    /// The live transaction of <paramref name="type"/> (SI, SC) on the account that posted document
    /// <paramref name="number"/>: its details name it ("Invoice 1001", "Credit 1001") or a split carries
    /// the number as its reference. Null when there is none.
    /// </summary>
    private PostedTran? FindDocumentTran(string type, string account, string number)
        => Read(PostedTranSql + "h.TYPE = ? AND h.ACCOUNT_REF = ? AND (h.DETAILS = ? OR EXISTS (SELECT 1 FROM AUDIT_SPLIT s " +
                "WHERE s.HEADER_NUMBER = h.TRAN_NUMBER AND s.INV_REF = ?)) ORDER BY h.TRAN_NUMBER",
            MapPostedTran, type, account, (type == "SC" || type == "PC" ? "Credit " : "Invoice ") + number, number).FirstOrDefault();

    /// <summary>
    /// The live transaction of <paramref name="type"/> on the account (and bank, when given) with this
    /// date and gross amount whose split carries <paramref name="reference"/>: the same posting, made
    /// before. Null when there is none or the reference is blank.
    /// </summary>
    private PostedTran? FindPosted(string type, string account, string? bank, DateTime date, decimal gross, string reference)
        => reference.Length == 0 ? null : Read(PostedTranSql + "h.TYPE = ? AND h.ACCOUNT_REF = ? AND COALESCE(h.BANK_CODE, '') = ? AND h.DATE = ? " +
                "AND ABS(h.GROSS_AMOUNT - ?) < 0.005 AND EXISTS (SELECT 1 FROM AUDIT_SPLIT s WHERE s.HEADER_NUMBER = h.TRAN_NUMBER AND s.INV_REF = ?) " +
                "ORDER BY h.TRAN_NUMBER",
            MapPostedTran, type, account, bank ?? "", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (double)gross, reference).FirstOrDefault();

    /// <summary>
    /// Returns the split numbers of an existing transaction in ascending order; they are used when
    /// a duplicate posting is reported.
    /// </summary>
    private List<long> SplitNumbers(long header)
        => Read("SELECT SPLIT_NUMBER FROM AUDIT_SPLIT WHERE HEADER_NUMBER = ? ORDER BY SPLIT_NUMBER",
            r => Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), header);

    /// <summary>+1 for an invoice, -1 for what pays or credits it (sales ledger), ±2 for the purchase ledger; 0 otherwise.</summary>
    private static int LedgerSide(string type) => type switch
    {
        "SI" => 1, "SR" or "SA" or "SC" => -1,
        "PI" => 2, "PP" or "PA" or "PC" => -2,
        _ => 0,
    };

    /// <summary>
    /// True when an allocation record has this debit as its transaction and this credit as its
    /// cross reference. The reverse order is not searched.
    /// </summary>
    private bool AllocatedTogether(long debit, long credit)
        => Read("SELECT USAGE_NUMBER FROM AUDIT_USAGE WHERE TRAN_NUMBER = ? AND CROSS_REF = ?", r => r.GetValue(0), debit, credit).Count > 0;

    /// <summary>
    /// Records <paramref name="amount"/> of <paramref name="credit"/> put against <paramref name="debit"/>
    /// (an allocation record, through the engine). Null when done; else why not.
    /// </summary>
    private string? Allocate(PostedTran debit, PostedTran credit, decimal amount, string reference, DateTime date)
    {
        // A zero, negative or unreadable (-1) amount is refused.
        if (amount <= 0)
            return $"Nothing to allocate between transactions {debit.Number} and {credit.Number}.";
        // The amount may not exceed either side's outstanding amount. Example: a debit with 120
        // outstanding and a credit with 80, asked for 100, is refused because only 80 is open.
        var open = Math.Min(debit.Outstanding, credit.Outstanding);
        if (amount > open)
            return $"{amount:0.00} is more than the {open:0.00} outstanding on transactions {debit.Number} and {credit.Number}.";
        Sdo(ws =>
        {
            // A single allocation record links the two: the debit as the transaction and the
            // credit as the cross reference, typed by the credit and on the debit's account. This
            // is the shape that PostedTranSql and AllocatedTogether read back.
            dynamic usage = ws.CreateObject("UsageData");
            usage.AddNew();
            usage.Fields.Item("TRAN_NUMBER").Value = debit.Number;
            usage.Fields.Item("CROSS_REF").Value = credit.Number;
            usage.Fields.Item("TYPE").Value = credit.Type;
            usage.Fields.Item("ACCOUNT_REF").Value = debit.Account;
            usage.Fields.Item("DATE").Value = date;
            usage.Fields.Item("REFERENCE").Value = reference;
            usage.Fields.Item("AMOUNT").Value = amount;
            return (bool)usage.Update();
        }, "allocate");
        return null;
    }

    /// <summary>
    /// True when the company's ledger is closed on <paramref name="date"/> (before its lock date,
    /// as LedgerDateCheck reads it), as the engine would refuse it. Asked first, so the engine's refusal stays for a lock
    /// set since the last read and an expected refusal is not counted against the session's health.
    /// </summary>
    private bool InClosedPeriod(DateTime date)
    {
        // The lock applies only when the ledger state was read, closing is enabled and a lock date
        // is set. The comparison uses dates alone, so the lock date itself is still open.
        var state = GetLedgerState();
        return state.Ok && state.ClosedLedgerEnabled == true && state.ClosedLedgerDate != null && date.Date < state.ClosedLedgerDate.Value.Date;
    }

    /// <summary>
    /// Shared refusal text for every closed-period check in this file.
    /// </summary>
    private const string ClosedPeriodMessage = "The date is in a closed period";

    /// <summary>A posting date: dd-MM-yyyy, as the package shows it, or yyyy-MM-dd.</summary>
    private static bool TryPostingDate(string? text, out DateTime date)
        => DateTime.TryParseExact((text ?? "").Trim(), new[] { "dd-MM-yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out date);

    /// <summary>An amount sent as a string, in pounds, read the same whatever the machine's region.</summary>
    private static bool TryAmount(string? text, out decimal amount)
        => decimal.TryParse((text ?? "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);

    /// <summary>The text trimmed and cut to the column's width.</summary>
    private static string PostingText(string? value, int width)
    {
        // Null becomes empty, and trimming happens before cutting. Example: with a width of 30, a
        // 35-character reference keeps its first 30 characters.
        var text = (value ?? "").Trim();
        return text.Length > width ? text.Substring(0, width) : text;
    }
}
