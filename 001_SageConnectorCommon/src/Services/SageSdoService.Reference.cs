using System;
using System.Collections.Generic;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The reference and enquiry tables of ISageService, from the company data over the ODBC DSN.
public partial class SageSdoService
{
    public List<SageTaxCode> GetTaxCodes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCurrency> GetCurrencies()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageDepartment> GetDepartments()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCountryCode> GetCountryCodes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageChartList> GetChartLists()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageChartTitle> GetChartTitles()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageChartCategory> GetChartCategories()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageProject> GetProjects()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageProjectCostCode> GetProjectCostCodes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageFixedAsset> GetFixedAssets()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageFixedAssetCat> GetFixedAssetCats()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatReturn> GetVatReturns()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatDetail> GetVatDetails()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatSummary> GetVatSummaries()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageIntrastat> GetIntrastat()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCisSubcontractorReturn> GetCisSubcontractorReturns()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAuditHistoryHeader> GetAuditHistoryHeaders()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageSupplierPaymentInfo> GetSupplierPaymentInfos()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageContactHistory> GetContactHistories()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageContactHistoryOutcome> GetContactHistoryOutcomes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageContactHistoryType> GetContactHistoryTypes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageContactHistoryMajorType> GetContactHistoryMajorTypes()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageEcsalesFill> GetEcsalesFills()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageEcsalesSplit> GetEcsalesSplits()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatReturnReceipt> GetVatReturnReceipts()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageRtdSummary> GetRtdSummaries()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCompanyRow> GetSageCompanies()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SagePriceRow> GetSagePrices()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageBankStatement> GetBankStatements()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageBankStatementLine> GetBankStatementLines()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageCompanyDelAddr> GetCompanyDelAddrs()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageUpdateLedger> GetUpdateLedgers()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatRevChargeHeader> GetVatRevChargeHeaders()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatRevChargeDetail> GetVatRevChargeDetails()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatRevChargeReturn> GetVatRevChargeReturns()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageDirectDebitPaymentRequest> GetDirectDebitPaymentRequests()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageClearAuditTrailEvent> GetClearAuditTrailEvents()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageClearedTranRange> GetClearedTranRanges()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageFund> GetFunds()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageBank> GetSageBanks()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageSofaCategory> GetSofaCategories()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageStockCategory> GetSageStockCategories()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageProtxPayment> GetProtxPayments()
        => throw new NotImplementedException("SageSdoService reads");

    public Dictionary<string, string> GetControlAccounts()
        => throw new NotImplementedException("SageSdoService reads");

    public List<Dictionary<string, object?>> GetLockDate()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageFinancialPeriod> GetFinancialPeriods()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatLedgerRecord> GetVatLedgerRecords()
        => throw new NotImplementedException("SageSdoService reads");

    public LedgerState GetLedgerState(bool forceRefresh = false)
        => throw new NotImplementedException("SageSdoService reads");
}
