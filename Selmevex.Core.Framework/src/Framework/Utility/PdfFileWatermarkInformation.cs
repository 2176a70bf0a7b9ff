namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A watermark that shows a page of another file.
    /// </summary>
    public class PdfFileWatermarkInformation : PdfWatermarkInformation
    {
        public PdfFileWatermarkInformation(PdfWatermarkFileParams fileParams, PdfAddWatermarkParams watermarkParams)
            : base(PdfWatermarkType.File, watermarkParams)
        {
            FileParams = fileParams;
        }

        public PdfWatermarkFileParams FileParams { get; }
    }
}
