namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Which pages of a page range a watermark goes on.
    /// </summary>
    public enum PdfPageSpec
    {
        AllPages,
        EvenPages,
        OddPages
    }
}
