using System.Linq;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Finds the file format for a file named on the command line: the first registered format
    /// that takes the file and is ready for use.
    /// </summary>
    public static class FormatExtensions
    {
        public static ICadFileFormat FindImportFormat(string fileName)
        {
            return CoreToolkitFactory.Instance.GetAllFormats().OfType<ICadFileFormat>()
                .FirstOrDefault(format => format.CanHandleImportFile(fileName) && format.IsReadyForUse());
        }

        public static ICadFileFormat FindExportFormat(string fileName)
        {
            return CoreToolkitFactory.Instance.GetAllFormats().OfType<ICadFileFormat>()
                .FirstOrDefault(format => format.CanHandleExportFile(fileName) && format.IsReadyForUse());
        }
    }
}
