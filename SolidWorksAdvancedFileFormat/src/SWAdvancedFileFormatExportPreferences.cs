using System.ComponentModel;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Defines the export preferences for the SolidWorks file format
    /// </summary>
    public class SWAdvancedFileFormatExportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// Determines whether to run the import diagnostics tool and heal faces and gaps
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.RunImportDiagnostics")]
        [Category("SolidWorks Advanced MBD Export Preferences")]
        [DisplayName("Run Import Diagnostics")]
        [Description("Run SolidWorks import diagnostics tool and attempt to heal all faces and gaps.")]
        [System.Configuration.DefaultSettingValue("true")]
        [System.Configuration.UserScopedSetting()]
        public bool RunImportDiagnostics
        {
            // This is the only export setting, and export itself is deprecated and always fails;
            // SetNamedOptions still accepts it.
            get { return (bool)this["RunImportDiagnostics"]; }
            set { this["RunImportDiagnostics"] = value; }
        }
    }
}
