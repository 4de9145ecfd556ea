using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The writes of the master records: customers, suppliers, products and stock, nominal accounts,
// price lists.
public partial class SageSdoService
{
    public bool UpdateProduct(SageProduct product)
        => throw new NotImplementedException("SageSdoService writes");

    public bool CreateProduct(SageProduct product)
        => throw new NotImplementedException("SageSdoService writes");

    public bool AdjustStock(string stockCode, decimal quantityChange, string reason = null)
        => throw new NotImplementedException("SageSdoService writes");

    public bool PostStockAdjustment(string stockCode, decimal quantity, string reference, decimal? costPrice = null)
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
}
