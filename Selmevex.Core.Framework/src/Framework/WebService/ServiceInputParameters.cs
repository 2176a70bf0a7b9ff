using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.WebService
{
    /// <summary>
    /// A request to make a PDF from a CAD file with a deployed recipe: the recipe, the CAD file, the
    /// PDF to write (next to the CAD file when empty), its template, attachments and PDF files to
    /// embed, the attribute data files, format options, further outputs, and the run's id, metadata
    /// and priority.
    /// </summary>
    public class ServiceInputParameters
    {
        public Guid RecipeId { get; set; }

        public string CadFileLocation { get; set; }

        public string PdfFileLocation { get; set; }

        public string PdfTemplateLocation { get; set; }

        public List<string> Attachments { get; set; } = new List<string>();

        public List<string> PdfFilesToEmbed { get; set; } = new List<string>();

        public List<string> DataConnectorFiles { get; set; } = new List<string>();

        public List<FormatOption> FormatOptions { get; set; } = new List<FormatOption>();

        public List<MiscOutputFileInfo> MiscOutputFileInfos { get; set; } = new List<MiscOutputFileInfo>();

        public Guid RunId { get; set; }

        public string RunMetaData { get; set; }

        public string RunPriority { get; set; }
    }
}
