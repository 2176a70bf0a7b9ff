/*
 * Declares the add-in's user-scoped settings through ApplicationSettingsBase, mostly for PDF
 * publishing plus one import option. Each property reads and writes the base class indexer under a
 * key equal to its own name and casts the stored object to the property type, so a key that does
 * not match a declared setting, or a stored value of another type, fails at run time. Defaults are
 * given as strings in DefaultSettingValue and converted to the property type when no user value
 * exists. Changes stay in memory until the base class Save is called.
 */
namespace Selmevex.Core.Solidworks.Addin
{
	using System.ComponentModel;
	using System.Configuration;
	using System.Drawing;
	using System.Windows.Forms;
	using static RecipeCreator;

	/// <summary>
	///     Addin Settings
	/// </summary>
	public class AddInPreferences : ApplicationSettingsBase
	{
		[Category("PDF Publishing")]
		[DisplayName("Template File")]
		[Description("The full path of the file that will be used as the PDF template.")]
		[DefaultSettingValue("")]
		[UserScopedSetting]
		public string PdfTemplatePath
		{
			get { return (string)this["PdfTemplatePath"]; }
			set { this["PdfTemplatePath"] = value; }
		}

		[Category("PDF Publishing")]
		[DisplayName("Output Path")]
		[Description("The PDF output path.")]
		[DefaultSettingValue("")]
		[UserScopedSetting]
		public string OutputPath
		{
			get { return (string)this["OutputPath"]; }
			set { this["OutputPath"] = value; }
		}

		[Category("PDF Publishing")]
		[DisplayName("Remember Output Path")]
		[Description("Set this to true to use the specified output path by default.")]
		[DefaultSettingValue("False")]
		[UserScopedSetting]
		public bool RememberOutputPath
		{
			get { return (bool)this["RememberOutputPath"]; }
			set { this["RememberOutputPath"] = value; }
		}

		/// <summary>
		/// The default text is parsed as a member name of the Scope enum, which comes in through
		/// the static using of RecipeCreator; the two Scope settings below work the same way.
		/// </summary>
		[Category("PDF Publishing")]
		[DefaultSettingValue("TopLevel")]
		[UserScopedSetting]
		public Scope ExportGdtScope 
		{
			get { return (Scope)this["ExportGdtScope"]; }
			set { this["ExportGdtScope"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("TopLevel")]
		[UserScopedSetting]
		public Scope ExportSupplementalGeometryScope
		{
			get { return (Scope)this["ExportSupplementalGeometryScope"]; }
			set { this["ExportSupplementalGeometryScope"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("TopLevel")]
		[UserScopedSetting]
		public Scope ExportAttributeScope
		{
			get { return (Scope)this["ExportAttributeScope"]; }
			set { this["ExportAttributeScope"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("False")]
		[UserScopedSetting]
		public bool ExportVisualizationDataOnly
		{
			get { return (bool)this["ExportVisualizationDataOnly"]; }
			set { this["ExportVisualizationDataOnly"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("Medium")]
		[UserScopedSetting]
		public Quality ExportVisualizationMeshQuality
		{
			get { return (Quality)this["ExportVisualizationMeshQuality"]; }
			set { this["ExportVisualizationMeshQuality"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("False")]
		[UserScopedSetting]
		public bool AttachStepFileToPdf
		{
			get { return (bool)this["AttachStepFileToPdf"]; }
			set { this["AttachStepFileToPdf"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("True")]
		[UserScopedSetting]
		public bool OpenPdfAutomatically
		{
			get { return (bool)this["OpenPdfAutomatically"]; }
			set { this["OpenPdfAutomatically"] = value; }
		}

		/// <summary>
		/// The default is an integer in text form, which the settings type conversion turns into a
		/// Color.
		/// </summary>
		[Category("PDF Publishing")]
		[DefaultSettingValue("-3613456")]
		[UserScopedSetting]
		public Color SceneBackgroundColor
		{
			get { return (Color)this["SceneBackgroundColor"]; }
			set { this["SceneBackgroundColor"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("true")]
		[UserScopedSetting]
		public bool ToolbarVisible
		{
			get { return (bool)this["ToolbarVisible"]; }
			set { this["ToolbarVisible"] = value; }
		}

		/// <summary>
		/// The default is the XML-serialized form of an empty int array, so a new user starts with
		/// zero custom colors rather than null.
		/// </summary>
		[Category("PDF Publishing")]
		[DefaultSettingValue("<ArrayOfInt />")]
		[UserScopedSetting]
		public int[] CustomColors
		{
			get { return (int[])this["CustomColors"]; }
			set { this["CustomColors"] = value; }
		}

		/// <summary>
		/// Holds the section order as semicolon-separated entries of section id, attach flag and
		/// embed flag, the same text ObjectOrderViewModel.ToString writes and InitFromString reads.
		/// The default lists all five sections with attach off and embed on.
		/// </summary>
		[Category("PDF Publishing")]
		[DefaultSettingValue("TitleBlock,false,true;Template,false,true;BomTables,false,true;Objects,false,true;ExternalContent,false,true")]
		[UserScopedSetting]
		public string ObjectOrder
		{
			get { return (string)this["ObjectOrder"]; }
			set { this["ObjectOrder"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("false")]
		[UserScopedSetting]
		public bool ExportEmptyParts
		{
			get { return (bool)this["ExportEmptyParts"]; }
			set { this["ExportEmptyParts"] = value; }
		}

		[Category("PDF Import")]
		[DefaultSettingValue("false")]
		[UserScopedSetting]
		public bool RepairImportedData
		{
			get { return (bool)this["RepairImportedData"]; }
			set { this["RepairImportedData"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("True")]
		[UserScopedSetting]
		public bool FitViewsToVisibleGDT
		{
			get { return (bool)this["FitViewsToVisibleGDT"]; }
			set { this["FitViewsToVisibleGDT"] = value; }
		}

		[Category("PDF Publishing")]
		[DefaultSettingValue("True")]
		[UserScopedSetting]
		public bool OptimizeForReader11
		{
			get { return (bool)this["OptimizeForReader11"]; }
			set { this["OptimizeForReader11"] = value; }
		}
	}
}
