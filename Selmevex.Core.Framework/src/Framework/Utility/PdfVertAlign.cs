namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Vertical placement of a watermark on the page.
    /// </summary>
    public enum PdfVertAlign
    {
        Top,
        Center,
        Bottom
    }
}
