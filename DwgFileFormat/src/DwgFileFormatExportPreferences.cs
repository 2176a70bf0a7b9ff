/*
 * Declares the user-scoped DWG export settings a client can show and edit, with one property per
 * export option. Each property reads and writes the settings indexer under its own property name.
 * Its PreferenceKey matches a key that DwgFileFormat.SetNamedOptions reads. The
 * DefaultSettingValue strings must name a member of the property's enum type, or be a bool or
 * number literal.
 */
using System.Configuration;
using System.ComponentModel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class DwgFileFormatExportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// Category, DisplayName and Description are the System.ComponentModel attributes that
        /// property grids use for grouping, labels and help text. Description is empty here, so
        /// this setting has no help text.
        /// </summary>
        [Category("DWG Export Preferences")]
        [DisplayName("Length Unit")]
        [Description("")]
        [DefaultSettingValue("Inch")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.LengthUnit")]
        public ELengthUnit LengthUnit
        {
            // The indexer key is the property name, not the PreferenceKey, so renaming the
            // property without changing this string breaks the lookup. The getter casts the stored
            // object, so it expects an ELengthUnit to be held under this key.
            get => (ELengthUnit)this["LengthUnit"];
            set => this["LengthUnit"] = value;
        }

        [Category("DWG Export Preferences")]
        [DisplayName("Part Mesh Type")]
        [Description("Option to export a part as a DWG PolyFaceMesh object, or as a list of 3D Face objects.")]
        [DefaultSettingValue("Faces3D")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.PartMeshType")]
        public EDwgPartMeshType PartMeshType
        {
            get => (EDwgPartMeshType)this["PartMeshType"];
            set => this["PartMeshType"] = value;
        }

        [Category("DWG Export Preferences")]
        [DisplayName("Color Type")]
        [Description("Option to export a layer color as an AutoCAD index color, or as a true RGB color.")]
        [DefaultSettingValue("UseIndexColor")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.ColorType")]
        public EDwgColorType ColorType
        {
            get => (EDwgColorType)this["ColorType"];
            set => this["ColorType"] = value;
        }

        [Category("DWG Export Preferences")]
        [DisplayName("Face Color Scheme")]
        [Description("Option to export each face in a part using the local face color, or by using the part's layer color.")]
        [DefaultSettingValue("ColorByLayer")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.FaceColorScheme")]
        public EDwgFaceColorScheme FaceColorScheme
        {
            get => (EDwgFaceColorScheme)this["FaceColorScheme"];
            set => this["FaceColorScheme"] = value;
        }

        [Category("DWG Export Preferences")]
        [DisplayName("Rotate exported 3D model 90 degrees about X")]
        [Description("The exported 3D model may be rotated to conform to AutoCAD's coordinate system. If checked, the exported 3D model is rotated by 90 degrees about X.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.Rotate90AboutX")]
        public bool Rotate90AboutX
        {
            get => (bool)this["Rotate90AboutX"];
            set => this["Rotate90AboutX"] = value;
        }

        /// <summary>
        /// Defaults to true, the only boolean export setting here that starts enabled.
        /// </summary>
        [Category("DWG Export Preferences")]
        [DisplayName("Use block references")]
        [Description("Each part may be mapped to a block reference to improve part instancing and reduce file size. If checked, the exported 3D model maps parts to block references.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.UseBlockReferences")]
        public bool UseBlockReferences
        {
            get => (bool)this["UseBlockReferences"];
            set => this["UseBlockReferences"] = value;
        }

        /// <summary>
        /// The range in the display name is not enforced by this property; any double is stored.
        /// With the default 0.5, faces meeting at 0.3 degrees get a hidden edge, while faces
        /// meeting at 10 degrees keep a visible one.
        /// </summary>
        [Category("DWG Export Preferences")]
        [DisplayName("Hidden edge angle threshold (0..180 degrees)")]
        [Description("An angle threshold in degrees. If two 3DFaces meet at an angle that is less than this threshold, the edge where the 3DFaces meet is marked as hidden")]
        [DefaultSettingValue("0.5")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.HiddenEdgeAngleInDegrees")]
        public double HiddenEdgeAngleInDegrees
        {
            get => (double)this["HiddenEdgeAngleInDegrees"];
            set => this["HiddenEdgeAngleInDegrees"] = value;
        }

        /// <summary>
        /// Values given by name through SetNamedOptions must use the same spelling as this default,
        /// AutoCAD_2010, because Enum.Parse there is case-sensitive.
        /// </summary>
        [Category("DWG Export Preferences")]
        [DisplayName("Save Version")]
        [Description("Allows the exported DWG file to be compatibile with earlier versions AutoCAD")]
        [DefaultSettingValue("AutoCAD_2010")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.SaveVersion")]
        public EDwgSaveVersion SaveVersion
        {
            get => (EDwgSaveVersion)this["SaveVersion"];
            set => this["SaveVersion"] = value;
        }

        /// <summary>
        /// Defaults to false, so placement transforms from the default view are not applied unless
        /// a user turns this on.
        /// </summary>
        [Category("DWG Export Preferences")]
        [DisplayName("Use default view placements")]
        [Description("If checked, the placement transforms specified in the default view are applied to the DWG nodes.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [PreferenceKey("Selmevex.Core.CadAdapter.Export.Dwg.UseDefaultViewPlacements")]
        public bool UseDefaultViewPlacements
        {
            get => (bool)this["UseDefaultViewPlacements"];
            set => this["UseDefaultViewPlacements"] = value;
        }
    }
}
