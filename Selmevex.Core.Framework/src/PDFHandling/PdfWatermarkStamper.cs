using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Selmevex.Core.Framework.Utility;

namespace PDFHandling
{
    /// <summary>
    /// Draws watermarks on the pages of a PDF and takes them out again. Each watermark is a form
    /// XObject. One shown on screen and in print, at a place relative to the page, goes into the
    /// page content (over or under it) as an /Artifact /Watermark marked-content section; one that
    /// is printed at a fixed size, or shown only on screen or only in print, becomes a watermark
    /// annotation, whose flags say where it shows. Sections and annotations carry the key
    /// /SelmevexWatermark, by which <see cref="Remove"/> finds them (and the XObjects the sections
    /// draw) and nothing else.
    /// </summary>
    public static class PdfWatermarkStamper
    {
        private static readonly PdfName MarkerKey = new PdfName("SelmevexWatermark");

        private static readonly PdfName WatermarkName = new PdfName("Watermark");

        private static readonly PdfName ArtifactName = new PdfName("Artifact");

        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };

        /// <summary>
        /// Draws the watermarks. Files that file watermarks read are added to sources and must stay
        /// open until the stamper is closed.
        /// </summary>
        public static void Add(PdfReader reader, PdfStamper stamper, PdfWatermarkInformation[] watermarks, List<PdfReader> sources)
        {
            // Placement is worked out in the page as it is shown, and turned into page space here.
            stamper.RotateContents = false;
            foreach (PdfWatermarkInformation watermark in watermarks)
            {
                PdfAddWatermarkParams placement = watermark.Params;
                List<int> pages = SelectPages(placement.targetRange, reader.NumberOfPages);
                if (pages.Count == 0)
                {
                    throw new InvalidOperationException("The watermark page range holds no page of the document.");
                }

                PdfTemplate content = CreateContent(watermark, stamper, sources, ShownBox(reader, pages[0]));
                bool asAnnotation = placement.fixedPrint || !placement.showOnPrint || !placement.showOnScreen;
                foreach (int page in pages)
                {
                    float[] matrix = PlacementMatrix(content.Width, content.Height, placement, reader, page);
                    if (asAnnotation)
                    {
                        stamper.AddAnnotation(CreateAnnotation(stamper.Writer, content, placement, matrix), page);
                    }
                    else
                    {
                        PdfContentByte canvas = placement.zOrderTop ? stamper.GetOverContent(page) : stamper.GetUnderContent(page);
                        var properties = new PdfDictionary();
                        properties.Put(new PdfName("Type"), new PdfName("Pagination"));
                        properties.Put(PdfName.Subtype, WatermarkName);
                        properties.Put(MarkerKey, PdfBoolean.Pdftrue);
                        canvas.BeginMarkedContentSequence(ArtifactName, properties, true);
                        canvas.AddTemplate(content, matrix[0], matrix[1], matrix[2], matrix[3], matrix[4], matrix[5]);
                        canvas.EndMarkedContentSequence();
                    }
                }
            }
        }

        /// <summary>
        /// Takes out the marked content sections and annotations that <see cref="Add"/> made, and
        /// the XObjects those sections drew; the rest of each page stays as it was.
        /// </summary>
        public static void Remove(PdfReader reader)
        {
            byte[] marker = Encoding.ASCII.GetBytes(MarkerKey.ToString());
            for (int page = 1; page <= reader.NumberOfPages; page++)
            {
                PdfDictionary pageDictionary = reader.GetPageN(page);

                PdfArray annotations = pageDictionary.GetAsArray(PdfName.Annots);
                if (annotations != null)
                {
                    for (int i = annotations.Size - 1; i >= 0; i--)
                    {
                        if (annotations.GetDirectObject(i) is PdfDictionary annotation && annotation.Contains(MarkerKey))
                        {
                            annotations.Remove(i);
                        }
                    }
                }

                var drawnXObjects = new HashSet<PdfName>();
                foreach (PrStream stream in ContentStreams(pageDictionary))
                {
                    byte[] data = PdfReader.GetStreamBytes(stream);
                    if (IndexOf(data, marker) >= 0)
                    {
                        stream.SetData(RemoveMarkedSections(data, drawnXObjects));
                    }
                }

                PdfDictionary resources = pageDictionary.GetAsDict(PdfName.Resources);
                PdfDictionary xObjects = resources?.GetAsDict(PdfName.Xobject);
                if (xObjects != null)
                {
                    foreach (PdfName name in drawnXObjects)
                    {
                        xObjects.Remove(name);
                    }
                }
            }
        }

        /// <summary>
        /// The page numbers of a range, in order: from its start to its end page (the first and
        /// last page when unset, clipped to the document), all, even or odd ones.
        /// </summary>
        public static List<int> SelectPages(PdfPageRange range, int pageCount)
        {
            int first = Math.Max(1, range.startPage ?? 1);
            int last = Math.Min(pageCount, range.endPage ?? pageCount);
            PdfPageSpec spec = range.pageSpec ?? PdfPageSpec.AllPages;
            var pages = new List<int>();
            for (int page = first; page <= last; page++)
            {
                if (spec == PdfPageSpec.AllPages
                    || (spec == PdfPageSpec.EvenPages && page % 2 == 0)
                    || (spec == PdfPageSpec.OddPages && page % 2 == 1))
                {
                    pages.Add(page);
                }
            }
            return pages;
        }

        /// <summary>
        /// What the watermark shows, at its natural size, with its opacity.
        /// </summary>
        private static PdfTemplate CreateContent(PdfWatermarkInformation watermark, PdfStamper stamper, List<PdfReader> sources, Rectangle shownBox)
        {
            switch (watermark.Type)
            {
                case PdfWatermarkType.Text:
                    return CreateTextContent(((PdfTextWatermarkInformation)watermark).TextParams, watermark.Params.opacity, stamper.Writer, shownBox);
                case PdfWatermarkType.File:
                    return CreateFileContent(((PdfFileWatermarkInformation)watermark).FileParams, watermark.Params.opacity, stamper, sources);
                default:
                    throw new InvalidOperationException("Unknown watermark type: " + watermark.Type);
            }
        }

        /// <summary>
        /// The text, one line per line break, in its font, size and colour. A size of 0 or less
        /// makes the longest line half as wide as the page.
        /// </summary>
        private static PdfTemplate CreateTextContent(PdfWatermarkTextParams text, float opacity, PdfWriter writer, Rectangle shownBox)
        {
            BaseFont font = PdfWatermarkFonts.Resolve(text.fontName);
            string[] lines = text.srcText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            float size = text.fontSize;
            if (size <= 0)
            {
                float unitWidth = lines.Max(line => font.GetWidthPoint(line, 1f));
                size = unitWidth > 0 ? shownBox.Width / 2 / unitWidth : 12f;
            }

            float ascent = font.GetFontDescriptor(BaseFont.ASCENT, size);
            float descent = font.GetFontDescriptor(BaseFont.DESCENT, size);
            float lineHeight = ascent - descent > 0 ? ascent - descent : size;
            float width = Math.Max(1f, lines.Max(line => font.GetWidthPoint(line, size)));
            float height = lines.Length * lineHeight;

            PdfTemplate template = PdfTemplate.CreateTemplate(writer, width, height);
            int argb = text.TextColorARGB;
            int alpha = (argb >> 24) & 0xFF;
            // A colour given without alpha (0xRRGGBB) is taken as opaque.
            SetOpacity(template, opacity * (alpha == 0 ? 1f : alpha / 255f));
            template.SetColorFill(new BaseColor((argb >> 16) & 0xFF, (argb >> 8) & 0xFF, argb & 0xFF));
            template.BeginText();
            template.SetFontAndSize(font, size);
            for (int i = 0; i < lines.Length; i++)
            {
                float lineWidth = font.GetWidthPoint(lines[i], size);
                float x = text.textAlign == PdfHorizAlign.Left ? 0
                        : text.textAlign == PdfHorizAlign.Right ? width - lineWidth
                        : (width - lineWidth) / 2;
                template.SetTextMatrix(x, height - i * lineHeight - ascent);
                template.ShowText(lines[i]);
            }
            template.EndText();
            return template;
        }

        /// <summary>
        /// A page of a PDF, or an image file, at its own size.
        /// </summary>
        private static PdfTemplate CreateFileContent(PdfWatermarkFileParams file, float opacity, PdfStamper stamper, List<PdfReader> sources)
        {
            if (!File.Exists(file.filePath))
            {
                throw new FileNotFoundException("Watermark file '" + file.filePath + "' does not exist.", file.filePath);
            }

            string extension = Path.GetExtension(file.filePath).ToLowerInvariant();
            if (extension == ".pdf")
            {
                var source = new PdfReader(file.filePath);
                sources.Add(source);
                if (file.pageNumber < 1 || file.pageNumber > source.NumberOfPages)
                {
                    throw new InvalidOperationException("Watermark file '" + file.filePath + "' has no page " + file.pageNumber + ".");
                }
                PdfImportedPage page = stamper.GetImportedPage(source, file.pageNumber);
                Rectangle box = page.BoundingBox;
                PdfTemplate template = PdfTemplate.CreateTemplate(stamper.Writer, box.Width, box.Height);
                SetOpacity(template, opacity);
                template.AddTemplate(page, 1, 0, 0, 1, -box.Left, -box.Bottom);
                return template;
            }

            if (ImageExtensions.Contains(extension))
            {
                Image image = Image.GetInstance(File.ReadAllBytes(file.filePath));
                // Pixels count as points unless the image gives its resolution.
                float width = image.DpiX > 0 ? image.Width * 72f / image.DpiX : image.Width;
                float height = image.DpiY > 0 ? image.Height * 72f / image.DpiY : image.Height;
                PdfTemplate template = PdfTemplate.CreateTemplate(stamper.Writer, width, height);
                SetOpacity(template, opacity);
                template.AddImage(image, width, 0, 0, height, 0, 0);
                return template;
            }

            throw new InvalidOperationException("Watermark file '" + file.filePath + "' is neither a PDF nor an image.");
        }

        private static void SetOpacity(PdfTemplate template, float opacity)
        {
            float clipped = Math.Max(0f, Math.Min(1f, opacity));
            if (clipped < 1f)
            {
                template.SetGState(new PdfGState { FillOpacity = clipped, StrokeOpacity = clipped });
            }
        }

        /// <summary>
        /// The page's crop box as the page is shown, that is turned by its /Rotate, with its lower
        /// left corner at the origin.
        /// </summary>
        private static Rectangle ShownBox(PdfReader reader, int page)
        {
            Rectangle crop = reader.GetCropBox(page);
            return reader.GetPageRotation(page) % 180 == 0
                ? new Rectangle(crop.Width, crop.Height)
                : new Rectangle(crop.Height, crop.Width);
        }

        /// <summary>
        /// The matrix (a b c d e f) that takes content of this size from its own space to page
        /// space: scaled and turned about its centre, placed by the alignments and offsets in the
        /// page as it is shown, then turned with the page.
        /// </summary>
        public static float[] PlacementMatrix(float width, float height, PdfAddWatermarkParams placement, PdfReader reader, int page)
        {
            Rectangle shown = ShownBox(reader, page);
            double angle = placement.rotation * Math.PI / 180;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double scale = placement.scale > 0 ? placement.scale : 1;

            double boxWidth = scale * (width * Math.Abs(cos) + height * Math.Abs(sin));
            double boxHeight = scale * (width * Math.Abs(sin) + height * Math.Abs(cos));
            double horizontal = placement.percentageVals ? placement.horizValue * shown.Width / 100 : placement.horizValue;
            double vertical = placement.percentageVals ? placement.vertValue * shown.Height / 100 : placement.vertValue;

            double centreX = placement.horizAlign == PdfHorizAlign.Left ? horizontal + boxWidth / 2
                           : placement.horizAlign == PdfHorizAlign.Right ? shown.Width - horizontal - boxWidth / 2
                           : shown.Width / 2 + horizontal;
            double centreY = placement.vertAlign == PdfVertAlign.Bottom ? vertical + boxHeight / 2
                           : placement.vertAlign == PdfVertAlign.Top ? shown.Height - vertical - boxHeight / 2
                           : shown.Height / 2 + vertical;

            double[] m = { 1, 0, 0, 1, -width / 2.0, -height / 2.0 };
            m = Multiply(m, new[] { scale, 0, 0, scale, 0, 0 });
            m = Multiply(m, new[] { cos, sin, -sin, cos, 0, 0 });
            m = Multiply(m, new double[] { 1, 0, 0, 1, centreX, centreY });
            m = Multiply(m, ShownToPage(reader, page));
            return m.Select(v => (float)v).ToArray();
        }

        /// <summary>
        /// From the page as shown (origin at its lower left corner) to page space.
        /// </summary>
        private static double[] ShownToPage(PdfReader reader, int page)
        {
            Rectangle crop = reader.GetCropBox(page);
            switch (reader.GetPageRotation(page))
            {
                case 90:
                    return new double[] { 0, 1, -1, 0, crop.Right, crop.Bottom };
                case 180:
                    return new double[] { -1, 0, 0, -1, crop.Right, crop.Top };
                case 270:
                    return new double[] { 0, -1, 1, 0, crop.Left, crop.Top };
                default:
                    return new double[] { 1, 0, 0, 1, crop.Left, crop.Bottom };
            }
        }

        /// <summary>
        /// first, then second, for matrices written as (a b c d e f).
        /// </summary>
        private static double[] Multiply(double[] first, double[] second)
        {
            return new[]
            {
                first[0] * second[0] + first[1] * second[2],
                first[0] * second[1] + first[1] * second[3],
                first[2] * second[0] + first[3] * second[2],
                first[2] * second[1] + first[3] * second[3],
                first[4] * second[0] + first[5] * second[2] + second[4],
                first[4] * second[1] + first[5] * second[3] + second[5]
            };
        }

        /// <summary>
        /// A watermark annotation over the content's placed outline, drawing the content through
        /// the turn and scale of the matrix; printed and shown as the placement says.
        /// </summary>
        private static PdfAnnotation CreateAnnotation(PdfWriter writer, PdfTemplate content, PdfAddWatermarkParams placement, float[] matrix)
        {
            float[] xs = new float[4];
            float[] ys = new float[4];
            float[][] corners = { new[] { 0f, 0f }, new[] { content.Width, 0f }, new[] { 0f, content.Height }, new[] { content.Width, content.Height } };
            for (int i = 0; i < 4; i++)
            {
                xs[i] = corners[i][0] * matrix[0] + corners[i][1] * matrix[2] + matrix[4];
                ys[i] = corners[i][0] * matrix[1] + corners[i][1] * matrix[3] + matrix[5];
            }

            var annotation = new PdfAnnotation(writer, new Rectangle(xs.Min(), ys.Min(), xs.Max(), ys.Max()));
            annotation.Put(PdfName.Subtype, WatermarkName);
            annotation.Put(MarkerKey, PdfBoolean.Pdftrue);
            int flags = PdfAnnotation.FLAGS_READONLY;
            if (placement.showOnPrint)
            {
                flags |= PdfAnnotation.FLAGS_PRINT;
            }
            if (!placement.showOnScreen)
            {
                flags |= PdfAnnotation.FLAGS_NOVIEW;
            }
            annotation.Flags = flags;

            if (placement.fixedPrint)
            {
                var fixedPrintName = new PdfName("FixedPrint");
                var fixedPrint = new PdfDictionary(fixedPrintName);
                fixedPrint.Put(PdfName.Matrix, new PdfArray(new[] { 1f, 0f, 0f, 1f, 0f, 0f }));
                fixedPrint.Put(PdfName.H, new PdfNumber(0));
                fixedPrint.Put(PdfName.V, new PdfNumber(0));
                annotation.Put(fixedPrintName, fixedPrint);
            }

            // The appearance's bounding box, turned by its matrix, is fitted into the rectangle.
            PdfAppearance appearance = PdfAppearance.CreateAppearance(writer, content.Width, content.Height);
            appearance.AddTemplate(content, 0, 0);
            appearance.SetMatrix(matrix[0], matrix[1], matrix[2], matrix[3], 0, 0);
            annotation.SetAppearance(PdfAnnotation.AppearanceNormal, appearance);
            return annotation;
        }

        /// <summary>
        /// The page's content streams.
        /// </summary>
        private static IEnumerable<PrStream> ContentStreams(PdfDictionary page)
        {
            PdfObject contents = PdfReader.GetPdfObject(page.Get(PdfName.Contents));
            if (contents is PrStream single)
            {
                yield return single;
            }
            else if (contents is PdfArray array)
            {
                for (int i = 0; i < array.Size; i++)
                {
                    if (array.GetDirectObject(i) is PrStream stream)
                    {
                        yield return stream;
                    }
                }
            }
        }

        /// <summary>
        /// The content without the marked sections that carry the marker key; the XObjects those
        /// sections drew are added to drawn.
        /// </summary>
        private static byte[] RemoveMarkedSections(byte[] data, HashSet<PdfName> drawn)
        {
            var parser = new PdfContentParser(new PrTokeniser(data));
            var operands = new List<PdfObject>();
            int skipDepth = 0;
            using (var output = new MemoryStream())
            {
                while (parser.Parse(operands).Count > 0)
                {
                    string op = operands[operands.Count - 1].ToString();
                    if (skipDepth > 0)
                    {
                        if (op == "BMC" || op == "BDC")
                        {
                            skipDepth++;
                        }
                        else if (op == "EMC")
                        {
                            skipDepth--;
                        }
                        else if (op == "Do" && operands[0] is PdfName name)
                        {
                            drawn.Add(name);
                        }
                        continue;
                    }

                    if (op == "BDC" && operands.Count == 3 && operands[1] is PdfDictionary properties && properties.Contains(MarkerKey))
                    {
                        skipDepth = 1;
                        continue;
                    }

                    for (int i = 0; i < operands.Count; i++)
                    {
                        operands[i].ToPdf(null, output);
                        output.WriteByte(i == operands.Count - 1 ? (byte)'\n' : (byte)' ');
                    }
                }
                return output.ToArray();
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
