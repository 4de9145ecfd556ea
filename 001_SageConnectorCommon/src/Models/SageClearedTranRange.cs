namespace SageConnector.Common.Models
{
    /// <summary>
    /// A range of transactions removed by a clear (cleared_tran_ranges).
    /// Nothing reads a field of it yet, so it has none.
    /// </summary>
    public class SageClearedTranRange
    {
    }
}
