namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Which page of which file a file watermark shows.
    /// </summary>
    public class PdfWatermarkFileParams
    {
        public string filePath;

        /// <summary>1-based.</summary>
        public int pageNumber = 1;
    }
}
