using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The JT format, as other formats that read JT files and the out-of-process translator
    /// (CoreTranslator) reach it through the factory.
    /// </summary>
    public interface IJtFileFormat : ICadFileFormat
    {
        JtImportOptions GetJtImportOptions();

        JtExportOptions GetJtExportOptions();

        IOutputArgs ReadDocumentSameProcess(string inFileName, ImportOptions inImportOptions, ICadDocument cadDocument, int importActionId);

        IOutputArgs WriteDocumentSameProcess(string inFileName, ICadDocument inCadDocument, ICadDocument proxyDocument, ExportOptions inExportOptions, ProgressTracker progressTracker);
    }
}
