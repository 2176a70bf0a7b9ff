/*
 * Shows a busy indicator made of four picture boxes that all fill the same 72 by 70 area, each
 * with the shared background image and its own foreground image. The constructor leaves only the
 * top image showing, and each call to Animate hides the visible box and shows the next one, so
 * repeated calls cycle top, right, bottom, left and back to top. The control has no timer of its
 * own, so its host decides how often Animate is called.
 */
using System.ComponentModel;
using System.Drawing;
using Selmevex.Core.Solidworks.Addin.Properties;

namespace Selmevex.Core.Solidworks.Addin
{
    public class CoreProgress : System.Windows.Forms.UserControl
    {
        private IContainer components;
        private System.Windows.Forms.PictureBox leftPicture;
        private System.Windows.Forms.PictureBox rightPicture;
        private System.Windows.Forms.PictureBox topPicture;
        private System.Windows.Forms.PictureBox bottomPicture;

        public CoreProgress()
        {
            InitializeComponent();

            // Animate only advances while exactly one box is visible; starting on top makes the
            // first call move to right.
            topPicture.Visible = true;
            rightPicture.Visible = false;
            bottomPicture.Visible = false;
            leftPicture.Visible = false;
        }

        /// <summary>
        /// Animates the progress wheel.
        /// </summary>
        public void Animate()
        {
            // The checks follow the cycle order and each branch returns, so one call advances
            // exactly one step; if no box is visible, nothing changes.
            if (topPicture.Visible)
            {
                topPicture.Visible = false;
                rightPicture.Visible = true;
                return;
            }
            if (rightPicture.Visible)
            {
                rightPicture.Visible = false;
                bottomPicture.Visible = true;
                return;
            }
            if (bottomPicture.Visible)
            {
                bottomPicture.Visible = false;
                leftPicture.Visible = true;
                return;
            }
            if (leftPicture.Visible)
            {
                leftPicture.Visible = false;
                topPicture.Visible = true;
            }
        }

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
            topPicture = new System.Windows.Forms.PictureBox();
            rightPicture = new System.Windows.Forms.PictureBox();
            leftPicture = new System.Windows.Forms.PictureBox();
            bottomPicture = new System.Windows.Forms.PictureBox();
            ((ISupportInitialize) (topPicture)).BeginInit();
            ((ISupportInitialize) (rightPicture)).BeginInit();
            ((ISupportInitialize) (leftPicture)).BeginInit();
            ((ISupportInitialize) (bottomPicture)).BeginInit();
            SuspendLayout();
            // 
            // topPicture
            // 
            topPicture.BackgroundImage = Resources.progressbackground;
            topPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            topPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            topPicture.Image = Resources.progresstop;
            topPicture.Location = new Point(0, 0);
            topPicture.MaximumSize = new Size(72, 70);
            topPicture.MinimumSize = new Size(72, 70);
            topPicture.Name = "topPicture";
            topPicture.Size = new Size(72, 70);
            topPicture.TabIndex = 4;
            topPicture.TabStop = false;
            // 
            // rightPicture
            // 
            rightPicture.BackgroundImage = Resources.progressbackground;
            rightPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            rightPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            rightPicture.Image = Resources.progressright;
            rightPicture.Location = new Point(0, 0);
            rightPicture.MaximumSize = new Size(72, 70);
            rightPicture.MinimumSize = new Size(72, 70);
            rightPicture.Name = "rightPicture";
            rightPicture.Size = new Size(72, 70);
            rightPicture.TabIndex = 3;
            rightPicture.TabStop = false;
            // 
            // leftPicture
            // 
            leftPicture.BackgroundImage = Resources.progressbackground;
            leftPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            leftPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            leftPicture.Image = Resources.progressleft;
            leftPicture.Location = new Point(0, 0);
            leftPicture.MaximumSize = new Size(72, 70);
            leftPicture.MinimumSize = new Size(72, 70);
            leftPicture.Name = "leftPicture";
            leftPicture.Size = new Size(72, 70);
            leftPicture.TabIndex = 2;
            leftPicture.TabStop = false;
            // 
            // bottomPicture
            // 
            bottomPicture.BackgroundImage = Resources.progressbackground;
            bottomPicture.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            bottomPicture.Dock = System.Windows.Forms.DockStyle.Fill;
            bottomPicture.Image = Resources.progressbottom;
            bottomPicture.Location = new Point(0, 0);
            bottomPicture.MaximumSize = new Size(72, 70);
            bottomPicture.MinimumSize = new Size(72, 70);
            bottomPicture.Name = "bottomPicture";
            bottomPicture.Size = new Size(72, 70);
            bottomPicture.TabIndex = 5;
            bottomPicture.TabStop = false;
            // 
            // CoreProgress
            // 
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            BackColor = Color.Transparent;
            BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            Controls.Add(topPicture);
            Controls.Add(rightPicture);
            Controls.Add(leftPicture);
            Controls.Add(bottomPicture);
            DoubleBuffered = true;
            MaximumSize = new Size(72, 70);
            MinimumSize = new Size(72, 70);
            Name = "CoreProgress";
            Size = new Size(72, 70);
            ((ISupportInitialize) (topPicture)).EndInit();
            ((ISupportInitialize) (rightPicture)).EndInit();
            ((ISupportInitialize) (leftPicture)).EndInit();
            ((ISupportInitialize) (bottomPicture)).EndInit();
            ResumeLayout(false);
        }

        #endregion
    }
}
