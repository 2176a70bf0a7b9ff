using System.Collections.Specialized;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A format adapter that imports CAD files into, and exports them from, the CAD document.
    /// </summary>
    public interface ICadFileFormat : IFormat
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
        /// Fresh import settings holding the options of the step, e.g. for a settings editor.
        /// </summary>
        ICoreApplicationSettings GetApplicationSettingsFromImportOptions(IArgsWithOptions args);

        /// <summary>
        /// Fresh export settings holding the options of the step, e.g. for a settings editor.
        /// </summary>
        ICoreApplicationSettings GetApplicationSettingsFromExportOptions(IArgsWithOptions args);

        /// <summary>
        /// Stores the keyed import settings as options of the step.
        /// </summary>
        void SetImportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings);

        /// <summary>
        /// Stores the keyed export settings as options of the step.
        /// </summary>
        void SetExportOptionsFromApplicationSettings(IArgsWithOptions args, ICoreApplicationSettings settings);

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
