/*
 * Wraps the list that CPdfLibrary.GetComments fills, giving its count and a read-only view. The
 * list is held, not copied, so comments added later still show.
 */
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

namespace PDFHandling
{
    /// <summary>
    /// The comments read from a PDF by CPdfLibrary.GetComments.
    /// </summary>
    public class PdfCommentCollection : IPdfCommentCollection
    {
        private readonly List<PdfComment> comments;

        public PdfCommentCollection(List<PdfComment> comments)
        {
            this.comments = comments;
        }

        public int Count => comments.Count;

        public IEnumerable<PdfComment> GetComments()
        {
            // Callers get a read-only wrapper, so they cannot change the list through it.
            return comments.AsReadOnly();
        }
    }
}
