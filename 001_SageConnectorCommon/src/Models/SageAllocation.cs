namespace SageConnector.Common.Models
{
    /// <summary>
    /// One allocation, the read counterpart of PostAllocation (sage_allocations).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageAllocation
    {
    }
}
