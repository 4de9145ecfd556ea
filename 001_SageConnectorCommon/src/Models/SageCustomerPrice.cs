namespace SageConnector.Common.Models
{
    /// <summary>
    /// A price set for a customer (customer_prices).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageCustomerPrice
    {
    }
}
