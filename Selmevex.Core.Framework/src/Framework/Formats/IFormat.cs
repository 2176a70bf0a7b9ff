using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A format adapter: reads and writes one kind of document through a data connector, says which
    /// files it handles and carries its import and export preferences.
    /// </summary>
    public interface IFormat
    {
        FormatId Id { get; }

        /// <summary>
        /// The name shown to users, e.g. in file dialogs and messages.
        /// </summary>
        string GetPopularName();

        bool CanHandleImportFile(string fileName);

        bool CanHandleExportFile(string fileName);

        /// <summary>
        /// The extensions, with the dot, of the files this format reads; empty when it reads none.
        /// </summary>
        string[] GetImportSupportedFileExtensions();

        /// <summary>
        /// The extensions, with the dot, of the files this format writes; empty when it writes none.
        /// </summary>
        string[] GetExportSupportedFileExtensions();

        /// <summary>
        /// The <see cref="EFormatGroupType"/> bits saying which lists and dialogs the format is in.
        /// </summary>
        uint GetFormatGroupType();

        /// <summary>
        /// Whether what the format needs besides its licence is installed.
        /// </summary>
        bool IsReadyForUse();

        /// <summary>
        /// The settings that control reading; null when the format has none.
        /// </summary>
        ICoreApplicationSettings ImportPreferences { get; }

        /// <summary>
        /// The settings that control writing; null when the format has none.
        /// </summary>
        ICoreApplicationSettings ExportPreferences { get; }

        /// <summary>
        /// Whether the licence needed to read this format is held.
        /// </summary>
        bool ReadLicensed { get; }

        /// <summary>
        /// Whether the licence needed to write this format is held.
        /// </summary>
        bool WriteLicensed { get; }

        /// <summary>
        /// When set, the next read loads only what is needed to list the document's steps.
        /// </summary>
        bool PerformMinimalRead { get; set; }

        /// <summary>
        /// Reads a document from the connector; returns null and sets the message on failure.
        /// </summary>
        IDocument RetrieveDocument(IDataConnector dataConnector, out string errorMessage);

        /// <summary>
        /// Writes the document through the connector and tells whether that succeeded.
        /// </summary>
        bool SaveDocument(object document, IDataConnector dataConnector, ProgressTracker progressTracker);
    }
}
