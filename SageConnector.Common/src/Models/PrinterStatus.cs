using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace SageConnector.Common.Models
{
    /// <summary>
    /// A label printer's state as read from ~HI, ~HS and the SGD getvars. It is sent whole as the
    /// status of printer_status and label_printer_status, so its keys are camel-case like the rest
    /// of those payloads. Flags and counts the printer did not report stay false or 0.
    /// </summary>
    public class PrinterStatus
    {
        [JsonProperty("queriedAt")]
        [JsonPropertyName("queriedAt")]
        public DateTime QueriedAt { get; set; }

        [JsonProperty("online")]
        [JsonPropertyName("online")]
        public bool Online { get; set; }

        /// <summary>
        /// True when another command held the printer's one session, so no reading was taken.
        /// </summary>
        [JsonProperty("busy")]
        [JsonPropertyName("busy")]
        public bool Busy { get; set; }

        [JsonProperty("errorMessage")]
        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }

        [JsonProperty("modelName")]
        [JsonPropertyName("modelName")]
        public string? ModelName { get; set; }

        [JsonProperty("firmware")]
        [JsonPropertyName("firmware")]
        public string? Firmware { get; set; }

        /// <summary>
        /// Printhead resolution in dots per inch. 0 when the printer did not say.
        /// </summary>
        [JsonProperty("dpi")]
        [JsonPropertyName("dpi")]
        public int Dpi { get; set; }

        [JsonProperty("labelWidthDots")]
        [JsonPropertyName("labelWidthDots")]
        public int LabelWidthDots { get; set; }

        [JsonProperty("labelHeightDots")]
        [JsonPropertyName("labelHeightDots")]
        public int LabelHeightDots { get; set; }

        /// <summary>
        /// Worked out from the dots and the resolution, to one decimal place: 812 dots at 203 dpi
        /// is 101.6 mm. 0 while either is unknown.
        /// </summary>
        [JsonProperty("labelWidthMm")]
        [JsonPropertyName("labelWidthMm")]
        public double LabelWidthMm => DotsToMm(LabelWidthDots);

        [JsonProperty("labelHeightMm")]
        [JsonPropertyName("labelHeightMm")]
        public double LabelHeightMm => DotsToMm(LabelHeightDots);

        [JsonProperty("mediaType")]
        [JsonPropertyName("mediaType")]
        public string? MediaType { get; set; }

        [JsonProperty("paperOut")]
        [JsonPropertyName("paperOut")]
        public bool PaperOut { get; set; }

        [JsonProperty("paused")]
        [JsonPropertyName("paused")]
        public bool Paused { get; set; }

        [JsonProperty("headOpen")]
        [JsonPropertyName("headOpen")]
        public bool HeadOpen { get; set; }

        [JsonProperty("ribbonOut")]
        [JsonPropertyName("ribbonOut")]
        public bool RibbonOut { get; set; }

        [JsonProperty("formatsInBuffer")]
        [JsonPropertyName("formatsInBuffer")]
        public int FormatsInBuffer { get; set; }

        [JsonProperty("bufferFull")]
        [JsonPropertyName("bufferFull")]
        public bool BufferFull { get; set; }

        [JsonProperty("partialFormat")]
        [JsonPropertyName("partialFormat")]
        public bool PartialFormat { get; set; }

        [JsonProperty("labelsRemaining")]
        [JsonPropertyName("labelsRemaining")]
        public int LabelsRemaining { get; set; }

        private double DotsToMm(int dots) =>
            dots > 0 && Dpi > 0 ? Math.Round(dots * 25.4 / Dpi, 1) : 0;
    }
}
