namespace SageConnector.Common.Models
{
    /// <summary>
    /// One label waiting in a printer's queue. It lives only in memory, so it carries no JSON
    /// names; the print_label request it is built from has them.
    /// </summary>
    public class PrintJob
    {
        public int StockItemId { get; set; }

        /// <summary>
        /// The ZPL sent to the printer as it came. A label that asks for an RFID readback
        /// (^RFR or ^HV) is checked against Epc.
        /// </summary>
        public string Zpl { get; set; } = "";

        /// <summary>
        /// The EPC the tag should hold. Null or empty means a plain label with nothing to compare.
        /// </summary>
        public string? Epc { get; set; }

        public string? StockCode { get; set; }
        public string? LabelType { get; set; }
        public string? RequestedBy { get; set; }
        public string? JobId { get; set; }

        /// <summary>
        /// Batch position: jobs print in LogId, then SubIndex order, and a job without either
        /// sorts last.
        /// </summary>
        public int? LogId { get; set; }
        public int? SubIndex { get; set; }
        public int? SubCount { get; set; }

        /// <summary>
        /// Set when the job is made, so jobs of equal LogId and SubIndex print in the order they
        /// arrived.
        /// </summary>
        public DateTime EnqueuedAt { get; set; } = DateTime.UtcNow;
    }
}
