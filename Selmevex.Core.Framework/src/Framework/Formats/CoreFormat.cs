using System;
using System.Collections;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Base of the formats of the product's own documents (recipes, projects, server records):
    /// no settings, files recognised by extension, reading and writing licensed by the product's
    /// base licence unless a format names other bits.
    /// </summary>
    public abstract class CoreFormat : IFormat
    {
        public abstract FormatId Id { get; }

        public abstract string GetPopularName();

        /// <summary>
        /// The licence bits needed to read documents of this format.
        /// </summary>
        public virtual int ReadBit => (int)CoreLicenseManager.LicensingBits.WorkstationLicense;

        /// <summary>
        /// The licence bits needed to write documents of this format.
        /// </summary>
        public virtual int WriteBit => (int)CoreLicenseManager.LicensingBits.WorkstationLicense;

        public bool ReadLicensed => CoreLicenseManager.AreBitsEnabled(ReadBit);

        public bool WriteLicensed => CoreLicenseManager.AreBitsEnabled(WriteBit);

        public bool PerformMinimalRead { get; set; }

        public virtual ICoreApplicationSettings ImportPreferences => null;

        public virtual ICoreApplicationSettings ExportPreferences => null;

        /// <summary>
        /// Not a 3D format unless the format says otherwise.
        /// </summary>
        public virtual uint GetFormatGroupType()
        {
            return (uint)EFormatGroupType.ioNonGeometric;
        }

        public virtual string[] GetImportSupportedFileExtensions()
        {
            return new string[0];
        }

        public virtual string[] GetExportSupportedFileExtensions()
        {
            return new string[0];
        }

        public virtual bool IsReadyForUse()
        {
            return true;
        }

        public bool CanHandleImportFile(string fileName)
        {
            return CadFileFormat.MatchesExtension(fileName, GetImportSupportedFileExtensions());
        }

        public bool CanHandleExportFile(string fileName)
        {
            return CadFileFormat.MatchesExtension(fileName, GetExportSupportedFileExtensions());
        }

        /// <summary>
        /// Reads a document through the connector; formats that cannot read say so.
        /// </summary>
        public virtual IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage)
        {
            errorMessage = GetPopularName() + " documents cannot be read.";
            return null;
        }

        /// <summary>
        /// Writes a document through the connector; formats that cannot write refuse.
        /// </summary>
        public virtual bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker)
        {
            return false;
        }

        /// <summary>
        /// Writes a document without progress reports.
        /// </summary>
        public bool SaveDocument(object document, IDataConnector dataConnector)
        {
            return SaveDocument(document, dataConnector, null);
        }

        /// <summary>
        /// The first stored document that matches the filters (keys of FilterHashKeys), or null;
        /// formats of stored documents (databases) override it.
        /// </summary>
        public virtual IDocument RetrieveDocument(Hashtable filters, IDataConnector dataConnector)
        {
            throw new NotSupportedException(GetPopularName() + " documents cannot be looked up.");
        }

        /// <summary>
        /// Every stored document that matches the filters.
        /// </summary>
        public virtual ArrayList RetrieveDocuments(Hashtable filters, IDataConnector dataConnector)
        {
            throw new NotSupportedException(GetPopularName() + " documents cannot be looked up.");
        }

        /// <summary>
        /// Removes a stored document; false when there was none to remove.
        /// </summary>
        public virtual bool DeleteDocument(IDocument document, IDataConnector dataConnector)
        {
            throw new NotSupportedException(GetPopularName() + " documents cannot be deleted.");
        }
    }
}
