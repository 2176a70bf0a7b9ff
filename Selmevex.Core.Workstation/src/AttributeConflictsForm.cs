/*
 * A modal dialog built in code without a designer. It shows the caller's message in a label above
 * a two-column details list, with one row per attribute and what uses it, and a single OK button.
 * The caller sets Message and calls SetData before showing it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Tells why attributes cannot be removed: the message, then each attribute in use and what
    /// uses it.
    /// </summary>
    public class AttributeConflictsForm : Form
    {
        private readonly Label messageLabel = new Label();
        private readonly ListView conflictList = new ListView();

        public AttributeConflictsForm()
        {
            // The anchors let the label widen and the list grow in both directions when the form
            // is resized, while OK stays at the bottom right.
            messageLabel.Bounds = new Rectangle(12, 12, 456, 36);
            messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            conflictList.View = View.Details;
            conflictList.FullRowSelect = true;
            conflictList.Columns.Add("Attribute", 150);
            conflictList.Columns.Add("Used by", 300);
            conflictList.Bounds = new Rectangle(12, 52, 456, 224);
            conflictList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
            okButton.Bounds = new Rectangle(393, 288, 75, 23);
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            ClientSize = new Size(480, 323);
            Controls.AddRange(new Control[] { messageLabel, conflictList, okButton });
            AcceptButton = okButton;
            // OK is both the accept and the cancel button, so Enter and Escape both close the
            // dialog with an OK result.
            CancelButton = okButton;
            Text = "Attributes In Use";
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
        }

        public string Message
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        public void SetData(List<AttributeUsage> conflicts)
        {
            // Clearing first makes a repeated call replace the rows rather than add to them.
            conflictList.Items.Clear();
            foreach (var conflict in conflicts)
            {
                // The first array item fills the Attribute column and the second fills the Used by
                // column.
                conflictList.Items.Add(new ListViewItem(new[] { conflict.AttributeDisplayName, conflict.Description }));
            }
        }
    }
}
