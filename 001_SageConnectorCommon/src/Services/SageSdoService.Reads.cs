using System;
using System.Collections.Generic;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The entity reads of ISageService (delta reads, key lists), from the company data over the
// ODBC DSN that SageOdbcDsn names.
public partial class SageSdoService
{
    public List<SageProduct> GetProducts(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SagePurchaseOrder> GetPurchaseOrders(DateTime? since = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageSalesOrder> GetSalesOrders(DateTime? since = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<string> GetSalesOrderKeys()
        => throw new NotImplementedException("SageSdoService reads");

    public List<string> GetPurchaseOrderKeys()
        => throw new NotImplementedException("SageSdoService reads");

    public List<string> GetProductKeys()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageSupplier> GetSuppliers(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCustomer> GetCustomers(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCustomAlert> GetCustomAlerts()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageBillOfMaterials> GetBillsOfMaterials(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageInvoice> GetInvoices(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<string> GetInvoiceKeys()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageNominalAccount> GetNominalAccounts(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageTransaction> GetTransactions(DateTime? modifiedSince = null, long? aboveTranNumber = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageTransaction> GetTransactionsForAccounts(IReadOnlyCollection<string> accountRefs)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageInvoiceAllocation> GetInvoiceAllocations(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCustomerPrice> GetCustomerPrices(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageDeliveryAddress> GetSalesDeliveryAddresses(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageDeliveryAddress> GetPurchaseDeliveryAddresses(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public bool ProductExists(string stockCode, out string error)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageInvoiceLineText> GetInvoiceLineTexts(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageInvoicePosting> GetInvoicePostings(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public bool DiscountSettingsDueForSession => throw new NotImplementedException("SageSdoService reads");

    public List<SageProductDiscounts>? GetProductDiscounts()
        => throw new NotImplementedException("SageSdoService reads");

    public SageDiscountSettings? GetDiscountSettings()
        => throw new NotImplementedException("SageSdoService reads");

    public static string DiscountFingerprint(List<SageProductDiscounts> set)
        => throw new NotImplementedException("SageSdoService reads");
}
