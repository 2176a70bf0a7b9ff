using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
    partial class SmallProgressForm
    {
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			this.components = new System.ComponentModel.Container();
			this.animationTimer = new System.Windows.Forms.Timer(this.components);
			this.smallCoreProgressBox = new Selmevex.Core.Solidworks.Addin.SmallCoreProgressBox();
			this.SuspendLayout();
			// 
			// smallCoreProgressBox
			// 
			this.smallCoreProgressBox.BackColor = System.Drawing.SystemColors.Window;
			this.smallCoreProgressBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.smallCoreProgressBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.smallCoreProgressBox.Location = new System.Drawing.Point(0, 0);
			this.smallCoreProgressBox.MaximumSize = new System.Drawing.Size(726, 85);
			this.smallCoreProgressBox.MinimumSize = new System.Drawing.Size(726, 85);
			this.smallCoreProgressBox.Name = "smallCoreProgressBox";
			this.smallCoreProgressBox.Size = new System.Drawing.Size(726, 85);
			this.smallCoreProgressBox.Status = "Processing...";
			this.smallCoreProgressBox.TabIndex = 0;
			// 
			// SmallProgressForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.ClientSize = new System.Drawing.Size(726, 85);
			this.Controls.Add(this.smallCoreProgressBox);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MinimumSize = new System.Drawing.Size(724, 83);
			this.Name = "SmallProgressForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Selmevex Core Workstation";
			this.ResumeLayout(false);

        }

        #endregion
        private SmallCoreProgressBox smallCoreProgressBox;
        private System.Windows.Forms.Timer animationTimer;
    }
}
