using System;
using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Asks the user for a name. OK is taken only when ValidateAction, where set, returns no error
    /// text for the name; otherwise the error is shown and the dialog stays open.
    /// </summary>
    public class NewNameForm : Form
    {
        private readonly Label promptLabel = new Label();
        private readonly TextBox nameBox = new TextBox();
        private readonly Label errorLabel = new Label();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();

        public NewNameForm()
        {
            promptLabel.Bounds = new Rectangle(12, 12, 336, 18);
            nameBox.Bounds = new Rectangle(12, 34, 336, 20);
            errorLabel.Bounds = new Rectangle(12, 60, 336, 18);
            errorLabel.ForeColor = Color.Red;
            okButton.Text = "OK";
            okButton.Bounds = new Rectangle(192, 86, 75, 23);
            okButton.Click += OkButton_Click;
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Bounds = new Rectangle(273, 86, 75, 23);
            ClientSize = new Size(360, 121);
            Controls.AddRange(new Control[] { promptLabel, nameBox, errorLabel, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
        }

        public string Prompt
        {
            get { return promptLabel.Text; }
            set { promptLabel.Text = value; }
        }

        public string NewName
        {
            get { return nameBox.Text; }
            set { nameBox.Text = value; }
        }

        /// <summary>
        /// Returns the error text for a name, or null when the name is acceptable.
        /// </summary>
        public Func<string, string> ValidateAction { get; set; }

        /// <summary>
        /// True once the dialog was closed with OK on an accepted name.
        /// </summary>
        public bool OkPressed { get; private set; }

        private void OkButton_Click(object sender, EventArgs e)
        {
            string error = ValidateAction?.Invoke(NewName);
            if (!string.IsNullOrEmpty(error))
            {
                errorLabel.Text = error;
                return;
            }
            OkPressed = true;
            DialogResult = DialogResult.OK;
        }
    }
}
