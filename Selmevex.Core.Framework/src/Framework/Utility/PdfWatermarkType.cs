namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// What a watermark shows: a text, or a page of another file.
    /// </summary>
    public enum PdfWatermarkType
    {
        Text,
        File
    }
}
