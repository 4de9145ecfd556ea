using System;
using System.Collections.Generic;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The audit ledgers of ISageService: table and band fingerprints, the banded audit reads and
// the growing ledgers read since a date, from the company data over the ODBC DSN.
public partial class SageSdoService
{
    public (int count, int signature, string maxVersion) GetTableFingerprint(string table, string deletedFilter)
        => throw new NotImplementedException("SageSdoService reads");

    public (int count, string signature) GetBandFingerprint(string table, string deletedFilter, int lo, int hi)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAuditVat> GetAuditVat(int? bandLo, int? bandHi)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageStockTran> GetStockTrans(int? bandLo, int? bandHi)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAuditJournal> GetAuditJournals(int? bandLo, int? bandHi)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAuditVat> GetAuditVat()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAuditJournal> GetAuditJournals()
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageVatAudit> GetVatAudit(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");

    public List<SageAllocation> GetSageAllocations(DateTime? modifiedSince = null)
        => throw new NotImplementedException("SageSdoService reads");
}
