namespace SageConnector.Common.Models
{
    /// <summary>
    /// What became of one label job. No JSON attributes: SendPrintResultAsync copies each field
    /// into the print_result payload under its own key.
    /// </summary>
    public class PrintJobResult
    {
        public int StockItemId { get; set; }
        public bool Success { get; set; }

        /// <summary>
        /// The first bare 16 to 32 hex-character line the printer sent back, or null when there
        /// was none.
        /// </summary>
        public string? TidRead { get; set; }

        public string? Error { get; set; }

        /// <summary>
        /// A short code for the failure, for example "rfid_mismatch", "connect_timeout" or
        /// "queue_full". Null on success.
        /// </summary>
        public string? ErrorCode { get; set; }

        public string? JobId { get; set; }
        public int? LogId { get; set; }
        public int? SubIndex { get; set; }
        public int? SubCount { get; set; }

        public int LabelsPrinted { get; set; }

        /// <summary>
        /// Labels the printer spoiled, such as a tag whose readback did not match.
        /// </summary>
        public int LabelsVoided { get; set; }

        /// <summary>
        /// The printer's reply as read, or null when it sent nothing.
        /// </summary>
        public string? PrinterResponseRaw { get; set; }
    }
}
