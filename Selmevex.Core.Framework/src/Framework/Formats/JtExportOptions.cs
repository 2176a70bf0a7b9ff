using Selmevex.Core.CadUtilities.NX;
using Selmevex.Core.Framework.Kernel;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Options of a JT export.
    /// </summary>
    public class JtExportOptions : ExportOptions
    {
        public EJtExportType ExportType { get; set; } = EJtExportType.Monolithic;
    }
}
