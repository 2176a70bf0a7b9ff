using System;
using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid
{
    /// <summary>
    /// A dialog that edits the properties of one settings object in the property grid, with OK
    /// and Cancel. The grid writes into the object as the user edits, so callers keep a copy when
    /// Cancel must undo.
    /// </summary>
    public class PropertyGridForm : Form, IOptionsView
    {
        private readonly SelmevexPropertyGridControl grid = new SelmevexPropertyGridControl();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();

        public PropertyGridForm()
        {
            okButton.Text = "OK";
            okButton.DialogResult = DialogResult.OK;
            okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okButton.Bounds = new Rectangle(236, 466, 75, 23);
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancelButton.Bounds = new Rectangle(317, 466, 75, 23);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.Bounds = new Rectangle(0, 0, 404, 458);
            ClientSize = new Size(404, 500);
            Controls.Add(grid);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
        }

        public string Title
        {
            get { return Text; }
            set { Text = value; }
        }

        /// <summary>
        /// The object the grid edits.
        /// </summary>
        public object DataSource
        {
            get { return grid.SelectedObject; }
            set { grid.SelectedObject = value; }
        }

        /// <summary>
        /// True once the dialog was closed with OK.
        /// </summary>
        public bool OkToApplyChanges { get; private set; }

        /// <summary>
        /// Shows the dialog and waits until the user closes it.
        /// </summary>
        public void GetUserInput()
        {
            OkToApplyChanges = ShowDialog() == DialogResult.OK;
        }
    }
}
