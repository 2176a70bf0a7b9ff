/*
 * Builds the sample PDF every PDF test starts from, and reads saved files back into values a test
 * can compare: attachment names, page content as text and annotation subtypes. Create writes the
 * document with PdfWriter, then reopens it with a PdfStamper to set a field value. Each reader
 * opens the file with PdfReader and closes it in a finally block, so no handle is left open when a
 * test folder is deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Makes the PDFs the tests work on and reads back what the code wrote into them.
    /// </summary>
    internal static class TestPdf
    {
        /// <summary>
        /// A two-page PDF with two form fields, two attached files ("one.txt", "two.txt"), a note
        /// comment on page 1, a highlight comment and a link on page 2. The second page is turned
        /// by 90 degrees.
        /// </summary>
        public static string Create(string folder, string name = "sample.pdf")
        {
            // FileMode.Create overwrites a file of the same name, so a second PDF in one folder
            // needs a different name.
            string path = Path.Combine(folder, name);
            var document = new Document(PageSize.Letter);
            using (var stream = new FileStream(path, FileMode.Create))
            {
                PdfWriter writer = PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Page one"));

                // A multiline field, which later receives a value with a line break.
                var nameField = new TextField(writer, new Rectangle(100, 600, 300, 640), "Name") { Text = "Jane", Options = BaseField.MULTILINE };
                writer.AddAnnotation(nameField.GetTextField());
                // The name has a comma and the value a double quote, so both CSV columns need
                // escaping.
                var partField = new TextField(writer, new Rectangle(100, 540, 300, 560), "Part, No") { Text = "A\"1" };
                writer.AddAnnotation(partField.GetTextField());

                PdfAnnotation note = PdfAnnotation.CreateText(writer, new Rectangle(50, 700, 70, 720), "Ann", "Check, this", false, "Comment");
                // The modification date that the comments CSV prints for this note.
                note.Put(PdfName.M, new PdfDate(new DateTime(2024, 3, 1, 10, 30, 0)));
                writer.AddAnnotation(note);

                // Two document-level embedded files. The attachment tests expect these exact names
                // and contents.
                writer.AddFileAttachment("one.txt", Encoding.UTF8.GetBytes("first attachment"), "one.txt", "one.txt");
                writer.AddFileAttachment("two.txt", Encoding.UTF8.GetBytes("second attachment"), "two.txt", "two.txt");

                // The rotated Letter size applies from the next page on, which makes page 2 the
                // turned one.
                document.SetPageSize(PageSize.Letter.Rotate());
                document.NewPage();
                document.Add(new Paragraph("Page two"));
                writer.AddAnnotation(PdfAnnotation.CreateMarkup(writer, new Rectangle(50, 500, 150, 520), "Important", PdfAnnotation.MARKUP_HIGHLIGHT,
                                                                new[] { 50f, 520f, 150f, 520f, 50f, 500f, 150f, 500f }));
                // Gives page 2 a link annotation beside the highlight.
                writer.AddAnnotation(new PdfAnnotation(writer, 200, 200, 300, 220, new PdfAction("http://127.0.0.1/")));
                document.Close();
            }

            // A value with a lone carriage return, as some form tools store line breaks.
            var reader = new PdfReader(File.ReadAllBytes(path));
            using (var output = new FileStream(path, FileMode.Create))
            {
                var stamper = new PdfStamper(reader, output);
                stamper.AcroFields.SetField("Name", "Jane\rDoe");
                // Closing the stamper writes the updated PDF. The reader is closed only after
                // that.
                stamper.Close();
            }
            reader.Close();
            return path;
        }

        /// <summary>
        /// The names of the files attached to the document.
        /// </summary>
        public static List<string> AttachmentNames(string path)
        {
            var reader = new PdfReader(path);
            try
            {
                PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
                // Attachments sit in the catalog's Names dictionary under EmbeddedFiles. If either
                // is missing, the result is an empty list.
                PdfDictionary tree = names?.GetAsDict(new PdfName("EmbeddedFiles"));
                // Sorted so tests can compare against a fixed list.
                return tree == null ? new List<string>() : PdfNameTree.ReadTree(tree).Keys.OrderBy(key => key).ToList();
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// The page's content with the content of the form XObjects it draws, as text.
        /// </summary>
        public static string PageText(string path, int page)
        {
            var reader = new PdfReader(path);
            try
            {
                // ISO-8859-1 maps each byte to one char, so operators and literal strings come
                // through unchanged.
                var text = new StringBuilder(Encoding.GetEncoding("ISO-8859-1").GetString(reader.GetPageContent(page)));
                // Text drawn inside form XObjects is not in the page's content stream, so those
                // streams are appended as well.
                AppendXObjects(reader.GetPageN(page).GetAsDict(PdfName.Resources), text, 0);
                return text.ToString();
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// The subtypes of the page's annotations.
        /// </summary>
        public static List<string> AnnotationTypes(string path, int page)
        {
            var reader = new PdfReader(path);
            try
            {
                PdfArray annotations = reader.GetPageN(page).GetAsArray(PdfName.Annots);
                var types = new List<string>();
                // A page with no Annots array gives an empty list.
                for (int i = 0; annotations != null && i < annotations.Size; i++)
                {
                    // DecodeName drops the leading slash, giving "Widget" rather than "/Widget".
                    types.Add(PdfName.DecodeName(((PdfDictionary)annotations.GetDirectObject(i)).GetAsName(PdfName.Subtype).ToString()));
                }
                return types;
            }
            finally
            {
                reader.Close();
            }
        }

        private static void AppendXObjects(PdfDictionary resources, StringBuilder text, int depth)
        {
            PdfDictionary xObjects = resources?.GetAsDict(PdfName.Xobject);
            // Stops below nesting depth three. This also ends recursion for XObjects that refer
            // back to themselves.
            if (xObjects == null || depth > 3)
            {
                return;
            }
            foreach (PdfName name in xObjects.Keys)
            {
                // Any stream XObject, an image included, has its raw bytes appended.
                if (PdfReader.GetPdfObject(xObjects.Get(name)) is PrStream stream)
                {
                    text.Append('\n').Append(Encoding.GetEncoding("ISO-8859-1").GetString(PdfReader.GetStreamBytes(stream)));
                    AppendXObjects(stream.GetAsDict(PdfName.Resources), text, depth + 1);
                }
            }
        }
    }
}
