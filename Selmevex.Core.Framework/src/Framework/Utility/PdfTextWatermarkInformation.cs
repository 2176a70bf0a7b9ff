/*
 * Pairs a text watermark's text settings with the shared placement settings. The base constructor
 * fixes the kind as Text, which the JSON mapper uses to rebuild this class.
 */
namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A watermark that shows a text.
    /// </summary>
    public class PdfTextWatermarkInformation : PdfWatermarkInformation
    {
        public PdfTextWatermarkInformation(PdfWatermarkTextParams textParams, PdfAddWatermarkParams watermarkParams)
            : base(PdfWatermarkType.Text, watermarkParams)
        {
            TextParams = textParams;
        }

        public PdfWatermarkTextParams TextParams { get; }
    }
}
