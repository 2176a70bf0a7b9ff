namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Names with a fixed meaning in lists of file names.
    /// </summary>
    public static class ReservedWords
    {
        /// <summary>
        /// Stands in a PDF's list of embedded files for the 3D content with its template pages,
        /// placed where the user ordered that section.
        /// </summary>
        public const string Pdf3DAndTemplateContentFile = "<3D & Template>";
    }
}
