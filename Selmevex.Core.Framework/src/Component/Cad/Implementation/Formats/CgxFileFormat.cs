using System;
using System.Xml.Serialization;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// The cached geometry file (.cgx): a whole CAD document as written by the document's own
    /// WriteXml. Reading builds the occurrence tree again, since the file holds only the
    /// assemblies, instances and parts it derives from.
    /// </summary>
    public class CgxFileFormat : CadFileFormat, ICgxFileFormat
    {
        /// <summary>
        /// Documents written before this version may lack an occurrence tree and a default view.
        /// </summary>
        private static readonly Version OccurrenceTreeVersion = new Version(3, 0);

        public override FormatId Id => FormatIds.CgxFileFormat;

        public override string GetPopularName()
        {
            return "Selmevex Core Cached Geometry";
        }

        public override string[] GetImportSupportedFileExtensions()
        {
            return new[] { ".cgx" };
        }

        public override string[] GetExportSupportedFileExtensions()
        {
            return new[] { ".cgx" };
        }

        /// <summary>
        /// The product's own files come with the product's base licence.
        /// </summary>
        public sealed override int ReadBit => (int)CoreLicenseManager.LicensingBits.WorkstationLicense;

        public sealed override int WriteBit => (int)CoreLicenseManager.LicensingBits.WorkstationLicense;

        /// <summary>
        /// Reads the file into a new document; null and a message when it is missing or invalid.
        /// </summary>
        public override IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage)
        {
            var cadDocument = new CadDocument();
            if (!XmlDocumentFile.Read(dataConnector, cadDocument, null, out errorMessage))
            {
                cadDocument.Dispose();
                return null;
            }
            cadDocument.RebuildOccurrenceTree();
            return cadDocument;
        }

        /// <summary>
        /// Writes the document (an <see cref="ICadDocument"/> that serializes itself) to the
        /// connector.
        /// </summary>
        public override bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            return document is IXmlSerializable serializable
                   && document is ICadDocument
                   && XmlDocumentFile.Write(dataConnector, serializable, progressTracker, out _);
        }

        /// <summary>
        /// Reads a .cgx file into an existing document: its root assembly is appended to the
        /// document's product with the given import action.
        /// </summary>
        protected override IOutputArgs OnReadDocument(string fileName, ICadDocument cadDocument, int importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
        {
            var read = RetrieveDocument(new CoreFileConnector(fileName, progressTracker), out string errorMessage) as ICadDocument;
            if (read == null)
            {
                return CoreOutputArgs.Fail(errorMessage);
            }

            // What was read belongs to this import (ImportCmd counts an import without its entities as empty).
            foreach (ICadEntity entity in read.GetProduct().AllEntities)
            {
                entity.ActionId = importActionId;
            }
            bool wasEmpty = cadDocument.GetProduct().AssemblyCount == 0;
            if (read.GetProduct().RootAssembly != null)
            {
                cadDocument.AppendAssemblyToProduct(read.GetProduct().RootAssembly, read.HighestAllocatedId);
            }
            cadDocument.GetProduct().RefreshOccurrenceTree();
            if (wasEmpty)
            {
                cadDocument.GetProduct().AutoAssignDefaultView();
            }
            return CoreOutputArgs.Succeed();
        }

        protected override IOutputArgs OnWriteDocument(string fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, int exportActionId, ProgressTracker progressTracker, out string documentId)
        {
            documentId = null;
            var serializable = cadDocument as IXmlSerializable;
            if (serializable == null)
            {
                return CoreOutputArgs.Fail("The document cannot be written as a cached geometry file.");
            }
            return XmlDocumentFile.Write(new CoreFileConnector(fileName, progressTracker), serializable, progressTracker, out string errorMessage)
                ? CoreOutputArgs.Succeed()
                : CoreOutputArgs.Fail(errorMessage);
        }

        /// <summary>
        /// Documents from before the occurrence tree was stored get one built and a default view
        /// chosen from their imported views.
        /// </summary>
        public void UpgradeReallyOldDocumentIfNeeded(Version documentVersion, ICadDocument cadDocument)
        {
            if (documentVersion == null || cadDocument == null || documentVersion >= OccurrenceTreeVersion)
            {
                return;
            }

            ICadProduct product = cadDocument.GetProduct();
            if (product.RootOccurrence == null)
            {
                product.RebuildOccurrenceTree();
            }
            product.AutoAssignDefaultView();
        }
    }
}
