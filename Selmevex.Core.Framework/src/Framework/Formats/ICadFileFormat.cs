using System.Collections.Specialized;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A format adapter that imports CAD files into, and exports them from, the CAD document.
    /// </summary>
    public interface ICadFileFormat : IFormat, Selmevex.Core.Component.UI.Interfaces.DataObjects.IImportExportOptionProvider
    {
        /// <summary>
        /// Applies the options of a recipe step; a failed result names the option it rejects.
        /// </summary>
        IOutputArgs SetNamedOptions(ListDictionary optionSettings);

        /// <summary>
        /// Reads the file into the document, creating the document when it is null.
        /// </summary>
        IOutputArgs ReadDocument(string fileName, ref ICadDocument cadDocument, int importActionId, ProgressTracker progressTracker);

        /// <summary>
        /// Writes the document to the file; documentId is set when the target keeps its own id.
        /// </summary>
        IOutputArgs WriteDocument(string fileName, ICadDocument cadDocument, int exportActionId, ProgressTracker progressTracker, ref string documentId);

        /// <summary>
        /// Options the last read settled on that the import step should keep; null when none.
        /// </summary>
        ICommandOptions OptionsToCopyBackToCommandArgs { get; }

        /// <summary>
        /// The generic import options of the format (PMI, attribute and supplemental geometry
        /// scopes...), applied by the next read.
        /// </summary>
        Kernel.ImportOptions GetImportOptions();

        /// <summary>
        /// Whether one step of this format takes several files, kept in one encoded file name
        /// (see <see cref="MultiFilenameHelpers"/>).
        /// </summary>
        bool SupportsMultipleFiles();
    }
}
