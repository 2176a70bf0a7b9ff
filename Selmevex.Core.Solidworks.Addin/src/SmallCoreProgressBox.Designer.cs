using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
    partial class SmallCoreProgressBox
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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SmallCoreProgressBox));
			this.pleaseWaitLabel = new System.Windows.Forms.Label();
			this.coreProgressBackground = new System.Windows.Forms.PictureBox();
			this.marqueeProgressBar = new System.Windows.Forms.ProgressBar();
			this.statusText = new System.Windows.Forms.TextBox();
			this.coreProgress = new CoreProgress();
			((System.ComponentModel.ISupportInitialize)(this.coreProgressBackground)).BeginInit();
			this.SuspendLayout();
			// 
			// pleaseWaitLabel
			// 
			this.pleaseWaitLabel.BackColor = System.Drawing.Color.White;
			this.pleaseWaitLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.pleaseWaitLabel.ForeColor = System.Drawing.Color.Black;
			this.pleaseWaitLabel.Location = new System.Drawing.Point(185, 2);
			this.pleaseWaitLabel.MaximumSize = new System.Drawing.Size(520, 33);
			this.pleaseWaitLabel.MinimumSize = new System.Drawing.Size(520, 33);
			this.pleaseWaitLabel.Name = "pleaseWaitLabel";
			this.pleaseWaitLabel.Size = new System.Drawing.Size(520, 33);
			this.pleaseWaitLabel.TabIndex = 3;
			this.pleaseWaitLabel.Text = "Working, please wait...";
			// 
			// coreProgressBackground
			// 
			this.coreProgressBackground.Image = ((System.Drawing.Image)(resources.GetObject("coreProgressBackground.Image")));
			this.coreProgressBackground.Location = new System.Drawing.Point(-1, -10);
			this.coreProgressBackground.Name = "coreProgressBackground";
			this.coreProgressBackground.Size = new System.Drawing.Size(168, 94);
			this.coreProgressBackground.TabIndex = 0;
			this.coreProgressBackground.TabStop = false;
			// 
			// marqueeProgressBar
			// 
			this.marqueeProgressBar.ForeColor = System.Drawing.Color.Orange;
			this.marqueeProgressBar.Location = new System.Drawing.Point(189, 61);
			this.marqueeProgressBar.MaximumSize = new System.Drawing.Size(516, 18);
			this.marqueeProgressBar.MinimumSize = new System.Drawing.Size(516, 18);
			this.marqueeProgressBar.Name = "marqueeProgressBar";
			this.marqueeProgressBar.Size = new System.Drawing.Size(516, 18);
			this.marqueeProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.marqueeProgressBar.TabIndex = 9;
			// 
			// statusText
			// 
			this.statusText.BackColor = System.Drawing.Color.White;
			this.statusText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.statusText.Location = new System.Drawing.Point(189, 28);
			this.statusText.MaximumSize = new System.Drawing.Size(516, 26);
			this.statusText.MinimumSize = new System.Drawing.Size(516, 26);
			this.statusText.Multiline = true;
			this.statusText.Name = "statusText";
			this.statusText.ReadOnly = true;
			this.statusText.ScrollBars = System.Windows.Forms.ScrollBars.Horizontal;
			this.statusText.Size = new System.Drawing.Size(516, 26);
			this.statusText.TabIndex = 6;
			this.statusText.Text = "Processing...";
			// 
			// coreProgress
			// 
			this.coreProgress.AutoSize = true;
			this.coreProgress.BackColor = System.Drawing.Color.Transparent;
			this.coreProgress.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.coreProgress.Location = new System.Drawing.Point(50, 7);
			this.coreProgress.MaximumSize = new System.Drawing.Size(72, 70);
			this.coreProgress.MinimumSize = new System.Drawing.Size(72, 70);
			this.coreProgress.Name = "coreProgress";
			this.coreProgress.Size = new System.Drawing.Size(72, 70);
			this.coreProgress.TabIndex = 5;
			// 
			// SmallCoreProgressBox
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.Controls.Add(this.statusText);
			this.Controls.Add(this.coreProgress);
			this.Controls.Add(this.pleaseWaitLabel);
			this.Controls.Add(this.coreProgressBackground);
			this.Controls.Add(this.marqueeProgressBar);
			this.MaximumSize = new System.Drawing.Size(724, 83);
			this.MinimumSize = new System.Drawing.Size(724, 83);
			this.Name = "SmallCoreProgressBox";
			this.Size = new System.Drawing.Size(722, 81);
			((System.ComponentModel.ISupportInitialize)(this.coreProgressBackground)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.PictureBox coreProgressBackground;
        private System.Windows.Forms.Label pleaseWaitLabel;
        private CoreProgress coreProgress;
        private System.Windows.Forms.ProgressBar marqueeProgressBar;
        private System.Windows.Forms.TextBox statusText;
    }
}
