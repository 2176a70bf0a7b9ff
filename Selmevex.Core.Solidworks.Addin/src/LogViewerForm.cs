/*
 * Shows a log string in a read-only, borderless multiline text box that resizes with the window,
 * with a centred Close button beneath it. The form closes from that button or from the Escape key.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Solidworks.Addin
{
    public class LogViewerForm : Form
    {
        private IContainer components;
        private TextBox textBox1;
        private Button button1;

        public LogViewerForm(string log)
        {
            InitializeComponent();
            textBox1.Text = log;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Escape closes the form with a Cancel result; the key is still passed to the base
            // handler afterwards.
            if (keyData == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
            return base.ProcessDialogKey(keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            textBox1 = new TextBox();
            button1 = new Button();
            SuspendLayout();
            // 
            // textBox1
            // 
            textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBox1.BorderStyle = BorderStyle.None;
            textBox1.Location = new Point(12, 12);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ReadOnly = true;
            textBox1.Size = new Size(608, 393);
            textBox1.TabIndex = 0;
            // 
            // button1
            // 
            button1.Anchor = AnchorStyles.Bottom;
            button1.Location = new Point(279, 411);
            button1.Name = "button1";
            button1.Size = new Size(75, 23);
            button1.TabIndex = 1;
            button1.Text = "Close";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // LogViewerForm
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(632, 446);
            Controls.Add(button1);
            Controls.Add(textBox1);
            MinimizeBox = false;
            Name = "LogViewerForm";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Selmevex Core MBEWorks Log";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
