// Stand-in for the vendor tree list's nodes (DevExpress.XtraTreeList.Nodes); only the members the
// Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System.Collections.Generic;

namespace DevExpress.XtraTreeList.Nodes
{
    /// <summary>
    /// One row of the tree: a record of the data source and its child rows.
    /// </summary>
    public class TreeListNode
    {
        private readonly TreeList treeList;
        private bool expanded;
        private bool visible = true;

        internal TreeListNode(TreeList treeList, object record)
        {
            this.treeList = treeList;
            Record = record;
            Nodes = new TreeListNodes();
        }

        internal object Record { get; private set; }

        public TreeListNode ParentNode { get; internal set; }

        public TreeListNodes Nodes { get; private set; }

        public bool HasChildren
        {
            get { return Nodes.Count > 0; }
        }

        /// <summary>
        /// Nesting depth: 0 for a root node.
        /// </summary>
        public int Level
        {
            get { return ParentNode == null ? 0 : ParentNode.Level + 1; }
        }

        /// <summary>
        /// The value of a data field of the node's record; null for an unknown field.
        /// </summary>
        public object this[string fieldName]
        {
            get { return treeList.GetFieldValue(Record, fieldName); }
        }

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                if (expanded == value)
                {
                    return;
                }
                expanded = value;
                treeList.OnNodeChanged(this, NodeChangeTypeEnum.Expanded);
            }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                {
                    return;
                }
                visible = value;
                treeList.OnNodeChanged(this, NodeChangeTypeEnum.Visible);
            }
        }

        /// <summary>
        /// The row above this one on screen, or null at the top.
        /// </summary>
        public TreeListNode PrevVisibleNode
        {
            get
            {
                var rows = treeList.GetVisibleRows();
                int index = rows.IndexOf(this);
                return index > 0 ? rows[index - 1] : null;
            }
        }

        /// <summary>
        /// The row below this one on screen, or null at the bottom.
        /// </summary>
        public TreeListNode NextVisibleNode
        {
            get
            {
                var rows = treeList.GetVisibleRows();
                int index = rows.IndexOf(this);
                return index >= 0 && index < rows.Count - 1 ? rows[index + 1] : null;
            }
        }
    }

    /// <summary>
    /// A list of sibling nodes.
    /// </summary>
    public class TreeListNodes : List<TreeListNode>
    {
    }
}
