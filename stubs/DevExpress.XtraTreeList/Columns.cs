// Stand-in for the vendor tree list's columns (DevExpress.XtraTreeList.Columns); only the members
// the Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System.Collections.Generic;
using System.Drawing;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraTreeList.Columns
{
    public enum FixedStyle
    {
        None,
        Right
    }

    /// <summary>
    /// What the user may do with a column.
    /// </summary>
    public class TreeListOptionsColumn
    {
        public TreeListOptionsColumn()
        {
            AllowMove = true;
            AllowSize = true;
            AllowSort = true;
            AllowEdit = true;
        }

        public bool AllowMove { get; set; }

        public bool AllowSize { get; set; }

        public bool AllowSort { get; set; }

        public bool AllowEdit { get; set; }

        public bool ReadOnly { get; set; }

        public bool FixedWidth { get; set; }
    }

    /// <summary>
    /// One column: the data field it shows, its caption, width and place among the visible columns.
    /// </summary>
    public class TreeListColumn
    {
        private bool visible;
        private int width = 75;

        public TreeListColumn()
        {
            OptionsColumn = new TreeListOptionsColumn();
            AppearanceCell = new AppearanceObject();
            ImageIndex = -1;
            VisibleIndex = -1;
            MinWidth = 20;
        }

        internal TreeList TreeList { get; set; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public string FieldName { get; set; }

        /// <summary>
        /// Showing a column puts it last among the visible ones until VisibleIndex says otherwise.
        /// </summary>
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
                VisibleIndex = value ? int.MaxValue : -1;
                if (TreeList != null)
                {
                    TreeList.OnColumnsChanged();
                }
            }
        }

        public int VisibleIndex { get; set; }

        public int ImageIndex { get; set; }

        public StringAlignment ImageAlignment { get; set; }

        public FixedStyle Fixed { get; set; }

        public int MinWidth { get; set; }

        public int Width
        {
            get { return width; }
            set { width = value < MinWidth ? MinWidth : value; }
        }

        /// <summary>
        /// The width on screen: 0 while hidden.
        /// </summary>
        public int VisibleWidth
        {
            get { return Visible ? Width : 0; }
        }

        public TreeListOptionsColumn OptionsColumn { get; private set; }

        public AppearanceObject AppearanceCell { get; private set; }

        public RepositoryItem ColumnEdit { get; set; }

        /// <summary>
        /// Sets the width to fit the caption and the widest value among the nodes.
        /// </summary>
        public void BestFit()
        {
            if (TreeList != null)
            {
                Width = TreeList.MeasureBestWidth(this);
            }
        }
    }

    /// <summary>
    /// The columns of a tree list in creation order.
    /// </summary>
    public class TreeListColumnCollection : List<TreeListColumn>
    {
        private readonly TreeList owner;

        public TreeListColumnCollection(TreeList owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Creates, adds and returns a hidden column.
        /// </summary>
        public TreeListColumn Add()
        {
            var column = new TreeListColumn();
            Add(column);
            return column;
        }

        public new void Add(TreeListColumn column)
        {
            column.TreeList = owner;
            base.Add(column);
            owner.OnColumnsChanged();
        }

        public new void AddRange(IEnumerable<TreeListColumn> columns)
        {
            foreach (var column in columns)
            {
                Add(column);
            }
        }
    }
}
