using System;
using System.ComponentModel;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    /// <summary>
    /// Defines the import preferences for the SolidWorks file format
    /// </summary>
    public class SWAdvancedFileFormatImportPreferences : CoreApplicationSettings
    {
        /// <summary>
        /// The GD&T scope determines which parts to import GD&T
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.PmiScope")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Import GD&T")]
        [Description("Specifies whether to import GD&T data from top level component or all components or none.")]
        [System.Configuration.DefaultSettingValue("TopLevel")]
        [System.Configuration.UserScopedSetting()]
        public EScope PmiImportScope
        {
            // The indexer keys are the property names, not the PreferenceKey strings.
            get { return (EScope)this["PmiImportScope"]; }
            set { this["PmiImportScope"] = value; }
        }

        /// <summary>
        /// The Attributes scope determines which parts to import attribute data
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.AttributesScope")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Import Attributes")]
        [Description(
            "Specifies whether to import attributes data from top level component or all components or none.")]
        [System.Configuration.DefaultSettingValue("All")]
        [System.Configuration.UserScopedSetting()]
        public EScope AttributeImportScope
        {
            // The default is All, whereas GD&T and supplemental geometry default to TopLevel.
            get { return (EScope)this["AttributeImportScope"]; }
            set { this["AttributeImportScope"] = value; }
        }

        /// <summary>
        /// Indicates whether to preserve the names of imported top-level attributes if child components contain attributes
        /// of the same name and a different attribute type.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.PreserveImportedAttributeNames")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Preserve Top-Level Attribute Names")]
        [Description("Enable this option to preserve the names of imported top-level attributes if " +
                     "child components contain attributes of the same name and a different attribute type. " +
                     "In an assembly, components may have attributes that share the same name but may have " +
                     "different data types due to attribute schema changes over the lifecycle of a product " +
                     "where an attribute data type may be changed from (for example) Float to String. " +
                     "This option is disabled by default.")]
        [System.Configuration.DefaultSettingValue("false")]
        [System.Configuration.UserScopedSetting()]
        public bool PreserveImportedAttributeNames
        {
            // False by default, so top-level attribute names are not preserved unless this is
            // enabled.
            get { return (bool)this["PreserveImportedAttributeNames"]; }
            set { this["PreserveImportedAttributeNames"] = value; }
        }

        /// <summary>
        /// The supplemental geometry scope determines which parts to import supplemental geometry
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Import Supplemental Geometry")]
        [Description("Specifies whether to import supplemental geometry data (e.g. datum planes, axis, coord systems) from top level component or all components or none.")]
        [System.Configuration.DefaultSettingValue("TopLevel")]
        [System.Configuration.UserScopedSetting()]
        public EScope SupplementalGeometryImportScope
        {
            // Uses the same EScope choices as the other scope settings: top level, all components,
            // or none.
            get { return (EScope)this["SupplementalGeometryImportScope"]; }
            set { this["SupplementalGeometryImportScope"] = value; }
        }

        /// <summary>
        /// When this preference is enabled, we will generate views to fit the elements
        /// this means our views will be "tight" to the model.  When this preference
        /// is disabled, our views will be less tight to the model.  We have a border
        /// that we leave by default.
        /// </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Fit Views to Visible GD&T")]
        [Description("If enabled, generated views will fit to visible GD&T.  If disabled, generated views will fit all model data and GD&T.")]
        [System.Configuration.DefaultSettingValue("true")]
        [System.Configuration.UserScopedSetting()]
        public bool FitViewsToVisibleGDT
        {
            // True means views fit the visible GD&T only; false means they fit all model data.
            get { return (bool)this["FitViewsToVisibleGDT"]; }
            set { this["FitViewsToVisibleGDT"] = value; }
        }

        /// <summary>Specifies whether to export the Title Block as a PDF file.</summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Generate PDF for TitleBlock")]
        [Description("Specifies whether to export title block as a PDF file.")]
        [System.Configuration.DefaultSettingValue("false")]
        [Browsable(false)]
        [System.Configuration.UserScopedSetting()]
        public bool GeneratePdfForTitleBlock
        {
            // Hidden from the property grid; it is set through SetNamedOptions under the same key.
            get { return (bool)this["GeneratePdfForTitleBlock"]; }
            set { this["GeneratePdfForTitleBlock"] = value; } 
        }

        /// <summary>Specifies whether to export the Bill of Materials as a PDF file.</summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Generate PDF for Bill Of Materials")]
        [Description("Specifies whether to export Bill of Materials as a PDF file.")]
        [System.Configuration.DefaultSettingValue("false")]
        [Browsable(false)]
        [System.Configuration.UserScopedSetting()]
        public bool GeneratePdfForBillOfMaterials
        {
            // Hidden from the property grid like the title block option; it is also set through
            // SetNamedOptions.
            get { return (bool) this["GeneratePdfForBillOfMaterials"]; }
            set
            {
                this["GeneratePdfForBillOfMaterials"] = value;
            }
        }

        /// <summary> Maximum chord height (mm) </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.ChordHeight")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Chord Height")]
        [Description("Maximum Chord Height specified in millimeters, smaller values give finer tessellation.  " +
                     "Be careful, setting this value too small for your model could result in extremely large tessellation sizes.\r\n" +
                     "Set to 0 to disable this constraint")]
        [System.Configuration.DefaultSettingValue("0")]
        [System.Configuration.UserScopedSetting()]
        [RefreshProperties(RefreshProperties.All)]
        public float ChordHeight
        {
            // Measured in millimetres. 0 disables the constraint, and no clamping is applied,
            // unlike AngleTolerance.
            get { return (float) this["ChordHeight"]; }
            set
            {
                this["ChordHeight"] = value;
            }
        }

        /// <summary> Maximum angle between two facets, lower values give higher detail </summary>
        [PreferenceKey("Selmevex.Core.CadAdapter.Import.AngleTolerance")]
        [Category("SolidWorks Advanced MBD Import Preferences")]
        [DisplayName("Angle Tolerance")]
        [Description("Maximum angle between two facets in tessellation.  Lower numbers give a more detailed tessellation.\r\n" +
                     "Set to 0 to disable this constraint")]
        [System.Configuration.DefaultSettingValue("0")]
        [System.Configuration.UserScopedSetting()]
        [RefreshProperties(RefreshProperties.All)]
        public float AngleTolerance
        {
            get { return (float)this["AngleTolerance"]; }
            // Clamped to the range 0 to 90, so -5 is stored as 0 and 120 as 90. 0 disables the
            // constraint.
            set { this["AngleTolerance"] = Math.Min(Math.Max(0f,value), 90); }
        }
    }
}
