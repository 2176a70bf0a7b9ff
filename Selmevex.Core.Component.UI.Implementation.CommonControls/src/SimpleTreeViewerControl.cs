using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
    /// <summary>
    /// Shows a text attribute as a tree: one node per line, each leading tab one level deeper.
    /// The value is only viewed, so it comes back as it was given.
    /// </summary>
    public class SimpleTreeViewerControl : UserControl, ISelmevexCustomAttributeEditor
    {
        private readonly TreeView tree = new TreeView();
        private object value;

        public SimpleTreeViewerControl()
        {
            tree.Dock = DockStyle.Fill;
            Controls.Add(tree);
            Size = new System.Drawing.Size(360, 320);
        }

        /// <summary>
        /// A line indented more than one level below the line above hangs under that line.
        /// </summary>
        public object AttributeValue
        {
            get { return value; }
            set
            {
                this.value = value;
                tree.Nodes.Clear();
                var parents = new List<TreeNode>();
                foreach (var line in (Convert.ToString(value) ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int depth = line.Length - line.TrimStart('\t').Length;
                    depth = Math.Min(depth, parents.Count);
                    var node = new TreeNode(line.Trim());
                    if (depth == 0)
                    {
                        tree.Nodes.Add(node);
                    }
                    else
                    {
                        parents[depth - 1].Nodes.Add(node);
                    }
                    parents.RemoveRange(depth, parents.Count - depth);
                    parents.Add(node);
                }
                tree.ExpandAll();
            }
        }

        public bool IsReadOnly { get; set; }
    }
}
