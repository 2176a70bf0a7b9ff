using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Writes the current document to a file through the format the export arguments choose.
    /// </summary>
    public interface IImportExportFileHelpers
    {
        /// <summary>
        /// Exports the current document; documentId gets the id of the stored document, if any.
        /// </summary>
        IOutputArgs ExportFile(IImportExportCmdArgs exportCmdArgs, ProgressTracker progressTracker, out string documentId);
    }
}
