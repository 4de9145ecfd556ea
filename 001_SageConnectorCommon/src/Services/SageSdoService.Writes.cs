using System;
using System.Collections.Generic;
using System.Text;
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

    public string FixOrderNominalAndTax(int orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeCloseSalesOrder(int orderNumber, int invoiceNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeV34WritePaths()
        => throw new NotImplementedException("SageSdoService writes");

    public string RunFix(string fixName, Dictionary<string, string> args, bool apply)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestHeaderEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestPostedOrderCommentEdit()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestRecordLocking(string orderNumber)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestSalesOrderSerialComment()
        => throw new NotImplementedException("SageSdoService writes");

    /// <summary>A one-shot repair that --fix can run.</summary>
    public sealed record FixInfo(string Name, string Summary, string Usage);

    public static IReadOnlyList<FixInfo> AvailableFixes { get; } = Array.Empty<FixInfo>();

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

    /// <summary>
    /// The text a probe or test mode returns: a first line naming the probe and the company, one
    /// "OK step: ..." or "FAILED step: ..." line a step, and a last line with the outcome.
    /// </summary>
    private sealed class ProbeReport
    {
        private readonly StringBuilder _text = new();

        public ProbeReport(string probe, string? company) => _text.AppendLine($"{probe} on {company}");

        public int Passed { get; private set; }
        public int Failed { get; private set; }

        /// <summary>Runs one step: what it returns is reported as OK, what it throws as FAILED.</summary>
        public bool Step(string step, Func<string> run)
        {
            try
            {
                Ok(step, run());
                return true;
            }
            catch (Exception ex)
            {
                Fail(step, Reason(ex));
                return false;
            }
        }

        public void Ok(string step, string what)
        {
            Passed++;
            _text.AppendLine($"OK {step}: {what}");
        }

        public void Fail(string step, string reason)
        {
            Failed++;
            _text.AppendLine($"FAILED {step}: {reason}");
        }

        /// <summary>The report with its last line: the outcome given, else the count of steps.</summary>
        public string Finish(string? outcome = null)
        {
            _text.Append(outcome ?? (Failed == 0 ? $"PASSED: {Passed} step(s) OK" : $"FAILED: {Failed} of {Passed + Failed} step(s) failed"));
            return _text.ToString();
        }
    }

    /// <summary>A write's bool result as a probe step: the text given when it worked, else LastError thrown.</summary>
    private string Checked(bool ok, string what) => ok ? what : throw new InvalidOperationException(LastError);

    public string BenchLineEditProbe()
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeSalesOrderToLedger()
        => throw new NotImplementedException("SageSdoService writes");

    public string ProbeUpdateLedgers(string? bankId)
        => throw new NotImplementedException("SageSdoService writes");

    public string TestAllV34Writes()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestSalesOrderLineAppend()
        => throw new NotImplementedException("SageSdoService writes");

    public string TestV34WritePaths()
        => throw new NotImplementedException("SageSdoService writes");

    public string VerifyForeignOnCreate()
        => throw new NotImplementedException("SageSdoService writes");

    public string VerifyForeignOnUpdate()
        => throw new NotImplementedException("SageSdoService writes");
}
