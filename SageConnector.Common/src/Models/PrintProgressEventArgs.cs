namespace SageConnector.Common.Models
{
    /// <summary>
    /// A job waiting on its printer: raised as soon as it waits, every 10 s while it waits, and
    /// once more when a job that waited is done. SendPrintProgressAsync copies each field into
    /// print_progress.
    /// </summary>
    public class PrintProgressEventArgs : EventArgs
    {
        public string? JobId { get; set; }
        public int? LogId { get; set; }
        public int? SubIndex { get; set; }
        public string? StockCode { get; set; }

        /// <summary>
        /// "waiting" while the job waits, and "printing" once a job that waited is through.
        /// </summary>
        public string State { get; set; } = "";

        /// <summary>
        /// Why it waits, for example "paper_out", "unreachable" or "buffer_full".
        /// </summary>
        public string Reason { get; set; } = "";

        /// <summary>
        /// True once the label has gone to the printer and the wait is for it to come out.
        /// </summary>
        public bool Sent { get; set; }

        public int FormatsInBuffer { get; set; }
        public int WaitingSeconds { get; set; }
    }
}
