using System.Collections.Generic;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace PDFHandling
{
    /// <summary>
    /// The PDF format as the factory hands it out for FormatIds.PdfFileFormat: it reads and
    /// writes the document properties (information dictionary) of PDF files. Reading a PDF as a
    /// CAD document and exporting to PDF are not part of it, so it claims no file extension and is
    /// no ICadFileFormat.
    /// </summary>
    public class PdfDocumentPropertiesFormat : CoreFormat, IDocumentPropertiesManipulator
    {
        public override FormatId Id => FormatIds.PdfFileFormat;

        public override string GetPopularName()
        {
            return "PDF";
        }

        public List<PdfProperty> GetProperties(string fileName)
        {
            return CPdfLibrary.GetDocumentProperties(fileName);
        }

        public bool AddOrUpdateProperty(string fileName, PdfProperty property)
        {
            return property != null && CPdfLibrary.SetDocumentProperty(fileName, property.Name, property.Value).Success;
        }
    }
}
