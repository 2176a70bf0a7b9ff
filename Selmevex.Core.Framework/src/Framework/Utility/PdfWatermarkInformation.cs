namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One watermark of a watermark step: its kind and placement. The kind decides the class,
    /// <see cref="PdfTextWatermarkInformation"/> or <see cref="PdfFileWatermarkInformation"/>.
    /// </summary>
    public abstract class PdfWatermarkInformation
    {
        protected PdfWatermarkInformation(PdfWatermarkType type, PdfAddWatermarkParams watermarkParams)
        {
            Type = type;
            Params = watermarkParams;
        }

        public PdfWatermarkType Type { get; }

        public PdfAddWatermarkParams Params { get; }
    }
}
