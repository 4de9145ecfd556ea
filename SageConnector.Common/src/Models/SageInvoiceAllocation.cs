namespace SageConnector.Common.Models
{
    /// <summary>
    /// An allocation against an invoice (invoice_allocations): a credit note's amount put against
    /// an invoice. The same allocation (usage) row as SageAllocation; only the credit-note (TYPE SC)
    /// rows are read into it.
    /// </summary>
    public class SageInvoiceAllocation : SageAllocation
    {
    }
}
