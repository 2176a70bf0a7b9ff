/*
 * Defines a user-scoped settings class for the NX Advanced MBD import. Each typed property reads
 * and writes one entry of the inherited string indexer, and its attributes supply a preference
 * key, a property-grid category, label and description, a string default and user scope. The
 * constructor passes the eight tessellation and cross-section property names to
 * ChangeBrowsableState with true. AcceptVisitor looks up the preference keys of seven import
 * options by property name. It hands each key, the current value and a write-back setter to an
 * IRecipeVisitor; the remaining properties are not passed to the visitor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// NX Advanced MBD import preferences for the 3DX NX Advanced MBD Import Service
    /// </summary>
    public class NXAdvancedFileFormatImportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// These seven constants are full preference keys used as the second PreferenceKey argument
        /// of the matching properties, each referenced exactly once. All other properties spell
        /// their keys as string literals, so editing a constant here changes the key of one
        /// property only.
        /// </summary>
        private const string MeshChordHeightKey = "Selmevex.Core.CadAdapter.Import.MeshChordHeight";
        private const string MeshFacetAngleKey = "Selmevex.Core.CadAdapter.Import.MeshFacetAngle";
        private const string PmiImportScopeKey = "Selmevex.Core.CadAdapter.Import.PmiScope";
        private const string AttributeImportScopeKey = "Selmevex.Core.CadAdapter.Import.AttributesScope";
        private const string DisableTablesAndLegacyPMIKey = "Selmevex.Core.CadAdapter.Import.DisableTablesAndLegacyPMI";
        private const string SupplementalGeometryImportScopeKey = "Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope";
        private const string CleanControlCharactersFromAttributesKey = "Selmevex.Core.CadAdapter.Import.CleanControlCharactersFromAttributes";

        /// <summary>
        /// Constructs a new NX Advanced MBD preferences object.
        /// </summary>
        public NXAdvancedFileFormatImportPreferences()
        {
            // Browseable properties are disabled by default
            ChangeMeshSettingsBrowsableState(true);
        }

        /// <summary>
        /// Sends one flag for eight properties to ChangeBrowsableState, naming each with nameof so
        /// a property rename keeps the string in step. Six of the eight (all except
        /// CrossSectionCapColor and UsePartOccurrenceColor) declare Browsable(false). The
        /// constructor still passes true for all of them. WindowXYRatio and
        /// DeleteComponentsWithEmptyReferenceSets also declare Browsable(false) but are not in this
        /// list.
        /// </summary>
        private void ChangeMeshSettingsBrowsableState(bool value)
        {
            // The first two names here carry RefreshProperties.All; the rest are plain
            // tessellation and cap options.
            ChangeBrowsableState(nameof(IncorporateClippingPlanes), value);
            ChangeBrowsableState(nameof(JoinVertexData), value);
            ChangeBrowsableState(nameof(MeshChordHeight), value);
            ChangeBrowsableState(nameof(MeshFacetAngle), value);
            ChangeBrowsableState(nameof(HeavyWeightMeshSections), value);
            ChangeBrowsableState(nameof(CrossSectionCapColor), value);
            ChangeBrowsableState(nameof(CompressClippingPlaneCaps), value);
            ChangeBrowsableState(nameof(UsePartOccurrenceColor), value);
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("CrossSectionCapColor", "Selmevex.Core.CadAdapter.Import.CrossSectionCapColor")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Cross-section Cap Color")]
        [Description("The color to use for cross-section caps.")]
        [DefaultSettingValue("-7876870")]
        [UserScopedSetting]
        [Browsable(true)]
        public System.Drawing.Color CrossSectionCapColor
        {
            // Every property in this class indexes with a string equal to its own name, and its
            // setter writes the same string, so the property name, getter key and setter key must
            // change together. The cast requires the stored object to be a Color; any other stored
            // type throws InvalidCastException.
            get { return (System.Drawing.Color)this["CrossSectionCapColor"]; }
            // No validation happens here; any Color value is stored as given.
            set { this["CrossSectionCapColor"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("UsePartOccurrenceColor", "Selmevex.Core.CadAdapter.Import.UsePartOccurrenceColor")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Use Part Occurrence Color for Cross-section Caps")]
        [Description("When this setting is enabled, the part's occurrence color will be used for the cross-section cap.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool UsePartOccurrenceColor
        {
            // Default false. Nothing in this class links this flag to CrossSectionCapColor; both
            // are stored and read independently.
            get { return (bool)this["UsePartOccurrenceColor"]; }
            set { this["UsePartOccurrenceColor"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("DisableTablesAndLegacyPMI", DisableTablesAndLegacyPMIKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Disable import of Tables and Legacy PMI")]
        [Description("When checked, Tables and Legacy PMI will NOT be imported with the part.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool DisableTablesAndLegacyPMI
        {
            // A negative flag: true turns the import of tables and legacy PMI off, false (the
            // default) leaves it on. It is one of the seven values offered to the recipe visitor.
            get { return (bool)this["DisableTablesAndLegacyPMI"]; }
            set { this["DisableTablesAndLegacyPMI"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("CompressClippingPlaneCaps", "Selmevex.Core.CadAdapter.Import.CompressClippingPlaneCaps")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Compress Cross-section Caps")]
        [Description("Reduce file size by compressing cross-section caps")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(false)]
        public bool CompressClippingPlaneCaps
        {
            // Defaults to true and declares Browsable(false), yet it is among the names the
            // constructor passes to ChangeBrowsableState with true. It is not visited by
            // AcceptVisitor.
            get { return (bool)this["CompressClippingPlaneCaps"]; }
            set { this["CompressClippingPlaneCaps"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("IncorporateClippingPlanes", "Selmevex.Core.CadAdapter.Import.IncorporateClippingPlanes")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Incorporate Planar Sections into Tessellation")]
        [Description("If checked, the tessellation will contain points from planar section curves")]
        [DefaultSettingValue("false")]
        [RefreshProperties(RefreshProperties.All)]
        [UserScopedSetting]
        [Browsable(false)]
        public bool IncorporateClippingPlanes
        {
            // RefreshProperties.All makes a PropertyGrid re-query every property after this value
            // changes, so the displayed state of the other rows is updated too.
            get { return (bool)this["IncorporateClippingPlanes"]; }
            set { this["IncorporateClippingPlanes"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("JoinVertexData", "Selmevex.Core.CadAdapter.Import.JoinVertexData")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Join Vertex Data")]
        [Description("If checked, the tessellation will join vertices that are the same")]
        [DefaultSettingValue("false")]
        [RefreshProperties(RefreshProperties.All)]
        [UserScopedSetting]
        [Browsable(false)]
        public bool JoinVertexData
        {
            // Carries the same RefreshProperties.All behaviour as IncorporateClippingPlanes, and
            // its default is also false.
            get { return (bool)this["JoinVertexData"]; }
            set { this["JoinVertexData"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("MeshChordHeight", MeshChordHeightKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Tessellation Chord Height")]
        [Description("Specifies the maximum chord height in meters. A value of zero means that the chord height preference is inactive.")]
        [DefaultSettingValue("0.001")]
        [UserScopedSetting]
        [Browsable(false)]
        public double MeshChordHeight
        {
            // Meters, per the description: the default 0.001 is one millimetre, and zero switches
            // the limit off. The setter stores any double without a range check, so negative
            // values are not rejected here.
            get { return ((double)this["MeshChordHeight"]); }
            // Written back by the visitor's setter lambda in AcceptVisitor as well as by direct
            // assignment.
            set { this["MeshChordHeight"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("MeshFacetAngle", MeshFacetAngleKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Tessellation Angle")]
        [Description("Specifies the maximum angle between facets in degrees. A value of zero means that the facet angle preference is inactive.")]
        [DefaultSettingValue("15")]
        [UserScopedSetting]
        [Browsable(false)]
        public double MeshFacetAngle
        {
            // Degrees, per the description: with the default 15, a 15-degree bound between facets
            // applies, and zero switches it off. Like the chord height, any double is accepted by
            // the setter.
            get { return ((double)this["MeshFacetAngle"]); }
            set { this["MeshFacetAngle"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("HeavyWeightMeshSections", "Selmevex.Core.CadAdapter.Import.HeavyWeightMeshSections")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Tessellated Brep Control Preferences")]
        [DisplayName("Import Complex Lightweight Sections as Cut Bodies")]
        [Description("Creates additional geometry to represent complex lightweight sections for PDF, such as two parallel planes and box sections.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(false)]
        public bool HeavyWeightMeshSections
        {
            // Default false. It declares Browsable(false) but is passed true by the constructor,
            // and it is not offered to the recipe visitor.
            get { return ((bool)this["HeavyWeightMeshSections"]); }
            set { this["HeavyWeightMeshSections"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("PmiImportScope", PmiImportScopeKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import GD&T")]
        [Description("Specifies whether to import GD&T data from top level component or all components or none.")]
        [DefaultSettingValue("TopLevel")]
        [UserScopedSetting]
        [Browsable(true)]
        public EScope PmiImportScope
        {
            // The default text "TopLevel" has to be the name of an EScope member for the string
            // default to become an enum value. The getter cast requires a stored EScope.
            get
            {
                return (EScope)this["PmiImportScope"];
            }
            set
            {
                // Also set through the visitor's write-back lambda, so recipe playback can replace
                // the scope.
                this["PmiImportScope"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("AttributeImportScope", AttributeImportScopeKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import Attributes")]
        [Description("Specifies whether to import attributes data from top level component or all components or none.")]
        [DefaultSettingValue("All")]
        [UserScopedSetting]
        [Browsable(true)]
        public EScope AttributeImportScope
        {
            // Same EScope pattern as PmiImportScope, but the default is "All" rather than
            // "TopLevel".
            get
            {
                return (EScope)this["AttributeImportScope"];
            }
            set
            {
                this["AttributeImportScope"] = value;
            }
        }

        /// <summary>
        /// The only property here with a one-argument PreferenceKey and no Browsable attribute.
        /// Under System.ComponentModel, a missing BrowsableAttribute counts as browsable. It is not
        /// visited by AcceptVisitor and defaults to false.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.PreserveImportedAttributeNames")]
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Preserve Top-Level Attribute Names")]
        [Description("Enable this option to preserve the names of imported top-level attributes if child components contain attributes of the same name and a different attribute type. " +
            "In an assembly, components may have attributes that share the same name but may have different data types due to attribute schema changes over the lifecycle of a product where an attribute data type may be changed from (for example) Float to String. This option is disabled by default.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        public bool PreserveImportedAttributeNames
        {
            get
            {
                // The cast requires a stored bool, as with the other flags.
                return (bool)this["PreserveImportedAttributeNames"];
            }
            set
            {
                this["PreserveImportedAttributeNames"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("SupplementalGeometryImportScope", SupplementalGeometryImportScopeKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import Supplemental Geometry")]
        [Description("Specifies whether to import supplemental geometry data (e.g. datum planes, coord systems) from top level component or all components or none.")]
        [DefaultSettingValue("TopLevel")]
        [UserScopedSetting]
        [Browsable(true)]
        public EScope SupplementalGeometryImportScope
        {
            // Third EScope option, defaulting to "TopLevel" like the GD&T scope. It is offered to
            // the visitor between DisableTablesAndLegacyPMI and
            // CleanControlCharactersFromAttributes.
            get
            {
                return (EScope)this["SupplementalGeometryImportScope"];
            }
            set
            {
                this["SupplementalGeometryImportScope"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("CleanControlCharactersFromAttributesKey", CleanControlCharactersFromAttributesKey)]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Remove Control Characters in Attribute Strings")]
        [Description("Specifies whether to remove control <typesetting> characters in attribute strings.")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool CleanControlCharactersFromAttributes
        {
            // Defaults to true, so attribute strings are cleaned unless a user or recipe turns
            // this off. It is the last value AcceptVisitor offers.
            get
            {
                return (bool)this["CleanControlCharactersFromAttributes"];
            }
            set
            {
                this["CleanControlCharactersFromAttributes"] = value;
            }
        }

        [PreferenceKey("LayerCategoryFilter", "Selmevex.Core.CadAdapter.Import.LayerCategoryFilter")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import Layer Categories")]
        [Description("By default all visible layers are imported. Specify layer categories to import only the layers in those categories. Multiple layer categories can be specified, separated by a semicolon.")]
        [DefaultSettingValue("")]
        [UserScopedSetting]
        [Browsable(true)]
        public string ImportLayers
        {
            // Holds a semicolon-separated list of layer category names; for example, "A;B" names
            // two categories. The empty default stands for the description's case of importing all
            // visible layers.
            get
            {
                return (string)this["ImportLayers"];
            }
            set
            {
                // Any string is stored as given, with no trimming or splitting at this level.
                this["ImportLayers"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("ImportReferenceSetsOrder", "Selmevex.Core.CadAdapter.Import.ImportReferenceSetsOrder")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import Reference Sets")]
        [Description("Specify name of the reference sets in hierarchal order to be used when opening assemblies. Multiple reference sets needs to be separated by a semicolon.")]
        [DefaultSettingValue("As Saved;Entire Part;Empty;Use Model")]
        [UserScopedSetting]
        [Browsable(true)]
        public string ImportReferenceSetsOrder
        {
            // The default lists four reference-set names in order of preference: As Saved, Entire
            // Part, Empty, Use Model. The order of names in the string is the hierarchy the
            // description refers to.
            get
            {
                return (string)this["ImportReferenceSetsOrder"];
            }
            set
            {
                this["ImportReferenceSetsOrder"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("ApplyReferenceSetsToAllAssemblyLevels", "Selmevex.Core.CadAdapter.Import.ApplyReferenceSetsToAllAssemblyLevels")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Apply Reference Sets to All Assembly Levels")]
        [Description("If selected, searches for the reference sets specified in [Import Reference Sets] option beyond sub assemblies to parts.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool ApplyReferenceSetsToAllAssemblyLevels
        {
            get
            {
                // Default false. It widens where the names from ImportReferenceSetsOrder are
                // searched, per the description, and is not visited by AcceptVisitor.
                return (bool)this["ApplyReferenceSetsToAllAssemblyLevels"];
            }
            set
            {
                this["ApplyReferenceSetsToAllAssemblyLevels"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("MergeBodies", "Selmevex.Core.CadAdapter.Import.MergeBodies")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Merge multiple bodies into one part")]
        [Description("If selected, if there are multiple bodies in NX part, it will be merged into one part.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool MergeBodies
        {
            get
            {
                // Default false, so multiple bodies in a part are left separate unless this is
                // enabled.
                return (bool)this["MergeBodies"];
            }
            set
            {
                this["MergeBodies"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("ImportCutViews", "Selmevex.Core.CadAdapter.Import.ImportCutViews")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Import Section Views")]
        [Description("If selected, import section views from top level assembly or part.")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool ImportCutViews
        {
            get
            {
                // Default false, so section views are skipped unless this is enabled.
                return (bool)this["ImportCutViews"];
            }
            set
            {
                this["ImportCutViews"] = value;
            }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("WindowXYRatio", "Selmevex.Core.CadAdapter.Import.WindowXYRatio")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("View Window Aspect Ratio")]
        [Description("Specifies the width/height aspect ratio of the target 3D window which helps ensure accurate zooms and pixel-perfect publishing to PDF. A value of zero means that the preference is off. A landscape window should have a value greater than 1. E.g. For a 16:10 aspect ratio, set the value to 1.6. A portrait window should have a value less than 1.")]
        [DefaultSettingValue("0.0")]
        [UserScopedSetting]
        [Browsable(false)]
        public double WindowXYRatio
        {
            // A width/height quotient: a 1920 by 1200 window gives 1.6, and a 1080 by 1920
            // portrait window gives 0.5625. The default 0.0 means the option is off. It declares
            // Browsable(false) and is not in the constructor's list.
            get { return ((double)this["WindowXYRatio"]); }
            set { this["WindowXYRatio"] = value; }
        }

        // Use a key for the property that matches the preference key
        [PreferenceKey("DeleteComponentsWithEmptyReferenceSets", "Selmevex.Core.CadAdapter.Import.DeleteComponentsWithEmptyReferenceSets")]

        // Annotate the property with UI settings
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Suppress Components with Empty Reference Sets")]
        [Description("Suppress Components in which all occurrences have ReferenceSet = Empty.  This may allow the import to succeed in some cases with complex assemblies")]
        [DefaultSettingValue("false")]
        [UserScopedSetting]
        [Browsable(false)]
        public bool DeleteComponentsWithEmptyReferenceSets
        {
            // Default false. It declares Browsable(false), is not in the constructor's list, and
            // is not visited by AcceptVisitor.
            get { return ((bool)this["DeleteComponentsWithEmptyReferenceSets"]); }
            set { this["DeleteComponentsWithEmptyReferenceSets"] = value; }
        }

        /// <summary>
        /// No comment separates the key from the UI attributes here, but the attribute set matches
        /// the other import options.
        /// </summary>
        [PreferenceKey("ImportFilterShownInViews", "Selmevex.Core.CadAdapter.Import.ImportFilterShownInViews")]
        [Category("NX Advanced MBD Import Preferences")]
        [DisplayName("Filter Entities in Views")]
        [Description("Only import entities which are visible in at least one imported view")]
        [DefaultSettingValue("true")]
        [UserScopedSetting]
        [Browsable(true)]
        public bool ImportFilterShownInViews
        {
            get
            {
                // Default true, so entity filtering by view visibility is on unless disabled.
                return (bool)this["ImportFilterShownInViews"];
            }
            set
            {
                this["ImportFilterShownInViews"] = value;
            }
        }

        /// <summary>
        /// Applies this preferences object to the preference option mapper
        /// </summary>
        /// <param name="owningActionInfo"></param>
        /// <param name="formatId"></param>
        public override void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor)
        {
            // The returned dictionary is indexed below by property name through nameof. A name
            // absent from it makes the Dictionary indexer throw KeyNotFoundException, which stops
            // the method before any later preference reaches the visitor. A null visitor throws
            // NullReferenceException at the first call.
            Dictionary<string, PreferenceKeyAttribute> keys = PreferenceOptionMapper.GetKeys(this);
            // Each call passes the PreferenceKey attribute, the value as read at this moment and a
            // lambda that assigns through the property setter. A visitor that supplies a new value
            // therefore writes it into this object's indexer entry.
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(MeshChordHeight)], MeshChordHeight, (val) => MeshChordHeight = val);
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(MeshFacetAngle)], MeshFacetAngle, (val) => MeshFacetAngle = val);
            // The EScope options use the same call shape as the doubles and bools, so each
            // lambda's parameter has the type of its property.
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(PmiImportScope)], PmiImportScope, (val) => PmiImportScope = val);
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(AttributeImportScope)], AttributeImportScope, (val) => AttributeImportScope = val);
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(DisableTablesAndLegacyPMI)], DisableTablesAndLegacyPMI, (val) => DisableTablesAndLegacyPMI = val);
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(SupplementalGeometryImportScope)], SupplementalGeometryImportScope, (val) => SupplementalGeometryImportScope = val);
            // Visits run in this fixed order: chord height, facet angle, GD&T scope, attribute
            // scope, tables flag, supplemental geometry scope, control-character cleaning. Only
            // these seven properties are offered; the other properties of this class are not
            // visited.
            visitor.VisitSimplePreference(owningActionInfo, formatId, keys[nameof(CleanControlCharactersFromAttributes)], CleanControlCharactersFromAttributes, (val) => CleanControlCharactersFromAttributes = val);
        }
    }
}
