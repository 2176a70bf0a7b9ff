using System.Drawing;
using System.Windows.Forms;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Shows the warnings of a project refresh and asks whether the recipe should be repaired:
    /// Repair closes the dialog with DialogResult.Yes, Keep with DialogResult.No.
    /// </summary>
    public class RefreshWarningsDialogForm : Form
    {
        public RefreshWarningsDialogForm(string message)
        {
            var warnings = new TextBox { Text = message, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            warnings.Bounds = new Rectangle(12, 12, 456, 240);
            // Anchored on all sides, so the warnings grow with the window while the question and
            // buttons stay at the bottom.
            warnings.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var question = new Label { Text = "Repair the project so that these warnings no longer occur?" };
            question.Bounds = new Rectangle(12, 262, 456, 18);
            question.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var repairButton = new Button { Text = "Repair", DialogResult = DialogResult.Yes };
            repairButton.Bounds = new Rectangle(312, 288, 75, 23);
            repairButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            var keepButton = new Button { Text = "Keep", DialogResult = DialogResult.No };
            keepButton.Bounds = new Rectangle(393, 288, 75, 23);
            keepButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ClientSize = new Size(480, 323);
            Controls.AddRange(new Control[] { warnings, question, repairButton, keepButton });
            // Enter repairs.
            AcceptButton = repairButton;
            // Escape returns No, the same as Keep; closing with the title bar button returns
            // Cancel, which is neither Yes nor No.
            CancelButton = keepButton;
            Text = "Refresh Warnings";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }
    }
}
