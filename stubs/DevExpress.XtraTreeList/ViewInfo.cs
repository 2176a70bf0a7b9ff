// Stand-in for the vendor tree list's layout information (DevExpress.XtraTreeList.ViewInfo); only
// the members the tree control calls.
using System.Collections.Generic;
using System.Drawing;
using DevExpress.XtraTreeList.Columns;

namespace DevExpress.XtraTreeList.ViewInfo
{
    /// <summary>
    /// Where one visible column's header lies.
    /// </summary>
    public class ColumnInfo
    {
        public ColumnInfo(TreeListColumn column, Rectangle bounds)
        {
            Column = column;
            Bounds = bounds;
        }

        public TreeListColumn Column { get; private set; }

        public Rectangle Bounds { get; private set; }
    }

    /// <summary>
    /// The headers of the visible columns, left to right.
    /// </summary>
    public class ColumnsInfo
    {
        public ColumnsInfo(List<ColumnInfo> columns)
        {
            Columns = columns;
        }

        public List<ColumnInfo> Columns { get; private set; }

        /// <summary>
        /// The header of a column; null when it is hidden.
        /// </summary>
        public ColumnInfo this[TreeListColumn column]
        {
            get { return Columns.Find(c => c.Column == column); }
        }
    }

    /// <summary>
    /// The current layout of a tree list.
    /// </summary>
    public class TreeListViewInfo
    {
        public TreeListViewInfo(ColumnsInfo columnsInfo, int visibleRowCount, Rectangle emptyArea)
        {
            ColumnsInfo = columnsInfo;
            VisibleRowCount = visibleRowCount;
            EmptyArea = emptyArea;
        }

        public ColumnsInfo ColumnsInfo { get; private set; }

        /// <summary>
        /// How many rows fit between the header and the bottom edge.
        /// </summary>
        public int VisibleRowCount { get; private set; }

        /// <summary>
        /// The area below the last row.
        /// </summary>
        public Rectangle EmptyArea { get; private set; }
    }
}
