// Stand-in for the vendor tree list's event arguments and enumerations (DevExpress.XtraTreeList);
// only the members the Windows Forms controls of Selmevex.Core.Component.UI.Implementation.CommonControls call.
using System;
using System.Drawing;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Menu;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList
{
    public enum HitInfoType
    {
        Empty,
        Column,
        Button,
        Cell,
        Row
    }

    public enum NodeChangeTypeEnum
    {
        Expanded,
        Visible
    }

    public enum DragNodesMode
    {
        None,
        Single
    }

    public enum ScrollVisibility
    {
        Auto,
        Always
    }

    public enum DrawFocusRectStyle
    {
        None
    }

    /// <summary>
    /// What lies under a point of the tree.
    /// </summary>
    public class TreeListHitInfo
    {
        public HitInfoType HitInfoType { get; internal set; }

        public TreeListNode Node { get; internal set; }

        public TreeListColumn Column { get; internal set; }
    }

    public class NodeEventArgs : EventArgs
    {
        public NodeEventArgs(TreeListNode node)
        {
            Node = node;
        }

        public TreeListNode Node { get; private set; }
    }

    public class NodeChangedEventArgs : NodeEventArgs
    {
        public NodeChangedEventArgs(TreeListNode node, NodeChangeTypeEnum changeType) : base(node)
        {
            ChangeType = changeType;
        }

        public NodeChangeTypeEnum ChangeType { get; private set; }
    }

    /// <summary>
    /// Gives only the node about to get focus. The vendor arguments also carry OldNode, the node
    /// focused now.
    /// </summary>
    public class BeforeFocusNodeEventArgs : NodeEventArgs
    {
        public BeforeFocusNodeEventArgs(TreeListNode node) : base(node)
        {
            CanFocus = true;
        }

        public bool CanFocus { get; set; }
    }

    public class BeforeDragNodeEventArgs : NodeEventArgs
    {
        public BeforeDragNodeEventArgs(TreeListNode node) : base(node)
        {
            CanDrag = true;
        }

        public bool CanDrag { get; set; }
    }

    public class CalcNodeDragImageIndexEventArgs : NodeEventArgs
    {
        public CalcNodeDragImageIndexEventArgs(TreeListNode node) : base(node)
        {
            ImageIndex = -1;
        }

        public int ImageIndex { get; set; }
    }

    /// <summary>
    /// Carries only the newly focused node. The vendor arguments also give OldNode, the node that
    /// had focus before.
    /// </summary>
    public class FocusedNodeChangedEventArgs : NodeEventArgs
    {
        public FocusedNodeChangedEventArgs(TreeListNode node) : base(node)
        {
        }
    }

    /// <summary>
    /// Lets a handler paint one cell; Handled skips the tree's own painting of it.
    /// </summary>
    public class CustomDrawNodeCellEventArgs : EventArgs
    {
        public CustomDrawNodeCellEventArgs(Graphics graphics, Rectangle bounds, TreeListNode node, TreeListColumn column, AppearanceObject appearance)
        {
            Graphics = graphics;
            Bounds = bounds;
            Node = node;
            Column = column;
            Appearance = appearance;
        }

        public Graphics Graphics { get; private set; }

        public Rectangle Bounds { get; private set; }

        public TreeListNode Node { get; private set; }

        public TreeListColumn Column { get; private set; }

        public AppearanceObject Appearance { get; private set; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// Lets a handler paint the area below the last row.
    /// </summary>
    public class CustomDrawEmptyAreaEventArgs : EventArgs
    {
        public CustomDrawEmptyAreaEventArgs(Graphics graphics, Region emptyAreaRegion, Rectangle emptyRows)
        {
            Graphics = graphics;
            EmptyAreaRegion = emptyAreaRegion;
            EmptyRows = emptyRows;
        }

        public Graphics Graphics { get; private set; }

        public Region EmptyAreaRegion { get; private set; }

        public Rectangle EmptyRows { get; private set; }

        public bool Handled { get; set; }
    }

    /// <summary>
    /// Lets a handler change the menu about to open at Point.
    /// </summary>
    public class PopupMenuShowingEventArgs : EventArgs
    {
        public PopupMenuShowingEventArgs(DXPopupMenu menu, Point point)
        {
            Menu = menu;
            Point = point;
        }

        public DXPopupMenu Menu { get; private set; }

        public Point Point { get; private set; }
    }

    public delegate void NodeChangedEventHandler(object sender, NodeChangedEventArgs e);

    public delegate void BeforeFocusNodeEventHandler(object sender, BeforeFocusNodeEventArgs e);

    public delegate void BeforeDragNodeEventHandler(object sender, BeforeDragNodeEventArgs e);

    public delegate void CalcNodeDragImageIndexEventHandler(object sender, CalcNodeDragImageIndexEventArgs e);

    public delegate void FocusedNodeChangedEventHandler(object sender, FocusedNodeChangedEventArgs e);

    public delegate void CustomDrawNodeCellEventHandler(object sender, CustomDrawNodeCellEventArgs e);

    public delegate void CustomDrawEmptyAreaEventHandler(object sender, CustomDrawEmptyAreaEventArgs e);

    public delegate void PopupMenuShowingEventHandler(object sender, PopupMenuShowingEventArgs e);
}

namespace DevExpress.XtraTreeList.Menu
{
    /// <summary>
    /// The menu of a column header; Column is the column clicked.
    /// </summary>
    public class TreeListColumnMenu : DXPopupMenu
    {
        public TreeListColumnMenu(TreeListColumn column)
        {
            Column = column;
        }

        public TreeListColumn Column { get; private set; }
    }
}
