namespace Selmevex.Core.Workstation
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// A dialog hosting a custom attribute editor control, with OK and Cancel (OK only when read-only).
    /// </summary>
    public class CustomControlViewer : Form
    {
        private readonly Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
        private readonly Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
        private readonly Panel buttonPanel = new Panel { Dock = DockStyle.Bottom, Height = 30 };
        private Control customControl;

        public CustomControlViewer()
        {
            buttonPanel.Controls.Add(okButton);
            buttonPanel.Controls.Add(cancelButton);
            Controls.Add(buttonPanel);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
        }

        /// <summary>The title of the dialog.</summary>
        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        /// <summary>When set, only a close button is offered and nothing is committed.</summary>
        public bool IsReadOnly
        {
            get { return !cancelButton.Visible; }
            set { cancelButton.Visible = !value; }
        }

        /// <summary>The editor control shown filling the dialog.</summary>
        public Control CustomControl
        {
            get { return customControl; }
            set
            {
                if (customControl != null)
                {
                    Controls.Remove(customControl);
                }
                customControl = value;
                if (value != null)
                {
                    value.Dock = DockStyle.Fill;
                    Controls.Add(value);
                    value.BringToFront();
                }
            }
        }

        /// <summary>Whether the user closed the dialog with OK on an editable control.</summary>
        public bool CommitChanges => DialogResult == DialogResult.OK && !IsReadOnly;
    }
}
