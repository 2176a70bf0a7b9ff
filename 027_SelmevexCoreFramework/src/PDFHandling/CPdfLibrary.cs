using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.Utility;

/// <summary>
/// PDF operations of the suite (watermarks, attachments, comments, properties). Filled by the PDF work.
/// </summary>
public static class CPdfLibrary
{
    public static IOutputArgs AddWatermarks(string pdfFile, PdfWatermarkInformation[] watermarks)
    {
        throw new NotImplementedException();
    }

    public static IOutputArgs RemoveWatermarks(string pdfFile)
    {
        throw new NotImplementedException();
    }
}

namespace PDFHandling
{
}
