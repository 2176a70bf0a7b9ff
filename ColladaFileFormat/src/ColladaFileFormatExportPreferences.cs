/*
 * Defines the user-scoped settings for Collada export, each a bool or ELengthUnit property stored
 * through the base class's string indexer. Every property carries a dotted PreferenceKey, a
 * display category, name and description, and a default in DefaultSettingValue. Six of the dotted
 * names are public constants so that ColladaFileFormat.SetNamedOptions can read the same keys from
 * its option dictionary. The two conceal properties use literal keys that SetNamedOptions does not
 * read.
 */
using System.ComponentModel;
using System.Configuration;
using System.Resources;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class ColladaFileFormatExportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// ColladaFileFormat.SetNamedOptions reads these keys, so changing a value here changes
        /// which dictionary entry that method reads.
        /// </summary>
        public const string LengthUnitKey = "Selmevex.Core.CadAdapter.Export.Collada.LengthUnit";
        public const string CreateTriangleStripsKey = "Selmevex.Core.CadAdapter.Export.Collada.CreateTriangleStrips";
        public const string UseDefaultViewPlacementsKey = "Selmevex.Core.CadAdapter.Export.Collada.UseDefaultViewPlacements";
        public const string HideEmptyAssembliesKey = "Selmevex.Core.CadAdapter.Export.Collada.HideEmptyAssemblies";
        public const string Rotate90AboutXKey = "Selmevex.Core.CadAdapter.Export.Collada.Rotate90AboutX";
        public const string RestructureByLayerKey = "Selmevex.Core.CadAdapter.Export.Collada.RestructureByLayer";

        /// <summary>
        /// Its key sets exportOptions.RestructureByLayer, which makes OnWriteDocument restructure
        /// the document before writing and before any rotation.
        /// </summary>
        [PreferenceKey(RestructureByLayerKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Restructure by layer")]
        [Description("If checked, the Collada file is restructured based on each part's layer attribute.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool RestructureByLayer
        {
            get
            {
                // The indexer is keyed by the property name, not by the PreferenceKey, so this
                // string must match the property name exactly.
                return ((bool)(this["RestructureByLayer"]));
            }
            set { this["RestructureByLayer"] = (value); }
        }

        /// <summary>
        /// Uses a literal key outside the Collada prefix, so it matches none of the constants in
        /// this class.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.ConcealNames")]
        [Category("Collada Export Preferences")]
        [DisplayName("Conceal Names")]
        [Description("Entity names may be concealed. If checked, blank names are written to the file.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool ExportConcealNames
        {
            get
            {
                return ((bool)(this["ExportConcealNames"]));
            }
            set { this["ExportConcealNames"] = (value); }
        }

        [PreferenceKey("Selmevex.Core.CadAdapter.Export.ConcealColors")]
        [Category("Collada Export Preferences")]
        [DisplayName("Conceal Colors")]
        [Description("Entity colors may be concealed. If checked, all parts are exported with a light gray color")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool ExportConcealColors
        {
            get
            {
                return ((bool)(this["ExportConcealColors"]));
            }
            set { this["ExportConcealColors"] = (value); }
        }

        /// <summary>
        /// The default text is converted to the enum, so it must stay a valid ELengthUnit member
        /// name; SetNamedOptions also expects the name as a string.
        /// </summary>
        [PreferenceKey(LengthUnitKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Length Unit")]
        [Description("")]
        [DefaultSettingValue("Millimeter")]
        [UserScopedSetting()]
        public ELengthUnit LengthUnit
        {
            get
            {
                return ((ELengthUnit)(this["LengthUnit"]));
            }
            set { this["LengthUnit"] = (value); }
        }

        /// <summary>
        /// The default is written "False" while the others use "false"; both parse to the same
        /// bool.
        /// </summary>
        [PreferenceKey(CreateTriangleStripsKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Create Tristrips")]
        [Description(
            "A 3D mesh may be represented using either tristrips or triangles. Tristrips are often more compact.")]
        [DefaultSettingValue("False")]
        [UserScopedSetting()]
        public bool CreateTriangleStrips
        {
            get
            {
                return ((bool)(this["CreateTriangleStrips"]));
            }
            set { this["CreateTriangleStrips"] = (value); }
        }
        /// <summary>
        /// This is passed to the exporter through exportOptions; unlike restructuring and rotation,
        /// it does not change the document before writing.
        /// </summary>
        [PreferenceKey(UseDefaultViewPlacementsKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Use default view placements")]
        [Description("If checked, the placement transforms specified in the default view are applied to the Collada nodes.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool UseDefaultViewPlacements
        {
            get
            {
                return ((bool)(this["UseDefaultViewPlacements"]));
            }
            set { this["UseDefaultViewPlacements"] = (value); }
        }
        /// <summary>
        /// This is the only setting here that defaults to true, so empty assemblies are left out
        /// unless the user turns it off.
        /// </summary>
        [PreferenceKey(HideEmptyAssembliesKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Hide Empty Assemblies")]
        [Description("If checked, empty assemblies are not exported")]
        [DefaultSettingValue("true")]
        [UserScopedSetting()]
        public bool HideEmptyAssemblies
        {
            get
            {
                return ((bool)(this["HideEmptyAssemblies"]));
            }
            set { this["HideEmptyAssemblies"] = (value); }
        }
        /// <summary>
        /// Its key feeds exportOptions.Rotate90AboutX in SetNamedOptions, which selects the
        /// rotation step in OnWriteDocument; that step runs after any layer restructuring.
        /// </summary>
        [PreferenceKey(Rotate90AboutXKey)]
        [Category("Collada Export Preferences")]
        [DisplayName("Rotate exported 3D model 90 degrees about X")]
        [Description("If checked, the exported 3D model is rotated by 90 degrees about X.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting()]
        public bool Rotate90AboutX
        {
            get
            {
                return ((bool)(this["Rotate90AboutX"]));
            }
            set { this["Rotate90AboutX"] = (value); }
        }

	}
}
