using System.Configuration;
using System.ComponentModel;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// A client can use these preferences to populate a UI in order to set up DWG imports
    /// </summary>
    public class DwgFileFormatImportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// The key must stay equal to the RepairMeshData key read in DwgFileFormat.SetNamedOptions,
        /// or this setting never reaches the import options.
        /// </summary>
        [Category("JT Import Preferences")]
        [DisplayName("Repair Tessellated Brep Data")]
        [Description("Repairs disjoint vertices.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.Dwg.RepairMeshData")]
        public bool RepairMeshData
        {
            get => (bool)this["RepairMeshData"];
            set => this["RepairMeshData"] = value;
        }
    }
}
