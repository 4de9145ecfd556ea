namespace SageConnector.Common.Models
{
    /// <summary>
    /// A printer queue starting or finishing work, for the dashboard's printing indicator. The
    /// stock code and requester are set only when a job starts.
    /// </summary>
    public class PrintingStatusEventArgs : EventArgs
    {
        public bool Printing { get; set; }
        public int QueueDepth { get; set; }
        public string? StockCode { get; set; }
        public string? RequestedBy { get; set; }
    }
}
