// Stand-in for the vendor tree list control (DevExpress.XtraTreeList.TreeList): a data-bound tree
// with columns that paints itself as a plain Windows Forms control. Records of DataSource become
// nodes by their ID and ParentID fields; a record whose parent is RootValue or missing is a root.
// Only the members the Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Menu;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.ViewInfo;

namespace DevExpress.XtraTreeList
{
    /// <summary>
    /// AutoNodeHeight, Editable and EnableFiltering are only stored. This stub has fixed-height
    /// rows, no in-place cell editors and no filtering. In DevExpress, Editable opens an editor in
    /// a clicked cell and EnableFiltering turns on the filtering features.
    /// </summary>
    public class TreeListOptionsBehavior
    {
        public bool AutoNodeHeight { get; set; }

        public bool Editable { get; set; }

        public bool EnableFiltering { get; set; }
    }

    public class TreeListOptionsSelection
    {
        public TreeListOptionsSelection()
        {
            EnableAppearanceFocusedCell = true;
            EnableAppearanceFocusedRow = true;
        }

        public bool EnableAppearanceFocusedCell { get; set; }

        public bool EnableAppearanceFocusedRow { get; set; }

        /// <summary>
        /// MultiSelect is only stored. This stub keeps one focused node and no separate selection,
        /// unlike DevExpress, where MultiSelect lets several nodes be selected at once.
        /// </summary>
        public bool MultiSelect { get; set; }
    }

    public class TreeListOptionsView
    {
        public TreeListOptionsView()
        {
            ShowRoot = true;
            ShowHorzLines = true;
            ShowVertLines = true;
            ShowIndicator = true;
            AutoWidth = true;
        }

        public bool AutoWidth { get; set; }

        public DrawFocusRectStyle FocusRectStyle { get; set; }

        public bool ShowHorzLines { get; set; }

        /// <summary>
        /// ShowVertLines and ShowIndicator are never read. This stub paints no vertical grid lines
        /// and no indicator panel, which DevExpress draws at the left of the rows when
        /// ShowIndicator is true.
        /// </summary>
        public bool ShowVertLines { get; set; }

        public bool ShowIndicator { get; set; }

        public bool ShowRoot { get; set; }
    }

    public class TreeListOptionsMenu
    {
        public TreeListOptionsMenu()
        {
            EnableColumnMenu = true;
            ShowExpandCollapseItems = true;
        }

        public bool ShowExpandCollapseItems { get; set; }

        public bool EnableColumnMenu { get; set; }

        public bool EnableFooterMenu { get; set; }
    }

    public class TreeListOptionsDragAndDrop
    {
        public DragNodesMode DragNodesMode { get; set; }
    }

    /// <summary>
    /// A tree of data records shown in columns.
    /// </summary>
    public class TreeList : Control, ISupportInitialize
    {
        private const int Indent = 16;
        private object dataSource;
        private int lockReload;
        private bool reloadPending;
        private int updateCount;
        private int topVisibleNodeIndex;
        private TreeListNode focusedNode;
        private Point dragStart;
        private TreeListNode dragNode;

        public event CustomDrawNodeCellEventHandler CustomDrawNodeCell;
        public event CustomDrawEmptyAreaEventHandler CustomDrawEmptyArea;
        public event BeforeDragNodeEventHandler BeforeDragNode;
        public event NodeChangedEventHandler NodeChanged;
        public event EventHandler NodesReloaded;
        public event CalcNodeDragImageIndexEventHandler CalcNodeDragImageIndex;
        public event BeforeFocusNodeEventHandler BeforeFocusNode;
        public event FocusedNodeChangedEventHandler FocusedNodeChanged;
        public event PopupMenuShowingEventHandler PopupMenuShowing;

        public TreeList()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            BackColor = Color.White;
            Columns = new TreeListColumnCollection(this);
            Nodes = new TreeListNodes();
            LookAndFeel = new UserLookAndFeel();
            OptionsBehavior = new TreeListOptionsBehavior { Editable = true };
            OptionsSelection = new TreeListOptionsSelection();
            OptionsView = new TreeListOptionsView();
            OptionsMenu = new TreeListOptionsMenu();
            OptionsDragAndDrop = new TreeListOptionsDragAndDrop();
            Appearance = new ViewAppearances();
            RepositoryItems = new RepositoryItemCollection();
            RootValue = 0;
            RowHeight = 18;
        }

        public UserLookAndFeel LookAndFeel { get; private set; }

        public TreeListOptionsBehavior OptionsBehavior { get; private set; }

        public TreeListOptionsSelection OptionsSelection { get; private set; }

        public TreeListOptionsView OptionsView { get; private set; }

        public TreeListOptionsMenu OptionsMenu { get; private set; }

        public TreeListOptionsDragAndDrop OptionsDragAndDrop { get; private set; }

        public ViewAppearances Appearance { get; private set; }

        public RepositoryItemCollection RepositoryItems { get; private set; }

        public TreeListColumnCollection Columns { get; private set; }

        public TreeListNodes Nodes { get; private set; }

        public object RootValue { get; set; }

        public int RowHeight { get; set; }

        /// <summary>
        /// VertScrollVisibility is only stored. This stub draws no scroll bar and scrolls only by
        /// the mouse wheel and MakeNodeVisible, unlike DevExpress, which shows a vertical scroll
        /// bar.
        /// </summary>
        public ScrollVisibility VertScrollVisibility { get; set; }

        public object ColumnsImageList { get; set; }

        /// <summary>
        /// SelectImageList is never read, so no node images are painted. DevExpress draws each
        /// node's image from this list by the node's image index.
        /// </summary>
        public object SelectImageList { get; set; }

        /// <summary>
        /// The node with the focus; setting it asks BeforeFocusNode first and raises
        /// FocusedNodeChanged.
        /// </summary>
        public TreeListNode FocusedNode
        {
            get { return focusedNode; }
            set { FocusNode(value); }
        }

        /// <summary>
        /// The visible columns, left to right.
        /// </summary>
        public List<TreeListColumn> VisibleColumns
        {
            get { return Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList(); }
        }

        /// <summary>
        /// The data records, an IList; a list that reports changes makes the tree reload.
        /// </summary>
        public object DataSource
        {
            get { return dataSource; }
            set
            {
                var oldList = dataSource as IBindingList;
                if (oldList != null)
                {
                    oldList.ListChanged -= DataSourceListChanged;
                }
                dataSource = value;
                var newList = dataSource as IBindingList;
                if (newList != null)
                {
                    newList.ListChanged += DataSourceListChanged;
                }
                ReloadNodes();
            }
        }

        /// <summary>
        /// Index among the rows on screen of the row painted at the top.
        /// </summary>
        public int TopVisibleNodeIndex
        {
            get { return topVisibleNodeIndex; }
            set
            {
                int max = Math.Max(0, GetVisibleRows().Count - 1);
                topVisibleNodeIndex = Math.Max(0, Math.Min(value, max));
                Invalidate();
            }
        }

        public TreeListViewInfo ViewInfo
        {
            get
            {
                int headerHeight = RowHeight + 4;
                int rowCount = Math.Max(0, (ClientSize.Height - headerHeight) / RowHeight);
                int shown = Math.Max(0, Math.Min(rowCount, GetVisibleRows().Count - topVisibleNodeIndex));
                int emptyTop = headerHeight + shown * RowHeight;
                var emptyArea = new Rectangle(0, emptyTop, ClientSize.Width, Math.Max(0, ClientSize.Height - emptyTop));
                return new TreeListViewInfo(new ColumnsInfo(GetColumnInfos(headerHeight)), rowCount, emptyArea);
            }
        }

        /// <summary>
        /// BeginInit and EndInit do nothing here, so setting DataSource loads nodes at once.
        /// DevExpress defers that work until EndInit.
        /// </summary>
        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void RefreshDataSource()
        {
            ReloadNodes();
        }

        public void LockReloadNodes()
        {
            lockReload++;
        }

        /// <summary>
        /// The last unlock reloads if the data changed while locked.
        /// </summary>
        public void UnlockReloadNodes()
        {
            if (lockReload > 0 && --lockReload == 0 && reloadPending)
            {
                ReloadNodes();
            }
        }

        /// <summary>
        /// This stub never sorts. Nodes keep the order of the DataSource records, and header clicks
        /// do not sort either. DevExpress sorts nodes by the columns' sort settings and re-sorts on
        /// EndSort.
        /// </summary>
        public void BeginSort()
        {
        }

        public void EndSort()
        {
            Invalidate();
        }

        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            if (updateCount > 0 && --updateCount == 0)
            {
                Invalidate();
            }
        }

        public void ExpandAll()
        {
            foreach (var node in AllNodes(Nodes))
            {
                node.Expanded = true;
            }
            Invalidate();
        }

        /// <summary>
        /// Expands the node's parents and scrolls so the node is on screen.
        /// </summary>
        public void MakeNodeVisible(TreeListNode node)
        {
            if (node == null)
            {
                return;
            }
            for (var parent = node.ParentNode; parent != null; parent = parent.ParentNode)
            {
                parent.Expanded = true;
            }
            var rows = GetVisibleRows();
            int index = rows.IndexOf(node);
            int rowCount = Math.Max(1, ViewInfo.VisibleRowCount);
            if (index < topVisibleNodeIndex)
            {
                TopVisibleNodeIndex = index;
            }
            else if (index >= topVisibleNodeIndex + rowCount)
            {
                TopVisibleNodeIndex = index - rowCount + 1;
            }
        }

        /// <summary>
        /// The node, column and part (header, expand button, cell) under a point.
        /// </summary>
        public TreeListHitInfo CalcHitInfo(Point point)
        {
            var info = new TreeListHitInfo { HitInfoType = HitInfoType.Empty };
            int headerHeight = RowHeight + 4;
            var column = GetColumnInfos(headerHeight).FirstOrDefault(c => point.X >= c.Bounds.Left && point.X < c.Bounds.Right);
            info.Column = column == null ? null : column.Column;
            if (point.Y < headerHeight)
            {
                info.HitInfoType = column == null ? HitInfoType.Empty : HitInfoType.Column;
                return info;
            }
            var rows = GetVisibleRows();
            int index = topVisibleNodeIndex + (point.Y - headerHeight) / RowHeight;
            if (index < 0 || index >= rows.Count)
            {
                return info;
            }
            var node = rows[index];
            info.Node = node;
            int buttonLeft = node.Level * Indent;
            bool onButton = node.HasChildren && OptionsView.ShowRoot | node.Level > 0 && point.X >= buttonLeft && point.X < buttonLeft + Indent;
            info.HitInfoType = onButton ? HitInfoType.Button : (column == null ? HitInfoType.Row : HitInfoType.Cell);
            return info;
        }

        private void FocusNode(TreeListNode node)
        {
            if (node == focusedNode)
            {
                return;
            }
            if (node != null)
            {
                var before = new BeforeFocusNodeEventArgs(node);
                if (BeforeFocusNode != null)
                {
                    BeforeFocusNode(this, before);
                }
                if (!before.CanFocus)
                {
                    return;
                }
            }
            focusedNode = node;
            if (FocusedNodeChanged != null && node != null)
            {
                FocusedNodeChanged(this, new FocusedNodeChangedEventArgs(node));
            }
            Invalidate();
        }

        internal void OnColumnsChanged()
        {
            Invalidate();
        }

        internal void OnNodeChanged(TreeListNode node, NodeChangeTypeEnum changeType)
        {
            if (NodeChanged != null)
            {
                NodeChanged(this, new NodeChangedEventArgs(node, changeType));
            }
            if (updateCount == 0)
            {
                Invalidate();
            }
        }

        /// <summary>
        /// The value of a field of a record, read through its property descriptors.
        /// </summary>
        internal object GetFieldValue(object record, string fieldName)
        {
            if (record == null || string.IsNullOrEmpty(fieldName))
            {
                return null;
            }
            var property = TypeDescriptor.GetProperties(record).Find(fieldName, false);
            return property == null ? null : property.GetValue(record);
        }

        /// <summary>
        /// The width that fits a column's caption and the values of the expanded nodes.
        /// </summary>
        internal int MeasureBestWidth(TreeListColumn column)
        {
            int width = TextRenderer.MeasureText(column.Caption ?? string.Empty, Font).Width + 8;
            if (column.ImageIndex >= 0 && ColumnsImageList is ImageList)
            {
                width = Math.Max(width, ((ImageList)ColumnsImageList).ImageSize.Width + 8);
            }
            bool first = VisibleColumns.FirstOrDefault() == column;
            foreach (var node in GetVisibleRows())
            {
                var value = node[column.FieldName];
                int cell = value is Image ? ((Image)value).Width : TextRenderer.MeasureText(Convert.ToString(value), Font).Width;
                if (first)
                {
                    cell += (node.Level + 1) * Indent;
                }
                width = Math.Max(width, cell + 8);
            }
            return Math.Max(column.MinWidth, width);
        }

        /// <summary>
        /// The nodes on screen from top to bottom: visible nodes whose parents are all expanded.
        /// </summary>
        internal List<TreeListNode> GetVisibleRows()
        {
            var rows = new List<TreeListNode>();
            AddVisibleRows(Nodes, rows);
            return rows;
        }

        private static void AddVisibleRows(TreeListNodes nodes, List<TreeListNode> rows)
        {
            foreach (var node in nodes)
            {
                if (!node.Visible)
                {
                    continue;
                }
                rows.Add(node);
                if (node.Expanded)
                {
                    AddVisibleRows(node.Nodes, rows);
                }
            }
        }

        private static IEnumerable<TreeListNode> AllNodes(TreeListNodes nodes)
        {
            foreach (var node in nodes)
            {
                yield return node;
                foreach (var child in AllNodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }

        private void DataSourceListChanged(object sender, ListChangedEventArgs e)
        {
            ReloadNodes();
        }

        /// <summary>
        /// Rebuilds the nodes from the records, keeping the expanded state of records still there.
        /// </summary>
        private void ReloadNodes()
        {
            if (lockReload > 0)
            {
                reloadPending = true;
                return;
            }
            reloadPending = false;
            var expanded = new HashSet<object>(AllNodes(Nodes).Where(n => n.Expanded).Select(n => n.Record));
            Nodes.Clear();
            focusedNode = null;
            var records = dataSource as IList;
            if (records != null)
            {
                var byKey = new Dictionary<object, TreeListNode>();
                var created = new List<KeyValuePair<TreeListNode, object>>();
                foreach (var record in records)
                {
                    var node = new TreeListNode(this, record);
                    // The key and parent fields are fixed as "ID" and "ParentID" here. DevExpress
                    // reads them from KeyFieldName and ParentFieldName, whose defaults are those
                    // names.
                    var key = GetFieldValue(record, "ID");
                    if (key != null && !byKey.ContainsKey(key))
                    {
                        byKey.Add(key, node);
                    }
                    created.Add(new KeyValuePair<TreeListNode, object>(node, GetFieldValue(record, "ParentID")));
                }
                foreach (var pair in created)
                {
                    TreeListNode parent;
                    var parentKey = pair.Value;
                    bool isRoot = parentKey == null || Equals(parentKey, RootValue) || !byKey.TryGetValue(parentKey, out parent) || parent == pair.Key;
                    if (isRoot)
                    {
                        Nodes.Add(pair.Key);
                    }
                    else
                    {
                        byKey[parentKey].Nodes.Add(pair.Key);
                        pair.Key.ParentNode = byKey[parentKey];
                    }
                }
                foreach (var node in AllNodes(Nodes).Where(n => expanded.Contains(n.Record)))
                {
                    node.Expanded = true;
                }
            }
            topVisibleNodeIndex = 0;
            if (NodesReloaded != null)
            {
                NodesReloaded(this, EventArgs.Empty);
            }
            // As with a fresh load the first node takes the focus.
            FocusNode(Nodes.Count > 0 ? Nodes[0] : null);
            Invalidate();
        }

        /// <summary>
        /// Columns fixed to the right are laid out from the right edge; the others from the left.
        /// </summary>
        private List<ColumnInfo> GetColumnInfos(int headerHeight)
        {
            var infos = new List<ColumnInfo>();
            var visible = VisibleColumns;
            int rightWidth = visible.Where(c => c.Fixed == FixedStyle.Right).Sum(c => c.Width);
            int left = 0;
            foreach (var column in visible.Where(c => c.Fixed != FixedStyle.Right))
            {
                int width = column.Width;
                if (OptionsView.AutoWidth || !column.OptionsColumn.FixedWidth)
                {
                    width = Math.Min(width, Math.Max(column.MinWidth, ClientSize.Width - rightWidth - left));
                }
                infos.Add(new ColumnInfo(column, new Rectangle(left, 0, width, headerHeight)));
                left += width;
            }
            // With AutoWidth, this stub only stretches the last unfixed column to fill the space
            // left. DevExpress instead fits all columns to the width by scaling each of them.
            if (OptionsView.AutoWidth && infos.Count > 0 && left < ClientSize.Width - rightWidth)
            {
                var last = infos[infos.Count - 1];
                infos[infos.Count - 1] = new ColumnInfo(last.Column, new Rectangle(last.Bounds.X, 0, ClientSize.Width - rightWidth - last.Bounds.X, headerHeight));
                left = ClientSize.Width - rightWidth;
            }
            int right = Math.Max(left, ClientSize.Width - rightWidth);
            foreach (var column in visible.Where(c => c.Fixed == FixedStyle.Right))
            {
                infos.Add(new ColumnInfo(column, new Rectangle(right, 0, column.Width, headerHeight)));
                right += column.Width;
            }
            return infos;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            int headerHeight = RowHeight + 4;
            var columns = GetColumnInfos(headerHeight);
            PaintHeaders(g, columns, headerHeight);
            var rows = GetVisibleRows();
            int y = headerHeight;
            var firstColumn = columns.FirstOrDefault();
            for (int index = topVisibleNodeIndex; index < rows.Count && y < ClientSize.Height; index++, y += RowHeight)
            {
                var node = rows[index];
                foreach (var info in columns)
                {
                    var bounds = new Rectangle(info.Bounds.X, y, info.Bounds.Width, RowHeight);
                    if (info == firstColumn)
                    {
                        int glyphLeft = bounds.X + node.Level * Indent;
                        if (node.HasChildren)
                        {
                            PaintExpandButton(g, new Rectangle(glyphLeft + 3, y + (RowHeight - 9) / 2, 9, 9), node.Expanded);
                        }
                        bounds = new Rectangle(glyphLeft + Indent, y, Math.Max(0, bounds.Right - glyphLeft - Indent), RowHeight);
                    }
                    PaintCell(g, node, info.Column, bounds);
                }
            }
            var emptyRows = new Rectangle(0, y, ClientSize.Width, Math.Max(0, ClientSize.Height - y));
            var args = new CustomDrawEmptyAreaEventArgs(g, new Region(emptyRows), emptyRows);
            if (CustomDrawEmptyArea != null && emptyRows.Height > 0)
            {
                CustomDrawEmptyArea(this, args);
            }
        }

        private void PaintHeaders(Graphics g, List<ColumnInfo> columns, int headerHeight)
        {
            g.FillRectangle(SystemBrushes.Control, 0, 0, ClientSize.Width, headerHeight);
            var images = ColumnsImageList as ImageList;
            foreach (var info in columns)
            {
                var bounds = info.Bounds;
                ControlPaint.DrawBorder3D(g, bounds, Border3DStyle.Etched);
                if (info.Column.ImageIndex >= 0 && images != null && info.Column.ImageIndex < images.Images.Count)
                {
                    var image = images.Images[info.Column.ImageIndex];
                    g.DrawImage(image, bounds.X + (bounds.Width - image.Width) / 2, bounds.Y + (bounds.Height - image.Height) / 2);
                }
                else
                {
                    TextRenderer.DrawText(g, info.Column.Caption ?? string.Empty, Font, Rectangle.Inflate(bounds, -3, 0), SystemColors.ControlText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            }
        }

        private static void PaintExpandButton(Graphics g, Rectangle box, bool expanded)
        {
            g.FillRectangle(Brushes.White, box);
            g.DrawRectangle(Pens.Gray, box);
            int middleY = box.Y + box.Height / 2;
            int middleX = box.X + box.Width / 2;
            g.DrawLine(Pens.Black, box.X + 2, middleY, box.Right - 2, middleY);
            if (!expanded)
            {
                g.DrawLine(Pens.Black, middleX, box.Y + 2, middleX, box.Bottom - 2);
            }
        }

        /// <summary>
        /// Asks CustomDrawNodeCell first; unless it handled the cell, paints the background and the
        /// value (a picture or text) with the appearance it left.
        /// </summary>
        private void PaintCell(Graphics g, TreeListNode node, TreeListColumn column, Rectangle bounds)
        {
            // Of the appearances, only FocusedRow's back color is applied here. DevExpress also
            // applies its other row and cell appearances.
            var focusedRow = Appearance.FocusedRow;
            bool paintFocus = node == focusedNode && OptionsSelection.EnableAppearanceFocusedRow && focusedRow.Options.UseBackColor;
            var appearance = new AppearanceObject { BackColor = paintFocus ? focusedRow.BackColor : BackColor, ForeColor = ForeColor, Font = Font };
            appearance.TextOptions.HAlignment = column.AppearanceCell.TextOptions.HAlignment;
            var args = new CustomDrawNodeCellEventArgs(g, bounds, node, column, appearance);
            if (CustomDrawNodeCell != null)
            {
                CustomDrawNodeCell(this, args);
            }
            if (args.Handled)
            {
                return;
            }
            using (var brush = new SolidBrush(appearance.BackColor))
            {
                g.FillRectangle(brush, bounds);
            }
            if (!appearance.BackColor2.IsEmpty)
            {
                using (var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(bounds, appearance.BackColor, appearance.BackColor2, appearance.GradientMode))
                {
                    g.FillRectangle(gradient, bounds);
                }
            }
            var value = node[column.FieldName];
            var image = value as Image;
            if (image != null)
            {
                g.DrawImage(image, bounds.X + (bounds.Width - image.Width) / 2, bounds.Y + (bounds.Height - image.Height) / 2);
                return;
            }
            var text = value == null && column.ColumnEdit is RepositoryItemPictureEdit ? ((RepositoryItemPictureEdit)column.ColumnEdit).NullText : Convert.ToString(value);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            if (appearance.TextOptions.HAlignment == HorzAlignment.Far)
            {
                flags |= TextFormatFlags.Right;
            }
            TextRenderer.DrawText(g, text ?? string.Empty, appearance.Font ?? Font, bounds, appearance.ForeColor, flags);
            if (OptionsView.ShowHorzLines)
            {
                g.DrawLine(Pens.Gainsboro, bounds.Left, bounds.Bottom - 1, bounds.Right, bounds.Bottom - 1);
            }
        }

        /// <summary>
        /// A click on an expand button toggles the node; a click on a row focuses it unless
        /// BeforeFocusNode refuses; a right click on a header opens the column menu.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            var hit = CalcHitInfo(e.Location);
            if (hit.HitInfoType == HitInfoType.Button && e.Button == MouseButtons.Left)
            {
                hit.Node.Expanded = !hit.Node.Expanded;
            }
            else if (hit.Node != null)
            {
                FocusNode(hit.Node);
                dragStart = e.Location;
                dragNode = e.Button == MouseButtons.Left ? hit.Node : null;
            }
            else if (hit.HitInfoType == HitInfoType.Column && e.Button == MouseButtons.Right && OptionsMenu.EnableColumnMenu)
            {
                var menu = new TreeListColumnMenu(hit.Column);
                var args = new PopupMenuShowingEventArgs(menu, e.Location);
                if (PopupMenuShowing != null)
                {
                    PopupMenuShowing(this, args);
                }
                if (menu.Items.Count > 0)
                {
                    menu.Show(this, e.Location);
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Dragging a node starts once the pointer moves a few pixels, if BeforeDragNode allows it.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragNode == null || e.Button != MouseButtons.Left || OptionsDragAndDrop.DragNodesMode == DragNodesMode.None)
            {
                return;
            }
            if (Math.Abs(e.X - dragStart.X) < SystemInformation.DragSize.Width && Math.Abs(e.Y - dragStart.Y) < SystemInformation.DragSize.Height)
            {
                return;
            }
            var node = dragNode;
            dragNode = null;
            var before = new BeforeDragNodeEventArgs(node);
            if (BeforeDragNode != null)
            {
                BeforeDragNode(this, before);
            }
            if (!before.CanDrag)
            {
                return;
            }
            if (CalcNodeDragImageIndex != null)
            {
                CalcNodeDragImageIndex(this, new CalcNodeDragImageIndexEventArgs(node));
            }
            var data = new DataObject();
            data.SetData(typeof(TreeListNode), node);
            DoDragDrop(data, DragDropEffects.Move | DragDropEffects.Copy | DragDropEffects.Link);
        }

        /// <summary>
        /// This stub overrides no keyboard handling. DevExpress moves the focused node with the
        /// arrow keys and expands or collapses nodes from the keyboard.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragNode = null;
            base.OnMouseUp(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            TopVisibleNodeIndex -= Math.Sign(e.Delta) * 3;
        }
    }
}
