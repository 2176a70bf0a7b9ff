namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Horizontal placement of a watermark on the page, or of text within a text watermark.
    /// </summary>
    public enum PdfHorizAlign
    {
        Left,
        Center,
        Right
    }
}
