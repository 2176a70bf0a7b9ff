/*
 * Tests the PDF library beneath the helper and the recipe commands. It covers which pages a
 * watermark range selects, the matrix that places a watermark box on upright and turned pages, and
 * file watermarks taken from a PDF page or an image. It also checks the format object the factory
 * returns for the PDF format id. Each test builds its input with TestPdf in a temporary folder
 * that the constructor creates and Dispose deletes with its contents. The class belongs to the
 * shared PDF collection, so its tests never run alongside the helper or recipe tests.
 */
using System;
using System.IO;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using PDFHandling;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// Rules of the PDF library under the helper and the commands: where watermarks go, which
    /// pages they go on, and what the format factory hands out for PDF.
    /// </summary>
    [Collection(PdfCollection.Name)]
    public sealed class CPdfLibraryTests : IDisposable
    {
        /// <summary>
        /// A new folder name for each test class instance. xUnit builds one instance per test, so
        /// tests never see each other's files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "cpdflibrary-" + Guid.NewGuid().ToString("N"));

        public CPdfLibraryTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // The recursive delete removes every file a test wrote. This is why each test closes
            // its PdfReader before returning.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PageRangesSelectClippedEvenOrOddPages()
        {
            // The range 1–9 on a 5-page document is clipped to 1–5, and the even pages of that are
            // 2 and 4.
            Assert.Equal(new[] { 2, 4 }, PdfWatermarkStamper.SelectPages(new PdfPageRange { startPage = 1, endPage = 9, pageSpec = PdfPageSpec.EvenPages }, 5));
            // With no end page, the range runs from 3 to the last page, 5, and the odd pages of
            // that are 3 and 5.
            Assert.Equal(new[] { 3, 5 }, PdfWatermarkStamper.SelectPages(new PdfPageRange { startPage = 3, pageSpec = PdfPageSpec.OddPages }, 5));
            // A default range selects every page, here 1 and 2 of 2.
            Assert.Equal(new[] { 1, 2 }, PdfWatermarkStamper.SelectPages(new PdfPageRange(), 2));
            // A range that starts past the end (page 4 of a 3-page document) yields an empty
            // selection, not an exception.
            Assert.Empty(PdfWatermarkStamper.SelectPages(new PdfPageRange { startPage = 4, endPage = 9 }, 3));

            string pdf = TestPdf.Create(folder);
            var outOfRange = new PdfTextWatermarkInformation(new PdfWatermarkTextParams { srcText = "X", fontSize = 10 },
                                                             new PdfAddWatermarkParams { targetRange = new PdfPageRange { startPage = 5 } });
            // The sample PDF has two pages, so a range starting at page 5 holds none of them.
            // AddWatermarks reports this through the result.
            IOutputArgs result = CPdfLibrary.AddWatermarks(pdf, new PdfWatermarkInformation[] { outOfRange });
            Assert.False(result.Success);
            Assert.Equal("The watermark page range holds no page of the document.", result.ErrorMessage);
        }

        [Fact]
        public void PlacementAlignsTheTurnedBoxInThePageAsShown()
        {
            string pdf = TestPdf.Create(folder);
            var reader = new PdfReader(pdf);
            try
            {
                // Page 1 is upright (612 x 792): 100 x 20 at the right edge, 10 pt in, 30 pt from the top.
                var topRight = new PdfAddWatermarkParams { horizAlign = PdfHorizAlign.Right, horizValue = 10, vertAlign = PdfVertAlign.Top, vertValue = 30 };
                // Right edge, 10 in: x = 612 - 10 - 100 = 502. Top, 30 down: y = 792 - 30 - 20 =
                // 742. With no rotation the first four entries are the identity.
                Assert.Equal(new[] { 1f, 0f, 0f, 1f, 502f, 742f }, Round(PdfWatermarkStamper.PlacementMatrix(100, 20, topRight, reader, 1)));

                // Turned by 90 degrees it is 20 x 100; half the scale gives 10 x 50. Percentages are of the page.
                var turned = new PdfAddWatermarkParams { horizAlign = PdfHorizAlign.Left, horizValue = 10, percentageVals = true, vertAlign = PdfVertAlign.Bottom, rotation = 90, scale = 0.5f };
                // At 90 degrees and scale 0.5 the matrix is (0, 0.5, -0.5, 0). The turned box then
                // spans x from -10 to 0. Ten percent of 612 is 61.2, and 10 more moves the box's
                // left edge onto that point. Bottom with value 0 keeps y at 0.
                float[] m = Round(PdfWatermarkStamper.PlacementMatrix(100, 20, turned, reader, 1));
                Assert.Equal(new[] { 0f, 0.5f, -0.5f, 0f }, m.Take(4));
                Assert.Equal(new[] { 61.2f + 10f, 0f }, m.Skip(4));

                // Page 2 (612 x 792) is shown turned by 90 degrees: shown (0, 0) is page (612, 0).
                var bottomLeft = new PdfAddWatermarkParams { horizAlign = PdfHorizAlign.Left, vertAlign = PdfVertAlign.Bottom };
                // Page 2's turn goes into the matrix (0, 1, -1, 0), and the translation (612, 0)
                // puts the shown bottom-left corner there.
                Assert.Equal(new[] { 0f, 1f, -1f, 0f, 612f, 0f }, Round(PdfWatermarkStamper.PlacementMatrix(100, 20, bottomLeft, reader, 2)));
            }
            finally
            {
                // Closed in finally so the file is released even when an assertion fails, before
                // Dispose deletes the folder.
                reader.Close();
            }
        }

        [Fact]
        public void FileWatermarksShowAPageOfAPdfOrAnImage()
        {
            string pdf = TestPdf.Create(folder);
            string stamp = TestPdf.Create(folder, "stamp.pdf");
            string image = Path.Combine(folder, "logo.png");
            // Writes the bytes decoded from this base64 text as the image used for the second file
            // watermark.
            File.WriteAllBytes(image, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
            // Both watermarks share these parameters: drawn under the page content (zOrderTop
            // false), on page 1 only.
            var under = new PdfAddWatermarkParams { zOrderTop = false, targetRange = new PdfPageRange { startPage = 1, endPage = 1 } };

            // Two file watermarks in one call: page 2 of the second sample PDF, and the image with
            // no page number set.
            IOutputArgs result = CPdfLibrary.AddWatermarks(pdf, new PdfWatermarkInformation[]
            {
                new PdfFileWatermarkInformation(new PdfWatermarkFileParams { filePath = stamp, pageNumber = 2 }, under),
                new PdfFileWatermarkInformation(new PdfWatermarkFileParams { filePath = image }, under)
            });

            Assert.True(result.Success, result.ErrorMessage);
            // PageText includes form XObject content, which is where the stamped page's text is
            // expected.
            string text = TestPdf.PageText(pdf, 1);
            Assert.Contains("(Page two)", text);
            // Expects the stamped content to be marked as /Artifact.
            Assert.Contains("/Artifact", text);

            // The stamp PDF has two pages, so asking for page 3 must fail with a message that
            // names it.
            IOutputArgs missing = CPdfLibrary.AddWatermarks(pdf, new PdfWatermarkInformation[]
            {
                new PdfFileWatermarkInformation(new PdfWatermarkFileParams { filePath = stamp, pageNumber = 3 }, under)
            });
            Assert.False(missing.Success);
            Assert.Contains("has no page 3", missing.ErrorMessage);
        }

        [Fact]
        public void FactoryHandsOutThePropertiesFormatForPdfButNoPdfExport()
        {
            // Looking up the PDF format id gives the document-properties format, which turns down
            // export to a .pdf file name.
            IFormat format = CoreToolkitFactory.Instance.GetFormat(FormatIds.PdfFileFormat);
            Assert.IsType<PdfDocumentPropertiesFormat>(format);
            Assert.False(format.CanHandleExportFile("out.pdf"));

            string pdf = TestPdf.Create(folder);
            var properties = (IDocumentPropertiesManipulator)format;
            // On an existing file the update returns true and the value reads back. A missing file
            // gives false rather than an exception.
            Assert.True(properties.AddOrUpdateProperty(pdf, new PdfProperty("Author", "QA")));
            Assert.Equal("QA", properties.GetProperties(pdf).Single(p => p.Name == "Author").Value);
            Assert.False(properties.AddOrUpdateProperty(Path.Combine(folder, "missing.pdf"), new PdfProperty("Author", "QA")));
        }

        private static float[] Round(float[] values)
        {
            // Rounds to three decimals so small float error from sines, cosines and percentages
            // still matches expected values such as 61.2 or 0.
            return values.Select(v => (float)Math.Round(v, 3)).ToArray();
        }
    }
}
