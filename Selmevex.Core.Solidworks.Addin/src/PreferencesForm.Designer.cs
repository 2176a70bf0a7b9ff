using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
	partial class PreferencesForm
	{
		private CheckBox attachStepCheck;
		private CheckBox emptyPartsCheck;
		private CheckBox openPdfCheck;
		private CheckBox meshOnlyCheck;
		private CheckBox toolbarCheck;
		private CheckBox fitViewsCheck;
		private CheckBox reader11Check;
		private CheckBox repairCheck;
		private ComboBox gdtScopeCombo;
		private ComboBox attributeScopeCombo;
		private ComboBox supplementalGeometryScopeCombo;
		private ComboBox qualityCombo;
		private Button colorButton;
		private ListBox sectionList;
		private CheckBox attachCheck;
		private CheckBox embedCheck;
		private Button moveUpButton;
		private Button moveDownButton;
		private Button okButton;
		private Button cancelButton;

		/// <summary>
		/// Lays out the dialog: publishing options on the left, the PDF's section order on the
		/// right, the import option and the buttons below.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			var publishing = new GroupBox { Text = "PDF Publishing", Location = new Point(12, 12), Size = new Size(330, 330) };
			int y = 22;
			gdtScopeCombo = AddCombo(publishing, "GD&&T:", ref y);
			attributeScopeCombo = AddCombo(publishing, "Attributes:", ref y);
			supplementalGeometryScopeCombo = AddCombo(publishing, "Supplemental geometry:", ref y);
			qualityCombo = AddCombo(publishing, "Mesh quality:", ref y);
			meshOnlyCheck = AddCheck(publishing, "Visualization data only", ref y);
			attachStepCheck = AddCheck(publishing, "Attach STEP file to the PDF", ref y);
			emptyPartsCheck = AddCheck(publishing, "Export empty parts", ref y);
			openPdfCheck = AddCheck(publishing, "Open the PDF when published", ref y);
			toolbarCheck = AddCheck(publishing, "Show the 3D toolbar", ref y);
			fitViewsCheck = AddCheck(publishing, "Fit views to visible GD&&T", ref y);
			reader11Check = AddCheck(publishing, "Optimize for Reader 11", ref y);
			publishing.Controls.Add(new Label { Text = "Background:", Location = new Point(10, y + 4), AutoSize = true });
			colorButton = new Button { Location = new Point(150, y), Size = new Size(60, 23), FlatStyle = FlatStyle.Flat };
			publishing.Controls.Add(colorButton);

			var order = new GroupBox { Text = "PDF Section Order", Location = new Point(352, 12), Size = new Size(250, 330) };
			sectionList = new ListBox { Location = new Point(10, 22), Size = new Size(150, 200) };
			moveUpButton = new Button { Text = "Move Up", Location = new Point(168, 22), Size = new Size(72, 23) };
			moveDownButton = new Button { Text = "Move Down", Location = new Point(168, 50), Size = new Size(72, 23) };
			attachCheck = new CheckBox { Text = "Attach", Location = new Point(10, 232), AutoSize = true };
			embedCheck = new CheckBox { Text = "Embed", Location = new Point(90, 232), AutoSize = true };
			order.Controls.AddRange(new Control[] { sectionList, moveUpButton, moveDownButton, attachCheck, embedCheck });

			var import = new GroupBox { Text = "PDF Import", Location = new Point(12, 350), Size = new Size(590, 50) };
			repairCheck = new CheckBox { Text = "Repair imported data", Location = new Point(10, 20), AutoSize = true };
			import.Controls.Add(repairCheck);

			okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(446, 410), Size = new Size(75, 23), Name = "okButton" };
			cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(527, 410), Size = new Size(75, 23) };

			Controls.AddRange(new Control[] { publishing, order, import, okButton, cancelButton });
			AcceptButton = okButton;
			CancelButton = cancelButton;
			ClientSize = new Size(614, 445);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowIcon = false;
			StartPosition = FormStartPosition.CenterParent;
			Name = "PreferencesForm";
			Text = "Selmevex Core MBEWorks:  Preferences";
			ResumeLayout(false);
		}

		private static ComboBox AddCombo(Control parent, string label, ref int y)
		{
			parent.Controls.Add(new Label { Text = label, Location = new Point(10, y + 3), AutoSize = true });
			var combo = new ComboBox { Location = new Point(150, y), Size = new Size(120, 21), DropDownStyle = ComboBoxStyle.DropDownList };
			parent.Controls.Add(combo);
			y += 27;
			return combo;
		}

		private static CheckBox AddCheck(Control parent, string text, ref int y)
		{
			var check = new CheckBox { Text = text, Location = new Point(10, y), AutoSize = true };
			parent.Controls.Add(check);
			y += 23;
			return check;
		}
	}
}
