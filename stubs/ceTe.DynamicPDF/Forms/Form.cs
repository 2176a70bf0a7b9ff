// Stand-in for the form of a document of the commercial PDF library (ceTe.DynamicPDF): the
// AcroForm fields, read through iTextSharp.LGPLv2.Core.
using System.Collections.Generic;
using iTextSharp.text.pdf;

namespace ceTe.DynamicPDF.Forms
{
    /// <summary>
    /// The interactive form of a PDF.
    /// </summary>
    public class Form
    {
        internal Form(PdfReader reader)
        {
            var fields = new List<FormField>();
            AcroFields acroFields = reader.AcroFields;
            foreach (string name in acroFields.Fields.Keys)
            {
                fields.Add(new FormField(name, acroFields.GetField(name)));
            }
            Fields = fields.AsReadOnly();
        }

        /// <summary>
        /// The terminal fields, by their fully qualified names, in the order of the form.
        /// </summary>
        public IReadOnlyList<FormField> Fields { get; }
    }
}
