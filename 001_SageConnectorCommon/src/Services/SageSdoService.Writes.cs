using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The writes of ISageService and the write helpers, probes and one-shot fixes that the write queue
// and the service's command-line modes call.
public partial class SageSdoService
{
    public string CreateSalesOrder(SageSalesOrder order)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdateSalesOrderFull(SageSalesOrder order)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeleteSalesOrder(string orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string CreatePurchaseOrder(SagePurchaseOrder order)
        => throw new NotImplementedException("SageSdoService writes");

    public string CreateInvoice(SageInvoice invoice)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdateProduct(SageProduct product)
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateProduct(SageProduct product)
        => throw new NotImplementedException("SageSdoService writes");

    public bool AdjustStock(string stockCode, decimal quantityChange, string reason = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostStockAdjustment(string stockCode, decimal quantity, string reference, decimal? costPrice = null)
        => throw new NotImplementedException("SageSdoService writes");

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

    public bool ReadNextInvoiceNumber(out NextInvoiceNumberOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool AmendSalesInvoice(InvoiceAmendRequest request, out AmendInvoiceOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateNominalAccount(string nominalCode, string name, string bankType, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeleteNominalAccount(string nominalCode, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateCustomer(SageCustomer customer)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdateCustomer(SageCustomer customer, ISet<string> providedFields = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeletePriceRecord(string reference)
        => throw new NotImplementedException("SageSdoService writes");

    public bool SetCustomerPriceList(string accountRef, string priceListRef)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpsertPriceList(string reference, string description, int? currencySdo, bool? hasStaticPrices, DateTime? lastUpdated)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeletePriceList(string reference, IEnumerable<string> lineReferences)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpsertPriceRecord(SagePriceWrite write)
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateSupplier(SageSupplier supplier)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdateSupplier(SageSupplier supplier, ISet<string> providedFields = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeleteSupplier(string accountRef)
        => throw new NotImplementedException("SageSdoService writes");
    public CreditAllocationResult AllocateCreditToInvoice(string accountRef, string creditNoteNumber, string invoiceNumber, decimal? amount, bool flag)
        => throw new NotImplementedException("SageSdoService writes");

    public string BackfillInvoiceNames(List<int> invoiceNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public string BackfillSalesOrderNames(List<int> orderNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public LineDiscountScope BeginLineDiscountScope()
        => throw new NotImplementedException("SageSdoService writes");

    public string BenchLineEditProbe()
        => throw new NotImplementedException("SageSdoService writes");

    public string? CheckExistingDraftDate(string entityType, string reference, LedgerDateCheck? checker, string? closedTo)
        => throw new NotImplementedException("SageSdoService writes");

    public void ClearPostVerification()
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateCreditNoteFromRma(SageInvoice invoice, string rmaNumber, out string resultText, out long transNo)
        => throw new NotImplementedException("SageSdoService writes");

    public string? CreateInvoiceWithSerials(SageInvoice invoice, Dictionary<string, string> serialsByStockCode)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeleteInvoiceByNumber(int invoiceNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeletePurchaseOrder(string poNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteDiscountSettingsQueueItem(string operation, JObject payload)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteProductDiscountsQueueItem(string operation, JObject payload, string? entityCode)
        => throw new NotImplementedException("SageSdoService writes");

    public string FixOrderNominalAndTax(int orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string? LastPostVerification => throw new NotImplementedException("SageSdoService writes");

    public bool MarkPOItemsDelivered(string poNumber, List<(string stockCode, decimal quantity)> deltas)
        => throw new NotImplementedException("SageSdoService writes");

    public bool MarkSOItemsDispatched(string soNumber, List<(string stockCode, decimal quantity)> deltas, string? refNumber, string? tracking, string? serialsNote, Dictionary<string, string>? serialsByStockCode, DateTime? despatchDate, DateTime? orderDate)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostSalesOrderToLedger(int orderNumber, out string detail, DateTime? invoiceDate = null, LedgerDateCheck? checker = null, string? closedTo = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostStandaloneInvoiceFromData(SageInvoice invoice, string reference, string tracking, Dictionary<string, string>? serialsByLine, bool updateLedgers, out string salesNumber, out long transNo, bool autoCorrectStock, decimal autoCorrectMaxQty, LedgerDateCheck? checker, string? closedTo)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeCloseSalesOrder(int orderNumber, int invoiceNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeSalesOrderToLedger()
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeUpdateLedgers(string? bankId)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeV34WritePaths()
        => throw new NotImplementedException("SageSdoService writes");

    public string RunFix(string fixName, Dictionary<string, string> args, bool apply)
        => throw new NotImplementedException("SageSdoService writes");

    public void SetPostVerification(string? report)
        => throw new NotImplementedException("SageSdoService writes");

    public bool StampSOHeader(string soNumber, string refNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestAllV34Writes()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestHeaderEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestPostedOrderCommentEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestRecordLocking(string orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestSalesOrderLineAppend()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestSalesOrderSerialComment()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestV34WritePaths()
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdatePurchaseOrder(string poNumber, Dictionary<string, object> updates)
        => throw new NotImplementedException("SageSdoService writes");

    public string VerifyForeignOnCreate()
        => throw new NotImplementedException("SageSdoService writes");

    public string VerifyForeignOnUpdate()
        => throw new NotImplementedException("SageSdoService writes");

    /// <summary>
    /// Collects the line-discount mismatches that the writes inside it meet, for the reply.
    /// </summary>
    public sealed class LineDiscountScope : IDisposable
    {
        public List<Dictionary<string, object?>>? Mismatches { get; internal set; }

        public void Dispose()
        {
        }
    }

    /// <summary>A one-shot repair that --fix can run.</summary>
    public sealed record FixInfo(string Name, string Summary, string Usage);

    public static IReadOnlyList<FixInfo> AvailableFixes { get; } = Array.Empty<FixInfo>();
}
