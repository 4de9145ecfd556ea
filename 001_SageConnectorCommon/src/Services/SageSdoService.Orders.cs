using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The writes of orders and invoices: sales and purchase orders, invoices and credit notes,
// despatch and delivery, and the discount queue items.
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

    public bool ReadNextInvoiceNumber(out NextInvoiceNumberOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public bool AmendSalesInvoice(InvoiceAmendRequest request, out AmendInvoiceOutcome outcome, out string error)
        => throw new NotImplementedException("SageSdoService writes");

    public LineDiscountScope BeginLineDiscountScope()
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateCreditNoteFromRma(SageInvoice invoice, string rmaNumber, out string resultText, out long transNo)
        => throw new NotImplementedException("SageSdoService writes");

    public string? CreateInvoiceWithSerials(SageInvoice invoice, Dictionary<string, string> serialsByStockCode)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeleteInvoiceByNumber(int invoiceNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public bool DeletePurchaseOrder(string poNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public bool MarkPOItemsDelivered(string poNumber, List<(string stockCode, decimal quantity)> deltas)
        => throw new NotImplementedException("SageSdoService writes");

    public bool MarkSOItemsDispatched(string soNumber, List<(string stockCode, decimal quantity)> deltas, string? refNumber, string? tracking, string? serialsNote, Dictionary<string, string>? serialsByStockCode, DateTime? despatchDate, DateTime? orderDate)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostSalesOrderToLedger(int orderNumber, out string detail, DateTime? invoiceDate = null, LedgerDateCheck? checker = null, string? closedTo = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostStandaloneInvoiceFromData(SageInvoice invoice, string reference, string tracking, Dictionary<string, string>? serialsByLine, bool updateLedgers, out string salesNumber, out long transNo, bool autoCorrectStock, decimal autoCorrectMaxQty, LedgerDateCheck? checker, string? closedTo)
        => throw new NotImplementedException("SageSdoService writes");

    public bool StampSOHeader(string soNumber, string refNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public bool UpdatePurchaseOrder(string poNumber, Dictionary<string, object> updates)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteDiscountSettingsQueueItem(string operation, JObject payload)
        => throw new NotImplementedException("SageSdoService writes");

    public (bool, string?, string?) ExecuteProductDiscountsQueueItem(string operation, JObject payload, string? entityCode)
        => throw new NotImplementedException("SageSdoService writes");
}
