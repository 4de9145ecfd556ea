namespace SageConnector.Common.Services;

/// <summary>
/// The outcome of allocating a credit against an invoice, what it moved and what
/// remains outstanding on each side.
/// </summary>
public sealed record CreditAllocationResult(
    string Outcome,
    decimal Allocated,
    decimal CreditOutstanding,
    decimal InvoiceOutstanding,
    string Report);
