/*
 * Holds two user-scoped boolean preferences for 3DXML export, restructuring by layer and using
 * default-view placements, both false by default. Each is stored in the settings indexer under its
 * property name and is tagged with a PreferenceKey constant for lookup elsewhere.
 */
using System;
using System.ComponentModel;
using System.Configuration;

using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Formats;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
    public class Ds3dXmlFileFormatExportPreferences : CoreApplicationSettings
    {
        public const String UseDefaultViewPlacementsKey = "Selmevex.Core.CadAdapter.Export.3dxml.UseDefaultViewPlacements";
        public const String RestructureByLayerKey = "Selmevex.Core.CadAdapter.Export.3dxml.RestructureByLayer";

        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        [PreferenceKey(RestructureByLayerKey)]
        [Category("3D XML Export Preferences")]
        [DisplayName("Restructure by layer")]
        [Description("If checked, the 3DXML file is restructured based on each part's layer attribute.")]
        public bool RestructureByLayer
        {
            get
            {
                // The cast assumes the stored value is a bool; when nothing is stored,
                // DefaultSettingValue supplies "false".
                return (bool)this["RestructureByLayer"];
            }
            set
            {
                this["RestructureByLayer"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("false")]
        [PreferenceKey(UseDefaultViewPlacementsKey)]
        [Category("3D XML Export Preferences")]
        [DisplayName("Use default view placements")]
        [Description("If checked, the placement transforms specified in the default view are applied to the 3DXML instances.")]
        public bool UseDefaultViewPlacements
        {
            get
            {
                // The indexer key is the property name, not UseDefaultViewPlacementsKey, which is
                // attached only through the PreferenceKey attribute.
                return (bool)this["UseDefaultViewPlacements"];
            }
            set
            {
                this["UseDefaultViewPlacements"] = value;
            }
        }
    }
}
