using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The ledger postings: journals, bank entries, receipts, purchases, allocations and sales
// invoices, with the posting-date checks.
public partial class SageSdoService
{
    public bool PostJournal(PostJournalRequest request, out long tranNumber, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostBankEntry(PostBankRequest request, out PostBankOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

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
}
