namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a text watermark shows and how the text looks.
    /// </summary>
    public class PdfWatermarkTextParams
    {
        public string srcText;

        public string fontName;

        /// <summary>In points.</summary>
        public float fontSize;

        /// <summary>The colour as 0xAARRGGBB.</summary>
        public int TextColorARGB;

        /// <summary>Alignment of the lines of a text with several lines.</summary>
        public PdfHorizAlign textAlign;
    }
}
