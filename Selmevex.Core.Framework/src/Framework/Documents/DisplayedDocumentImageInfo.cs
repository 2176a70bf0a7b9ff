namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A page image of an imported document as the workstation shows it. The image is kept as an
    /// object so this assembly does not depend on a user interface library.
    /// </summary>
    public class DisplayedDocumentImageInfo
    {
        public DisplayedDocumentImageInfo(object imageSource, bool isTruncated)
        {
            ImageSource = imageSource;
            IsTruncated = isTruncated;
        }

        public object ImageSource { get; }

        /// <summary>
        /// True when the document has more pages than were imported.
        /// </summary>
        public bool IsTruncated { get; }
    }
}
