// Stand-in for ceTe.DynamicPDF.Merger.PdfDocument of the commercial PDF library: an existing PDF
// opened for merging. Reads the file with iTextSharp.LGPLv2.Core.
using System.IO;
using iTextSharp.text.pdf;

namespace ceTe.DynamicPDF.Merger
{
    /// <summary>
    /// An existing PDF file, read when it is opened.
    /// </summary>
    public class PdfDocument
    {
        public PdfDocument(string filePath)
        {
            Reader = new PdfReader(File.ReadAllBytes(filePath));
        }

        internal PdfReader Reader { get; }
    }
}
