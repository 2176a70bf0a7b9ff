using System;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// One comment (markup annotation) of a PDF.
    /// </summary>
    public class PdfComment
    {
        /// <summary>The author (the annotation's title).</summary>
        public string Author { get; set; }

        /// <summary>The annotation subtype, e.g. "Text", "Highlight" or "FreeText".</summary>
        public string Type { get; set; }

        /// <summary>1-based.</summary>
        public int PageNumber { get; set; }

        /// <summary>When the comment was last changed; null when the PDF does not say.</summary>
        public DateTime? Date { get; set; }

        public string Content { get; set; }
    }
}
