namespace SageConnector.Common.Models
{
    /// <summary>
    /// What became of a print_document job. No JSON attributes: SendPrintDocumentResultAsync
    /// copies each field into the payload under its own key.
    /// </summary>
    public class PrintDocumentResult
    {
        public string? JobId { get; set; }
        public string? PrintRef { get; set; }

        /// <summary>
        /// The job's end state, for example "failed".
        /// </summary>
        public string Status { get; set; } = "";

        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
        public string? PrinterResponse { get; set; }
        public long BytesSent { get; set; }
        public int PartCount { get; set; }
        public int PartsSpooled { get; set; }
    }
}
