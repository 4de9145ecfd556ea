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
        tranNumber = 0;
        error = null!;
        if (request == null || request.Lines == null || request.Lines.Count < 2)
            return RefusePosting("A journal needs at least two lines.", out error);
        if (!DateTime.TryParseExact(request.JournalDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return RefusePosting($"Invalid journal date '{request.JournalDate}' (expected yyyy-MM-dd).", out error);
        var debits = request.Lines.Where(l => l.SignedAmount > 0).Sum(l => l.SignedAmount);
        var credits = -request.Lines.Where(l => l.SignedAmount < 0).Sum(l => l.SignedAmount);
        if (debits == 0 || debits != credits)
            return RefusePosting($"The journal does not balance: debits {debits:0.00}, credits {credits:0.00}.", out error);

        try
        {
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, request.Lines.Select(l => l.NominalCode)), "journal nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);

            var header = new Dictionary<string, object?>
            {
                ["TYPE"] = "JD", ["ACCOUNT_REF"] = request.Lines[0].NominalCode.Trim(), ["DATE"] = date,
                ["DETAILS"] = PostingText(request.Narrative, 60), ["NET_AMOUNT"] = debits, ["GROSS_AMOUNT"] = debits,
            };
            var splits = request.Lines.Where(l => l.SignedAmount != 0).Select(line => new Dictionary<string, object?>
            {
                ["TYPE"] = line.SignedAmount > 0 ? "JD" : "JC", ["ACCOUNT_REF"] = line.NominalCode.Trim(),
                ["NOMINAL_CODE"] = line.NominalCode.Trim(), ["DATE"] = date,
                ["DETAILS"] = PostingText(string.IsNullOrWhiteSpace(line.Details) ? request.Narrative : line.Details, 60),
                ["INV_REF"] = PostingText(request.Reference, 30), ["TAX_CODE"] = "T9", ["NET_AMOUNT"] = Math.Abs(line.SignedAmount),
            }).ToList();
            tranNumber = Sdo<(long Header, List<long> Splits)>(ws => PostTransaction(ws, header, splits), "post journal").Header;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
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
        var type = (request.Type ?? "").Trim().ToUpperInvariant();
        var bank = (request.BankCode ?? "").Trim();
        if (type != "PAYMENT" && type != "RECEIPT" && type != "TRANSFER")
            return RefusePosting($"Unknown bank entry type '{request.Type}' (PAYMENT, RECEIPT or TRANSFER).", out error);
        if (!TryPostingDate(request.Date, out var date))
            return RefusePosting($"Invalid bank entry date '{request.Date}' (expected dd-MM-yyyy).", out error);
        var amountGiven = !string.IsNullOrWhiteSpace(request.Amount);
        if (!TryAmount(amountGiven ? request.Amount : "0", out var amount))
            return RefusePosting($"Invalid amount '{request.Amount}'.", out error);
        var details = PostingText(string.IsNullOrWhiteSpace(request.Details) ? request.Reference : request.Details, 60);
        var reference = PostingText(request.Reference, 30);

        try
        {
            var banks = new List<string> { bank };
            string headerType;
            decimal net = 0, tax = 0;
            var splits = new List<Dictionary<string, object?>>();
            if (type == "TRANSFER")
            {
                var to = (request.ToBankCode ?? "").Trim();
                if (to.Length == 0 || string.Equals(to, bank, StringComparison.OrdinalIgnoreCase))
                    return RefusePosting("A transfer needs a to_bank_code other than its bank_code.", out error);
                if (amount <= 0)
                    return RefusePosting("A transfer needs an amount above zero.", out error);
                banks.Add(to);
                headerType = "JD";
                net = amount;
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
                if (request.Lines == null || request.Lines.Count == 0)
                    return RefusePosting("A bank payment or receipt needs at least one line.", out error);
                foreach (var line in request.Lines)
                {
                    if (!TryAmount(line.Net, out var lineNet) || !TryAmount(string.IsNullOrWhiteSpace(line.Vat) ? "0" : line.Vat, out var lineVat))
                        return RefusePosting($"Invalid net or VAT on the line for {line.NominalCode}.", out error);
                    net += lineNet;
                    tax += lineVat;
                    splits.Add(new Dictionary<string, object?>
                    {
                        ["TYPE"] = headerType, ["ACCOUNT_REF"] = bank, ["NOMINAL_CODE"] = (line.NominalCode ?? "").Trim(), ["BANK_CODE"] = bank,
                        ["DATE"] = date, ["DETAILS"] = string.IsNullOrWhiteSpace(line.Details) ? details : PostingText(line.Details, 60),
                        ["INV_REF"] = reference, ["TAX_CODE"] = string.IsNullOrWhiteSpace(line.TaxCode) ? "T9" : line.TaxCode.Trim(),
                        ["NET_AMOUNT"] = lineNet, ["TAX_AMOUNT"] = lineVat,
                    });
                }
                if (amountGiven && net + tax != amount)
                    return RefusePosting($"The lines come to {net + tax:0.00}, not the amount {amount:0.00}.", out error);
            }

            var unknownBanks = banks.Where(b => Read("SELECT ACCOUNT_REF FROM BANK WHERE ACCOUNT_REF = ?", r => r.GetString(0), b).Count == 0).ToList();
            if (unknownBanks.Count > 0)
                return RefusePosting("Unknown bank account " + string.Join(", ", unknownBanks), out error);
            var missing = Sdo<List<string>>(ws => MissingNominals(ws, splits.Select(sp => (string)sp["NOMINAL_CODE"]!)), "bank entry nominals");
            if (missing.Count > 0)
                return RefusePosting("Unknown nominal code " + string.Join(", ", missing), out error);

            var gross = net + tax;
            var already = reference.Length == 0 ? null : Read<long?>(
                "SELECT DISTINCT h.TRAN_NUMBER FROM AUDIT_HEADER h JOIN AUDIT_SPLIT s ON s.HEADER_NUMBER = h.TRAN_NUMBER " +
                "WHERE h.DELETED_FLAG = 0 AND h.TYPE = ? AND h.BANK_CODE = ? AND h.DATE = ? AND ABS(h.GROSS_AMOUNT - ?) < 0.005 AND s.INV_REF = ?",
                r => Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture),
                headerType, bank, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), (double)gross, reference).FirstOrDefault();
            if (already > 0)
            {
                outcome.HeaderNumber = outcome.FirstTran = already.Value;
                outcome.TranNumbers = Read("SELECT SPLIT_NUMBER FROM AUDIT_SPLIT WHERE HEADER_NUMBER = ? ORDER BY SPLIT_NUMBER",
                    r => Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture), already.Value);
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
            outcome.TranNumbers = posted.Splits;
        }
        catch (Exception ex)
        {
            return RefusePosting(Reason(ex), out error);
        }
        _logger?.LogInformation("Posted bank {Type} {Reference} on {Bank} as transaction {Tran}", type, reference, bank, outcome.FirstTran);
        return true;
    }

    public bool PostReceipt(PostReceiptRequest request, out PostReceiptOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostPurchase(PostPurchaseRequest request, out PostPurchaseOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostAllocation(PostAllocationRequest request, out PostAllocationOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostSalesInvoice(PostInvoiceRequest request, out PostInvoiceOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public string? CheckExistingDraftDate(string entityType, string reference, LedgerDateCheck? checker, string? closedTo)
        => throw new NotImplementedException("SageSdoService writes");

    public void ClearPostVerification()
        => throw new NotImplementedException("SageSdoService writes");

    public string? LastPostVerification => throw new NotImplementedException("SageSdoService writes");

    public void SetPostVerification(string? report)
        => throw new NotImplementedException("SageSdoService writes");

    /// <summary>Leaves <paramref name="message"/> in LastError and error, and logs it; false.</summary>
    private bool RefusePosting(string message, out string error)
    {
        error = message;
        LastError = message;
        _logger?.LogWarning("Posting refused: {Error}", message);
        return false;
    }

    /// <summary>The codes, of those given, that have no live nominal account (looked up on the engine).</summary>
    private static List<string> MissingNominals(dynamic ws, IEnumerable<string> codes)
    {
        var missing = new List<string>();
        dynamic nominal = ws.CreateObject("NominalRecord");
        foreach (var code in codes.Select(c => (c ?? "").Trim()).Distinct())
        {
            nominal.Fields.Item("ACCOUNT_REF").Value = code;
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
        dynamic post = ws.CreateObject("TransactionPost");
        foreach (var field in header)
            post.Header.Fields.Item(field.Key).Value = field.Value;
        var items = new List<dynamic>();
        foreach (var split in splits)
        {
            dynamic item = post.Items.Add();
            foreach (var field in split)
                item.Fields.Item(field.Key).Value = field.Value;
            items.Add(item);
        }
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
        var text = (value ?? "").Trim();
        return text.Length > width ? text.Substring(0, width) : text;
    }
}
