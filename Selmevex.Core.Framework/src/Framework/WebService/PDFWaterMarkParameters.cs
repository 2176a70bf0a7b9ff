using System;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A request to put a text watermark on a PDF: the text, its placement, and the run's id,
    /// metadata and priority.
    /// </summary>
    public class PDFWaterMarkParameters
    {
        public string PdfFileLocation { get; set; }

        public PdfWatermarkTextParams PdfWatermarkTextParams { get; set; }

        public PdfAddWatermarkParams PdfAddWatermarkParams { get; set; }

        public Guid RunId { get; set; }

        public string RunMetaData { get; set; }

        public string RunPriority { get; set; }
    }
}
