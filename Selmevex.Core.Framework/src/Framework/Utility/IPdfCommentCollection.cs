using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// The comments read from a PDF, in page order.
    /// </summary>
    public interface IPdfCommentCollection
    {
        int Count { get; }

        IEnumerable<PdfComment> GetComments();
    }
}
