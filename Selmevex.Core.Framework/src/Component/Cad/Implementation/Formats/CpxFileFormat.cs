/*
 * Reads and writes the project document as XML through XmlDocumentFile, with .cpx offered for both
 * import and export. Each read fills a fresh CadProjectDocument, so nothing carries over from an
 * earlier read.
 */
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// The project file (.cpx): a <see cref="CadProjectDocument"/> in the XML it reads and writes.
    /// </summary>
    public class CpxFileFormat : CoreFormat
    {
        public override FormatId Id => FormatIds.CpxFileFormat;

        public override string GetPopularName()
        {
            return "Selmevex Core Project";
        }

        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".cpx" };
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new[] { ".cpx" };
        }

        public override IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage)
        {
            var project = new CadProjectDocument();
            // No reader wrapper is passed, so the whole file is read; on failure the partly filled
            // project is not returned, and errorMessage holds the reason.
            return XmlDocumentFile.Read(dataConnector, project, null, out errorMessage) ? project : null;
        }

        public override bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            // Any other object gives false before the connector is opened; the write's message is
            // discarded, so the caller learns only true or false.
            return document is CadProjectDocument project && XmlDocumentFile.Write(dataConnector, project, progressTracker, out _);
        }
    }
}
