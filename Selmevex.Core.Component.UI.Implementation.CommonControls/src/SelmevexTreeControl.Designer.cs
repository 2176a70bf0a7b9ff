namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
  partial class SelmevexTreeControl
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    private void InitializeComponent()
    {
      this.tree = new DevExpress.XtraTreeList.TreeList();
      ((System.ComponentModel.ISupportInitialize)(this.tree)).BeginInit();
      this.SuspendLayout();
      // 
      // tree
      // 
      this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
      this.tree.Location = new System.Drawing.Point(0, 0);
      this.tree.LookAndFeel.SkinName = "iMaginary";
      this.tree.LookAndFeel.Style = DevExpress.LookAndFeel.LookAndFeelStyle.Office2003;
      this.tree.LookAndFeel.UseDefaultLookAndFeel = false;
      this.tree.LookAndFeel.UseWindowsXPTheme = true;
      this.tree.Name = "tree";
      this.tree.OptionsBehavior.AutoNodeHeight = false;
      this.tree.OptionsBehavior.Editable = false;
      this.tree.OptionsSelection.EnableAppearanceFocusedCell = false;
      this.tree.OptionsSelection.MultiSelect = true;
      this.tree.OptionsView.AutoWidth = false;
      this.tree.OptionsView.FocusRectStyle = DevExpress.XtraTreeList.DrawFocusRectStyle.None;
      this.tree.OptionsView.ShowHorzLines = false;
      this.tree.OptionsView.ShowIndicator = false;
      this.tree.OptionsView.ShowVertLines = false;
      this.tree.RowHeight = 18;
      this.tree.Size = new System.Drawing.Size(267, 265);
      this.tree.TabIndex = 2;
      this.tree.VertScrollVisibility = DevExpress.XtraTreeList.ScrollVisibility.Always;
      // 
      // SelmevexTreeControl
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSize = true;
      this.Controls.Add(this.tree);
      this.Name = "SelmevexTreeControl";
      this.Size = new System.Drawing.Size(267, 265);
      ((System.ComponentModel.ISupportInitialize)(this.tree)).EndInit();
      this.ResumeLayout(false);
    }

    #endregion

    private DevExpress.XtraTreeList.TreeList tree;
  }
}
