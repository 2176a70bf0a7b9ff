using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using PDFHandling;
using Selmevex.Core.Framework.Utility;

/// <summary>
/// PDF operations of the suite: watermarks, file attachments, comments and document properties.
/// Every method that changes a file rewrites it in place and reports failure through its result
/// rather than by throwing.
/// </summary>
public static class CPdfLibrary
{
    private static readonly PdfName EmbeddedFilesName = new PdfName("EmbeddedFiles");

    private static readonly PdfName EmbeddedFileStreamsName = new PdfName("EF");

    private static readonly PdfName ThreeDName = new PdfName("3D");

    /// <summary>
    /// Annotation subtypes that are comments (markup annotations); links, form widgets, popups,
    /// watermarks and media are not.
    /// </summary>
    private static readonly HashSet<string> CommentSubtypes = new HashSet<string>
    {
        "Text", "FreeText", "Line", "Square", "Circle", "Polygon", "PolyLine", "Highlight", "Underline",
        "Squiggly", "StrikeOut", "Stamp", "Caret", "Ink", "FileAttachment", "Sound", "Redact"
    };

    /// <summary>
    /// Draws every watermark on the pages of its target range. Nothing is written unless all of
    /// them could be drawn.
    /// </summary>
    public static IOutputArgs AddWatermarks(string pdfFile, PdfWatermarkInformation[] watermarks)
    {
        var sources = new List<PdfReader>();
        try
        {
            return Modify(pdfFile, (reader, stamper) => PdfWatermarkStamper.Add(reader, stamper, watermarks, sources));
        }
        finally
        {
            sources.ForEach(source => source.Close());
        }
    }

    /// <summary>
    /// Takes out the watermarks that <see cref="AddWatermarks"/> drew, and nothing else.
    /// </summary>
    public static IOutputArgs RemoveWatermarks(string pdfFile)
    {
        return Modify(pdfFile, (reader, stamper) => PdfWatermarkStamper.Remove(reader));
    }

    /// <summary>
    /// Writes each file attached to the document into the folder, under its own file name; an
    /// existing file of that name is overwritten.
    /// </summary>
    public static IOutputArgs SaveFileAttachmentsToFolder(string pdfFile, string folder)
    {
        try
        {
            var reader = new PdfReader(pdfFile);
            try
            {
                foreach (KeyValuePair<string, PdfDictionary> attachment in ReadAttachments(reader))
                {
                    byte[] data = GetEmbeddedFileBytes(attachment.Value);
                    if (data == null)
                    {
                        continue;
                    }
                    string name = CoreFileUtility.SanitizeName(Path.GetFileName(GetFileSpecName(attachment.Value) ?? attachment.Key));
                    File.WriteAllBytes(Path.Combine(folder, name), data);
                }
            }
            finally
            {
                reader.Close();
            }
            return CoreOutputArgs.Succeed();
        }
        catch (Exception ex)
        {
            return CoreOutputArgs.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Removes every file attached to the document.
    /// </summary>
    public static IOutputArgs DeleteFileAttachments(string pdfFile)
    {
        return Modify(pdfFile, (reader, stamper) =>
        {
            PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
            if (names == null)
            {
                return;
            }
            names.Remove(EmbeddedFilesName);
            if (names.Size == 0)
            {
                reader.Catalog.Remove(PdfName.Names);
            }
        });
    }

    /// <summary>
    /// Attaches the file under the name, in place of any attachment that has that name already.
    /// </summary>
    public static IOutputArgs ReplaceFileAttachment(string pdfFile, string attachmentFile, string attachmentName)
    {
        if (!File.Exists(attachmentFile))
        {
            return CoreOutputArgs.Fail("Attachment file '" + attachmentFile + "' does not exist.");
        }

        byte[] data = File.ReadAllBytes(attachmentFile);
        return Modify(pdfFile, (reader, stamper) =>
        {
            var tree = new System.util.NullValueDictionary<string, PdfObject>();
            foreach (KeyValuePair<string, PdfDictionary> attachment in ReadAttachments(reader))
            {
                if (attachment.Key != attachmentName && GetFileSpecName(attachment.Value) != attachmentName)
                {
                    tree[attachment.Key] = attachment.Value;
                }
            }

            PdfFileSpecification fileSpec = PdfFileSpecification.FileEmbedded(stamper.Writer, attachmentFile, attachmentName, data);
            tree[attachmentName] = fileSpec.Reference;

            PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
            if (names == null)
            {
                names = new PdfDictionary();
                reader.Catalog.Put(PdfName.Names, names);
            }
            names.Put(EmbeddedFilesName, stamper.Writer.AddToBody(PdfNameTree.WriteTree(tree, stamper.Writer)).IndirectReference);
        });
    }

    /// <summary>
    /// Reads the comments of every page. Files attached to file attachment comments are saved
    /// into outputFolder when it exists.
    /// </summary>
    public static IOutputArgs GetComments(string pdfFile, string outputFolder, out IPdfCommentCollection comments)
    {
        var list = new List<PdfComment>();
        comments = new PdfCommentCollection(list);
        try
        {
            var reader = new PdfReader(pdfFile);
            try
            {
                for (int page = 1; page <= reader.NumberOfPages; page++)
                {
                    foreach (PdfDictionary annotation in GetAnnotations(reader.GetPageN(page)))
                    {
                        PdfName subtype = annotation.GetAsName(PdfName.Subtype);
                        string type = subtype == null ? null : PdfName.DecodeName(subtype.ToString());
                        if (type == null || !CommentSubtypes.Contains(type))
                        {
                            continue;
                        }

                        list.Add(new PdfComment
                        {
                            Author = annotation.GetAsString(PdfName.T)?.ToUnicodeString(),
                            Type = type,
                            PageNumber = page,
                            Date = DecodeDate(annotation.GetAsString(PdfName.M)),
                            Content = annotation.GetAsString(PdfName.Contents)?.ToUnicodeString()
                        });

                        if (type == "FileAttachment" && !string.IsNullOrEmpty(outputFolder) && Directory.Exists(outputFolder))
                        {
                            SaveAnnotationAttachment(annotation, outputFolder);
                        }
                    }
                }
            }
            finally
            {
                reader.Close();
            }
            return CoreOutputArgs.Succeed();
        }
        catch (Exception ex)
        {
            return CoreOutputArgs.Fail(ex.Message);
        }
    }

    /// <summary>
    /// The height, in inches, of the smallest 3D window (3D annotation) of a PDF template; 0 when
    /// the template has none or cannot be read.
    /// </summary>
    public static double FindExportPdfWindowHeightInInches(string templateFile)
    {
        try
        {
            var reader = new PdfReader(templateFile);
            try
            {
                double smallest = 0;
                for (int page = 1; page <= reader.NumberOfPages; page++)
                {
                    foreach (PdfDictionary annotation in GetAnnotations(reader.GetPageN(page)))
                    {
                        PdfArray rect = annotation.GetAsArray(PdfName.Rect);
                        if (!ThreeDName.Equals(annotation.GetAsName(PdfName.Subtype)) || rect == null || rect.Size < 4)
                        {
                            continue;
                        }
                        // A page turned by 90 or 270 degrees shows the rectangle's width as its height.
                        int turn = reader.GetPageRotation(page) % 180;
                        int from = turn == 0 ? 1 : 0;
                        double height = Math.Abs(rect.GetAsNumber(from + 2).FloatValue - rect.GetAsNumber(from).FloatValue) / 72.0;
                        if (smallest == 0 || height < smallest)
                        {
                            smallest = height;
                        }
                    }
                }
                return smallest;
            }
            finally
            {
                reader.Close();
            }
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// The entries of the document information dictionary (Title, Author, custom ones...).
    /// </summary>
    public static List<PdfProperty> GetDocumentProperties(string pdfFile)
    {
        var reader = new PdfReader(pdfFile);
        try
        {
            return reader.Info.Select(entry => new PdfProperty(entry.Key, entry.Value)).ToList();
        }
        finally
        {
            reader.Close();
        }
    }

    /// <summary>
    /// Sets one entry of the document information dictionary, adding it when it is absent.
    /// </summary>
    public static IOutputArgs SetDocumentProperty(string pdfFile, string name, string value)
    {
        if (string.IsNullOrEmpty(name))
        {
            return CoreOutputArgs.Fail("The property name is empty.");
        }

        return Modify(pdfFile, (reader, stamper) =>
        {
            var info = new System.util.NullValueDictionary<string, string>();
            info[name] = value ?? string.Empty;
            stamper.MoreInfo = info;
        });
    }

    /// <summary>
    /// Reads the file, lets the change work on it and writes the result back over the file. The
    /// file is left as it was when the change throws.
    /// </summary>
    private static IOutputArgs Modify(string pdfFile, Action<PdfReader, PdfStamper> change)
    {
        try
        {
            if (!File.Exists(pdfFile))
            {
                return CoreOutputArgs.Fail("PDF file '" + pdfFile + "' does not exist.");
            }

            var reader = new PdfReader(File.ReadAllBytes(pdfFile));
            try
            {
                using (var output = new MemoryStream())
                {
                    var stamper = new PdfStamper(reader, output);
                    change(reader, stamper);
                    stamper.Close();
                    File.WriteAllBytes(pdfFile, output.ToArray());
                }
            }
            finally
            {
                reader.Close();
            }
            return CoreOutputArgs.Succeed();
        }
        catch (Exception ex)
        {
            return CoreOutputArgs.Fail(ex.Message);
        }
    }

    /// <summary>
    /// The document's attachments (the embedded files name tree): name to file specification.
    /// </summary>
    private static List<KeyValuePair<string, PdfDictionary>> ReadAttachments(PdfReader reader)
    {
        var result = new List<KeyValuePair<string, PdfDictionary>>();
        PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
        PdfDictionary tree = names == null ? null : names.GetAsDict(EmbeddedFilesName);
        if (tree == null)
        {
            return result;
        }

        foreach (KeyValuePair<string, PdfObject> entry in PdfNameTree.ReadTree(tree))
        {
            if (PdfReader.GetPdfObject(entry.Value) is PdfDictionary fileSpec)
            {
                result.Add(new KeyValuePair<string, PdfDictionary>(entry.Key, fileSpec));
            }
        }
        return result;
    }

    /// <summary>
    /// The file name a file specification gives, the Unicode one first; null when it gives none.
    /// </summary>
    private static string GetFileSpecName(PdfDictionary fileSpec)
    {
        PdfString name = fileSpec.GetAsString(PdfName.Uf) ?? fileSpec.GetAsString(PdfName.F);
        return name?.ToUnicodeString();
    }

    /// <summary>
    /// The content of the file embedded in a file specification; null when it embeds none.
    /// </summary>
    private static byte[] GetEmbeddedFileBytes(PdfDictionary fileSpec)
    {
        PdfDictionary streams = fileSpec.GetAsDict(EmbeddedFileStreamsName);
        if (streams == null)
        {
            return null;
        }
        var stream = (PdfReader.GetPdfObject(streams.Get(PdfName.Uf)) ?? PdfReader.GetPdfObject(streams.Get(PdfName.F))) as PrStream;
        return stream == null ? null : PdfReader.GetStreamBytes(stream);
    }

    private static void SaveAnnotationAttachment(PdfDictionary annotation, string outputFolder)
    {
        if (!(PdfReader.GetPdfObject(annotation.Get(PdfName.Fs)) is PdfDictionary fileSpec))
        {
            return;
        }
        byte[] data = GetEmbeddedFileBytes(fileSpec);
        string name = GetFileSpecName(fileSpec);
        if (data != null && !string.IsNullOrEmpty(name))
        {
            File.WriteAllBytes(Path.Combine(outputFolder, CoreFileUtility.SanitizeName(Path.GetFileName(name))), data);
        }
    }

    private static IEnumerable<PdfDictionary> GetAnnotations(PdfDictionary page)
    {
        PdfArray annotations = page.GetAsArray(PdfName.Annots);
        if (annotations == null)
        {
            yield break;
        }
        for (int i = 0; i < annotations.Size; i++)
        {
            if (annotations.GetDirectObject(i) is PdfDictionary annotation)
            {
                yield return annotation;
            }
        }
    }

    /// <summary>
    /// A PDF date ("D:20240131120000+01'00'"); null when absent or not a date.
    /// </summary>
    private static DateTime? DecodeDate(PdfString date)
    {
        if (date == null)
        {
            return null;
        }
        try
        {
            return PdfDate.Decode(date.ToUnicodeString());
        }
        catch (Exception)
        {
            return null;
        }
    }
}
