using System.Collections.Generic;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Reads and writes the document properties (name and value pairs) of a file, such as the
    /// information dictionary of a PDF.
    /// </summary>
    public interface IDocumentPropertiesManipulator
    {
        List<PdfProperty> GetProperties(string fileName);

        /// <summary>
        /// Sets the property, adding it when the file does not have it yet; false on failure.
        /// </summary>
        bool AddOrUpdateProperty(string fileName, PdfProperty property);
    }
}
