namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The pages a watermark goes on: from startPage to endPage (1-based, inclusive), all of them
    /// or only the even or odd ones. Unset parts are null.
    /// </summary>
    public class PdfPageRange
    {
        public int? startPage;

        public int? endPage;

        public PdfPageSpec? pageSpec;
    }
}
