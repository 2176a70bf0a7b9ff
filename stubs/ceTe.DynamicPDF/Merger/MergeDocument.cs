// Stand-in for ceTe.DynamicPDF.Merger.MergeDocument of the commercial PDF library: a document made
// from an existing PDF. Only its form is used; it is read through iTextSharp.LGPLv2.Core.
using ceTe.DynamicPDF.Forms;

namespace ceTe.DynamicPDF.Merger
{
    /// <summary>
    /// A document built from the pages and form of an existing PDF.
    /// </summary>
    public class MergeDocument
    {
        public MergeDocument(PdfDocument document)
        {
            Form = new Form(document.Reader);
        }

        /// <summary>
        /// The interactive form (AcroForm) of the PDF; without fields when it has none.
        /// </summary>
        public Form Form { get; }
    }
}
