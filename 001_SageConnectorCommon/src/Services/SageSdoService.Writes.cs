using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SageConnector.Common.Models;

namespace SageConnector.Common.Services;

// The probes and one-shot fixes of the service's command-line modes, and the nested types the
// write side shares.
public partial class SageSdoService
{
    public string BackfillInvoiceNames(List<int> invoiceNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public string BackfillSalesOrderNames(List<int> orderNumbers)
        => throw new NotImplementedException("SageSdoService writes");

    public string BenchLineEditProbe()
        => throw new NotImplementedException("SageSdoService writes");

    public string FixOrderNominalAndTax(int orderNumber)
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

    public string VerifyForeignOnCreate()
        => throw new NotImplementedException("SageSdoService writes");

    public string VerifyForeignOnUpdate()
        => throw new NotImplementedException("SageSdoService writes");

    /// <summary>
    /// Collects the line-discount mismatches that the writes inside it meet, for the reply.
    /// </summary>
    public sealed class LineDiscountScope : IDisposable
    {
        private readonly SageSdoService _owner;

        internal LineDiscountScope(SageSdoService owner) => _owner = owner;

        public List<Dictionary<string, object?>>? Mismatches { get; internal set; }

        public void Dispose()
        {
            if (ReferenceEquals(_owner._discountScope, this))
                _owner._discountScope = null;
        }
    }

    /// <summary>A one-shot repair that --fix can run.</summary>
    public sealed record FixInfo(string Name, string Summary, string Usage);

    public static IReadOnlyList<FixInfo> AvailableFixes { get; } = Array.Empty<FixInfo>();
}
