using System.Xml;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// The recipe file (.cax): a <see cref="CadScriptDocument"/> in the XML it reads and writes.
    /// A minimal read (<see cref="CoreFormat.PerformMinimalRead"/>) takes only the imports and
    /// exports.
    /// </summary>
    public class CaxFileFormat : CoreFormat
    {
        public override FormatId Id => FormatIds.CaxFileFormat;

        public override string GetPopularName()
        {
            return "Selmevex Core Recipe";
        }

        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".cax" };
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new[] { ".cax" };
        }

        /// <summary>
        /// Reads the recipe into a new document; null and a message when it is missing or invalid.
        /// </summary>
        public override IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage)
        {
            var recipe = new CadScriptDocument();
            return XmlDocumentFile.Read(dataConnector, recipe, PerformMinimalRead ? reader => new CaxXmlImportExportReader(reader) : null, out errorMessage)
                ? recipe
                : null;
        }

        public override bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            return document is CadScriptDocument recipe && XmlDocumentFile.Write(dataConnector, recipe, progressTracker, out _);
        }
    }
}
