namespace SageConnector.Common.Models
{
    /// <summary>
    /// A card payment taken through the payment gateway (protx_payments).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageProtxPayment
    {
    }
}
