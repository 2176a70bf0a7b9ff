using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
    partial class PdfSettingsForm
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
			this.templateFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.outputFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.externalFileControlHost = new System.Windows.Forms.Integration.ElementHost();
			this.externalFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.SuspendLayout();
			// 
			// templateFileDialog
			// 
			this.templateFileDialog.DefaultExt = "pdf";
			this.templateFileDialog.Filter = "PDF templates (*.pdf) | *.pdf";
			this.templateFileDialog.Title = "Select PDF Template File";
			// 
			// outputFileDialog
			// 
			this.outputFileDialog.DefaultExt = "pdf";
			this.outputFileDialog.Filter = "PDF files (*.pdf) | *.pdf";
			this.outputFileDialog.Title = "Select PDF Output File";
			// 
			// externalFileControlHost
			// 
			this.externalFileControlHost.Dock = System.Windows.Forms.DockStyle.Fill;
			this.externalFileControlHost.Location = new System.Drawing.Point(0, 0);
			this.externalFileControlHost.Name = "externalFileControlHost";
			this.externalFileControlHost.Size = new System.Drawing.Size(834, 564);
			this.externalFileControlHost.TabIndex = 13;
			this.externalFileControlHost.Text = "externalFileControlHost";
			this.externalFileControlHost.Child = null;
			// 
			// externalFileDialog
			// 
			this.externalFileDialog.Filter = "All files (*.*) | *.*";
			this.externalFileDialog.Title = "Select a File";
			// 
			// PdfSettingsForm
			// 
			this.AllowDrop = true;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.Gainsboro;
			this.ClientSize = new System.Drawing.Size(834, 564);
			this.Controls.Add(this.externalFileControlHost);
			this.ForeColor = System.Drawing.Color.Black;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(600, 472);
			this.Name = "PdfSettingsForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Selmevex Core MBEWorks:  Publish 3D PDF";
			this.ResumeLayout(false);
        }

        #endregion

		private System.Windows.Forms.OpenFileDialog templateFileDialog;
		private System.Windows.Forms.SaveFileDialog outputFileDialog;
		private System.Windows.Forms.Integration.ElementHost externalFileControlHost;
		private OpenFileDialog externalFileDialog;
    }
}
