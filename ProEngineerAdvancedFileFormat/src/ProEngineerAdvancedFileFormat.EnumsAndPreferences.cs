/*
 * Declares private enums that give fixed integer codes to annotation kinds, plane annotation types
 * and simplified-representation actions, plus a nested settings class of user-scoped boolean
 * display preferences. Each preference property reads and writes the inherited settings indexer
 * under its own name. AcceptVisitor hands a set of import preferences to a recipe visitor, each
 * with its current value and a setter that writes back into this same instance.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using System.Collections.Generic;
using Microsoft.Extensions.Logging.Abstractions;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	public partial class ProEngineerAdvancedFileFormat : CadFileFormat
	{
		/// <summary>
		/// VALBEZA CadBuilder assigns all features integer id's based on their defining ID_TABLE entry.
		/// </summary>
		private enum ProGdtType
		{
			/// <summary>
			/// Only ProNote is given a value; each later member counts up by one, so ProDimension
			/// is 701 and ProTable is 711.
			/// </summary>
			ProNote = 700,
			ProDimension,
			ProRefDimension,
			ProFeatureControlFrame,
			ProDatumTarget,
			ProLineWeld,
			ProSpotWeld,
			ProSurfaceFinish,
			ProSymbolInstance,
			ProDatumFeatureSymbol,
			ProCosmeticThread,
			ProTable,
			/// <summary>
			/// The explicit 666 sits below the 700–711 run, so it cannot collide with any of those
			/// codes.
			/// </summary>
			Unknown = 666
		}
		
		/// <summary>
		/// Not in doc, but from header file: Designates whether a plane annotation is 3D or flat-to-screen
		/// </summary>
		private enum ProPlaneType
		{
			/// <summary>
			/// ProPlaneFlatToScreen takes the next value, 223; inserting or reordering members
			/// would shift it.
			/// </summary>
			ProPlane3D = 222,
			ProPlaneFlatToScreen
		}

		/// <summary>
		/// VALBEZA assigns custom behaviors to models whose feature tree is undone beyond a given position.
		/// This enum is a subset of those types -- see VALBEZA Toolkit docs for complete list of numeric types (add/edit to list below)
		/// </summary>
		private enum ProSimpRepActionType
		{
			/// <summary>
			/// The members run from 0 to 10, ending with PRO_SIMPREP_LIGHT_GRAPH = 10. Appending
			/// new types keeps these values stable; inserting one in the middle shifts every member
			/// after it.
			/// </summary>
			PRO_SIMPREP_NONE = 0,
			PRO_SIMPREP_REVERSE,
			PRO_SIMPREP_INCLUDE,
			PRO_SIMPREP_EXCLUDE,
			PRO_SIMPREP_SUBSTITUTE,
			PRO_SIMPREP_GEOM,
			PRO_SIMPREP_GRAPHICS,
			PRO_SIMPREP_SYMB,
			PRO_SIMPREP_BOUNDBOX,
			PRO_SIMPREP_DEFENV,
			PRO_SIMPREP_LIGHT_GRAPH
		};

		private partial class ProEngineerAdvancedFileFormatImportPreferences : CoreApplicationSettings
		{
			/// <summary>
			/// Each preference's default is the string "false" and Browsable(false) hides it from
			/// property grids. The getter casts the stored object straight to bool, so a stored
			/// value of another type throws InvalidCastException.
			/// </summary>
			[Category("More Import Options: Supplemental Geometry Default Display Preferences")]
			[DisplayName("Display Datum Csys")]
			[Description("This setting defines the default display state for datum Csys in combined views. The default may be overridden by Layer States.")]
			[DefaultSettingValue("false"), PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayDatumCsys"), UserScopedSettingAttribute, Browsable(false)]
			public bool DisplayDatumCsys
			{
				// The indexer key is the property's own name, and the getter and setter must use
				// the same string.
				get { return (bool)this["DisplayDatumCsys"]; }
				set { this["DisplayDatumCsys"] = value; }
			}

			[Category("More Import Options: Supplemental Geometry Default Display Preferences")]
			[DisplayName("Display Quilt Surfaces")]
			[Description("This setting defines the default display state for quilt surfaces in combined views. The default may be overridden by Layer States.")]
			[DefaultSettingValue("false"), PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayQuilts"), UserScopedSettingAttribute, Browsable(false)]
			public bool DisplayQuilts
			{
				get { return (bool)this["DisplayQuilts"]; }
				set { this["DisplayQuilts"] = value; }
			}

			[Category("More Import Options: Supplemental Geometry Default Display Preferences")]
			[DisplayName("Display Cosmetic Curves")]
			[Description("This setting defines the default display state for cosmetic curves in combined views. The default may be overridden by Layer States.")]
			[DefaultSettingValue("false"), PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.DisplayCurves"), UserScopedSettingAttribute, Browsable(false)]
			public bool DisplayCurves
			{
				get { return (bool)this["DisplayCurves"]; }
				set { this["DisplayCurves"] = value; }
			}

			/// <summary>
			/// Unlike the three display settings above, this preference has no Category attribute.
			/// </summary>
			[DisplayName("SearchProgramFiles")]
			[Description("Search Program Files for VALBEZA installation -- allows for a misconfigured config file.")]
			[DefaultSettingValue("false"), PreferenceKey("Selmevex.Core.CadAdapter.ProEngineerAdvanced.SearchProgramFiles"), UserScopedSettingAttribute, Browsable(false)]
			public bool SearchProgramFiles
			{
				get { return (bool)this["SearchProgramFiles"]; }
				set { this["SearchProgramFiles"] = value; }
			}

			/// <summary>
			/// Fetches a map from property name to PreferenceKeyAttribute, then visits one
			/// preference per line with its key, current value and a setter. Each name must be a
			/// key in that map, or the dictionary indexer throws KeyNotFoundException.
			/// </summary>
			public override void AcceptVisitor(ActionInfo owningActionInfo, FormatId formatId, IRecipeVisitor visitor)
			{
				Dictionary<string, PreferenceKeyAttribute> keys = PreferenceOptionMapper.GetKeys(this);
				// Each lambda captures this, so a value the visitor sets is written back into this
				// settings instance.
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["MeshChordHeight"], this.MeshChordHeight, val => this.MeshChordHeight = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["MeshAngleControl"], this.MeshAngleControl, val => this.MeshAngleControl = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["PmiImportScope"], this.PmiImportScope, val => this.PmiImportScope = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["AttributeImportScope"], this.AttributeImportScope, val => this.AttributeImportScope = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["SupplementalGeometryImportScope"], this.SupplementalGeometryImportScope, val => this.SupplementalGeometryImportScope = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["FamilyInstanceName"], this.FamilyInstanceName, val => this.FamilyInstanceName = val);
				visitor.VisitSimplePreference(owningActionInfo, formatId, keys["SimplifiedRepName"], this.SimplifiedRepName, val => this.SimplifiedRepName = val);
			}
		}
	}
}
