namespace SageConnector.Common.Models
{
    /// <summary>
    /// A direct debit payment request (direct_debit_payment_requests).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageDirectDebitPaymentRequest
    {
    }
}
