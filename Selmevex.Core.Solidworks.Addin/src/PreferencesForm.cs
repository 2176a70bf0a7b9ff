using System;
using System.Drawing;
using System.Windows.Forms;
using static Selmevex.Core.Solidworks.Addin.RecipeCreator;

namespace Selmevex.Core.Solidworks.Addin
{
	/// <summary>
	/// The add-in's preferences dialog: what publishing a 3D PDF exports and how, the order of the
	/// PDF's sections, and how a 3D PDF is opened. The caller fills the properties, shows the
	/// dialog and, on OK, reads them back.
	/// </summary>
	public partial class PreferencesForm : Form
	{
		private readonly ObjectOrderViewModel objectOrderViewModel = new ObjectOrderViewModel();
		private Color sceneBackgroundColor;

		public PreferencesForm()
		{
			InitializeComponent();
			foreach (var combo in new[] { gdtScopeCombo, attributeScopeCombo, supplementalGeometryScopeCombo })
				combo.DataSource = Enum.GetValues(typeof(Scope));
			qualityCombo.DataSource = Enum.GetValues(typeof(Quality));
			sectionList.DataSource = objectOrderViewModel.ObjectOrder;
			sectionList.DisplayMember = nameof(SectionDetails.Name);
			sectionList.SelectedIndexChanged += (sender, e) => ShowSelectedSection();
			attachCheck.CheckedChanged += (sender, e) => { if (SelectedSection != null) SelectedSection.Attach = attachCheck.Checked; };
			embedCheck.CheckedChanged += (sender, e) => { if (SelectedSection != null) SelectedSection.Embed = embedCheck.Checked; };
			moveUpButton.Click += (sender, e) => MoveSelection(-1);
			moveDownButton.Click += (sender, e) => MoveSelection(1);
			colorButton.Click += (sender, e) => ChooseBackgroundColor();
		}

		public bool RepairImportedData { get { return repairCheck.Checked; } set { repairCheck.Checked = value; } }

		public bool ExportEmptyParts { get { return emptyPartsCheck.Checked; } set { emptyPartsCheck.Checked = value; } }

		public bool AttachStepFileToPdf { get { return attachStepCheck.Checked; } set { attachStepCheck.Checked = value; } }

		public Scope AttributeScope { get { return (Scope)attributeScopeCombo.SelectedItem; } set { attributeScopeCombo.SelectedItem = value; } }

		public Scope GdtScope { get { return (Scope)gdtScopeCombo.SelectedItem; } set { gdtScopeCombo.SelectedItem = value; } }

		public Scope SupplementalGeometryScope { get { return (Scope)supplementalGeometryScopeCombo.SelectedItem; } set { supplementalGeometryScopeCombo.SelectedItem = value; } }

		public bool OpenPdfAutomatically { get { return openPdfCheck.Checked; } set { openPdfCheck.Checked = value; } }

		public bool VisualizationDataOnly { get { return meshOnlyCheck.Checked; } set { meshOnlyCheck.Checked = value; } }

		public Quality VisualizationDataQuality { get { return (Quality)qualityCombo.SelectedItem; } set { qualityCombo.SelectedItem = value; } }

		public bool ToolbarVisible { get { return toolbarCheck.Checked; } set { toolbarCheck.Checked = value; } }

		public bool FitViewsToVisibleGDT { get { return fitViewsCheck.Checked; } set { fitViewsCheck.Checked = value; } }

		public bool OptimizeForReader11 { get { return reader11Check.Checked; } set { reader11Check.Checked = value; } }

		/// <summary>The 3D scene's background, shown on the colour button.</summary>
		public Color SceneBackgroundColor
		{
			get { return sceneBackgroundColor; }
			set
			{
				sceneBackgroundColor = value;
				colorButton.BackColor = value;
			}
		}

		/// <summary>The colour dialog's custom colours, kept between sessions.</summary>
		public int[] CustomColors { get; set; }

		/// <summary>
		/// The sections in the order of the list, as "SectionId,attach,embed;..." (the text that
		/// ObjectOrderViewModel reads and writes).
		/// </summary>
		public string ObjectOrder
		{
			get { return objectOrderViewModel.ToString(); }
			set
			{
				objectOrderViewModel.ObjectOrder.Clear();
				objectOrderViewModel.InitFromString(value ?? "");
				ShowSelectedSection();
			}
		}

		private SectionDetails SelectedSection => sectionList.SelectedItem as SectionDetails;

		private void ShowSelectedSection()
		{
			var section = SelectedSection;
			// The special section (3D & Template) is always embedded, so its flags are not offered.
			attachCheck.Enabled = embedCheck.Enabled = section != null && !section.IsSpecial;
			attachCheck.Checked = section != null && section.Attach;
			embedCheck.Checked = section != null && section.Embed;
		}

		/// <summary>
		/// Moves the selected section; the index is clamped to the list, as in the PDF dialog's
		/// order control.
		/// </summary>
		private void MoveSelection(int delta)
		{
			var section = SelectedSection;
			if (section == null)
				return;
			var order = objectOrderViewModel.ObjectOrder;
			int newIndex = Math.Max(0, Math.Min(order.Count - 1, order.IndexOf(section) + delta));
			order.Remove(section);
			order.Insert(newIndex, section);
			sectionList.SelectedItem = section;
		}

		private void ChooseBackgroundColor()
		{
			using (var dialog = new ColorDialog { Color = SceneBackgroundColor, FullOpen = true })
			{
				if (CustomColors != null)
					dialog.CustomColors = CustomColors;
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				SceneBackgroundColor = dialog.Color;
				CustomColors = dialog.CustomColors;
			}
		}
	}
}
