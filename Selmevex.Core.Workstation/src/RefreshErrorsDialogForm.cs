using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Shows the errors of a project refresh and tells how much of the recipe was discarded
    /// because of them.
    /// </summary>
    public class RefreshErrorsDialogForm : Form
    {
        public RefreshErrorsDialogForm(string message, ECommandsDiscarded whatWasDiscarded)
        {
            var discarded = new Label();
            switch (whatWasDiscarded)
            {
                case ECommandsDiscarded.All:
                    discarded.Text = "All actions of the project were discarded.";
                    break;
                case ECommandsDiscarded.Some:
                    discarded.Text = "The actions with these errors were discarded from the project.";
                    break;
                // Any value other than All and Some shows this text.
                default:
                    discarded.Text = "No actions were discarded.";
                    break;
            }
            discarded.Bounds = new Rectangle(12, 12, 456, 18);
            var errors = new TextBox { Text = message, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            errors.Bounds = new Rectangle(12, 36, 456, 240);
            // The border stays sizable, so the error text grows with the window.
            errors.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            okButton.Bounds = new Rectangle(393, 288, 75, 23);
            // Stays in the bottom right corner when the window is resized.
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ClientSize = new Size(480, 323);
            Controls.AddRange(new Control[] { discarded, errors, okButton });
            AcceptButton = okButton;
            // Escape also goes through OK, so the dialog always ends with OK.
            CancelButton = okButton;
            Text = "Refresh Errors";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }
    }
}
