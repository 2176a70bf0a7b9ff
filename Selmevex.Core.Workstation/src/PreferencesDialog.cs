using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Edits the settings groups of the application and the toolkits: one entry per item on the
    /// left, its settings in a property grid on the right. The grid changes the settings objects
    /// directly; the caller saves them when OkClicked is true and reloads them otherwise.
    /// </summary>
    public class PreferencesDialog : Form
    {
        private readonly TreeView itemTree = new TreeView();
        private readonly PropertyGrid settingsGrid = new PropertyGrid();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();
        private IEnumerable<PreferencesItem> preferenceItems;

        public PreferencesDialog()
        {
            itemTree.Bounds = new Rectangle(12, 12, 200, 400);
            itemTree.HideSelection = false;
            itemTree.AfterSelect += ItemTree_AfterSelect;
            settingsGrid.Bounds = new Rectangle(218, 12, 400, 400);
            okButton.Text = "OK";
            okButton.Bounds = new Rectangle(462, 422, 75, 23);
            okButton.Click += OkButton_Click;
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Bounds = new Rectangle(543, 422, 75, 23);
            ClientSize = new Size(630, 457);
            Controls.AddRange(new Control[] { itemTree, settingsGrid, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Text = "Preferences";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
        }

        /// <summary>
        /// The settings groups shown, in the given order; the first is selected.
        /// </summary>
        public IEnumerable<PreferencesItem> PreferenceItems
        {
            get { return preferenceItems; }
            set
            {
                preferenceItems = value;
                itemTree.Nodes.Clear();
                foreach (PreferencesItem item in value)
                {
                    itemTree.Nodes.Add(new TreeNode(item.Name + " - " + item.Category) { Tag = item });
                }
                itemTree.SelectedNode = itemTree.Nodes.Count > 0 ? itemTree.Nodes[0] : null;
            }
        }

        /// <summary>
        /// True once the dialog was closed with OK.
        /// </summary>
        public bool OkClicked { get; private set; }

        private void ItemTree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            settingsGrid.SelectedObject = ((PreferencesItem)e.Node.Tag).Preferences;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            OkClicked = true;
            DialogResult = DialogResult.OK;
        }
    }
}
