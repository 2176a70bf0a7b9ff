using Selmevex.Core.Framework;

namespace CoreSWTranslator
{
    /// <summary>
    /// AdvancedOptions to be used for exports to SolidWorks
    /// </summary>
    public class SWAdvancedExportOptions
    {
        /// <summary>
        /// Defaults to false, so diagnostics run only when a caller sets this.
        /// </summary>
        private bool _runImportDiagnostics;

        /// <summary>
        /// Whether or not to run SolidWorks import diagnostics on the data after the write is complete.
        /// </summary>
        public bool RunImportDiagnostics
        {
            get { return _runImportDiagnostics; }
            set { _runImportDiagnostics = value; }
        }
    }
}
