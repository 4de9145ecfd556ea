namespace SageConnector.Common.Models
{
    /// <summary>
    /// An allocation against an invoice (invoice_allocations).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageInvoiceAllocation
    {
    }
}
