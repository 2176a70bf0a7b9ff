/*
 * Wraps a DevExpress tree list in a user control that shows tree objects from a bound
 * IBindingList, paints every cell from an injected ITreeObjectProvider and IBasicSelection, and
 * turns mouse, key and drag input into selection changes or events for the host. Each node is tied
 * to its tree object through the integer value in its "ID" column, and a lazily rebuilt dictionary
 * maps those IDs back to nodes; it is cleared whenever nodes may have changed. Selection changes
 * made here set a flag so the selection's change notification does not scroll and repaint for
 * them. Bulk work such as filtering, binding and expanding runs between nested PauseUpdates and
 * ResumeUpdates calls. Columns keep the order in which they were added whenever they are shown
 * again.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraTreeList.ViewInfo;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraTreeList.Columns;
using DevExpress.Utils;
using DevExpress.XtraTreeList.Menu;
using DevExpress.Utils.Menu;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.UI;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls
{
  /// <summary>
  /// A tree-shaped navigation control that shows the assembly occurrences and their selection.
  /// </summary>
  public partial class SelmevexTreeControl : UserControl, ISelmevexTreeControl, ISelmevexTreeControlObsolete
  {
    public event EventHandler<EventArgs> TreeDragDropOccurred;
    /// <summary>
    /// Raised on each drag-over while a handler is attached; the handler sets AllowDrop to decide
    /// whether the drop is accepted.
    /// </summary>
    public event EventHandler<SelmevexTreeDragDropEventArgs> TreeDragOverNode;
    public event EventHandler<EventArgs> FilterChanged;
    public event EventHandler<EventArgs> ColumnVisibilityChange;

    /// <summary>
    /// Position of each column in tree.Columns at the time it was added; SetVisibleIndexes
    /// reapplies it so a column that is shown again returns to its original slot.
    /// </summary>
    private readonly Dictionary<TreeListColumn, int> visibleIndexMap = 
      new Dictionary<TreeListColumn, int>();

    /// <summary>
    /// Last expanded state per node ID, recorded by TreeNodeChanged; RestoreCollapsedNodes
    /// reapplies the collapsed entries, and a new data source clears it.
    /// </summary>
    private readonly Dictionary<int, bool> nodeExpansionMap = new Dictionary<int, bool>();

    /// <summary>
    /// Guards updatePauseCount so nested pause and resume calls from different threads count
    /// correctly.
    /// </summary>
    private readonly object sync = new object();
    /// <summary>
    /// Each node's ID is read from this column; a node without a value maps to -1.
    /// </summary>
    private const string IdColumnName = "ID";
    private TreeListColumn nameColumn;
    private readonly Color stickeredForeground = Color.FromArgb(60, 111, 153);
    private Color highlightedBackground = Color.FromArgb(51, 153, 255);
    private ITreeObjectProvider treeObjectProvider;
    private int currentImageIndex;
    private ECadCommandType currentCommandType;
    private TreeListColumn imageColumn;
    private Func<ITreeObject, bool> treeVisibilityFilter;
    private IBasicSelection selection;
    private bool userSelectionChange;
    private bool preserveCollapsedNodeState;
    /// <summary>
    /// ID of the node where range selection and arrow-key moves start; null until a node is
    /// selected, and reset to the first root node when its node is gone.
    /// </summary>
    private int? selectionAnchorId;
    /// <summary>
    /// Set when a drag is refused so the MouseUp that follows leaves the selection alone.
    /// </summary>
    private bool badDrag;
    /// <summary>
    /// Set when MouseDown already changed the selection, so MouseUp does not apply the same click a
    /// second time.
    /// </summary>
    private bool madeSelection;
    /// <summary>
    /// Maps node IDs to nodes; filled on demand by GetNodeFromId and emptied whenever the node set
    /// may have changed.
    /// </summary>
    private readonly Dictionary<int, TreeListNode> nodeIndex = new Dictionary<int, TreeListNode>();
    /// <summary>
    /// Nesting depth of PauseUpdates; the tree is locked only while it is above zero.
    /// </summary>
    private long updatePauseCount;
    private CadTransformerClipboardInfo clipboard;
    private readonly ToolTipController toolTipController1 = new ToolTipController();
    /// <summary>
    /// Only the keys are read, so an ID is highlighted as soon as it is present.
    /// </summary>
    private readonly Dictionary<int, bool> highlightedOccurrences = new Dictionary<int, bool>(4000);
    /// <summary>
    /// One Font per base font and style pair, so painting a cell reuses a font instead of creating
    /// one per draw.
    /// </summary>
    private readonly Dictionary<Tuple<Font, FontStyle>, Font> styledFonts = new Dictionary<Tuple<Font, FontStyle>, Font>();
    private static readonly SelmevexViewId viewId = new SelmevexViewId(new Guid("50E957E4-F1E1-41f0-8F26-008A926B13C9"), "Tree");

    /// <summary>
    /// Scroll position saved by the outermost PauseUpdates and restored by the matching
    /// ResumeUpdates.
    /// </summary>
    private int TopVisibleNodeIndex { get; set; }

    public ContextMenuStrip ContextMenuStrip
    {
      get { return tree.ContextMenuStrip; }
      set { tree.ContextMenuStrip = value; }
    }

    /// <summary>
    /// Wires the tree's events to this control. Node focus is refused in TreeBeforeFocusNode, so
    /// the look of selected rows comes only from TreeCustomDrawNodeCell and the injected selection,
    /// not from tree focus.
    /// </summary>
    public SelmevexTreeControl()
    {
      InitializeComponent();
      tree.CustomDrawEmptyArea += TreeCustomDrawEmptyArea;
      tree.CustomDrawNodeCell += TreeCustomDrawNodeCell;
      tree.MouseUp += TreeMouseUp;
      tree.MouseDown += TreeMouseDown;
      tree.BeforeDragNode += TreeBeforeDragNode;
      tree.DragDrop += TreeDragDrop;
      tree.DragOver += TreeDragOver;
      tree.NodeChanged += TreeNodeChanged;
      tree.NodesReloaded += TreeNodesReloaded;
      tree.KeyDown += TreeKeyDown;
      tree.CalcNodeDragImageIndex += TreeCalcNodeDragImageIndex;

      tree.OptionsSelection.EnableAppearanceFocusedCell = false;
      tree.OptionsSelection.EnableAppearanceFocusedRow = false;
      tree.BeforeFocusNode += TreeBeforeFocusNode;
      tree.PopupMenuShowing += TreeShowTreeListMenu;
      tree.OptionsBehavior.EnableFiltering = true;
      tree.OptionsMenu.ShowExpandCollapseItems = false;
    }

    /// <summary>
    /// Sets the background used for highlighted nodes that are neither selected nor on a part with
    /// a selected face, then repaints.
    /// </summary>
    public void SetHighlightColor(Color color)
    {
      highlightedBackground = color;
      RefreshHighlighting();
    }

    public SelmevexViewId ViewId
    {
      get { return viewId; }
    }

    // The application injects a key handler
    public IKeyHandler ShortcutKeyHandler
    {
      get;
      set;
    }

    #region Event Handlers
    /// <summary>
    /// Replaces the column header menu with one check item per column except the name and image
    /// columns; menus opened over other areas keep their default items. Each item flips its column
    /// through HandleColumnVisibilityChange.
    /// </summary>
    private void TreeShowTreeListMenu(object sender, PopupMenuShowingEventArgs e)
    {
      if (tree.CalcHitInfo(e.Point).HitInfoType != HitInfoType.Column)
      {
        return;
      }

      var menu = ((TreeListColumnMenu)e.Menu);
      menu.Items.Clear();
      if (menu.Column == null)
      {
        return;
      }

      foreach (TreeListColumn column in tree.Columns)
      {
        if (column != nameColumn && column != imageColumn)
        {
          menu.Items.Add(
            new DXMenuCheckItem(column.Caption, column.Visible, null, HandleColumnVisibilityChange) { Tag = column });
        }
      }
    }

    private void HandleColumnVisibilityChange(object sender, EventArgs e)
    {
      // The menu item's Tag holds its column; the column is looked up again by field name and set
      // to the opposite of its current visibility.
      var column = (DevExpress.XtraTreeList.Columns.TreeListColumn)((DevExpress.Utils.Menu.DXMenuCheckItem)sender).Tag;
      SetColumnVisiblilityByFieldName(column.FieldName, !column.Visible);
    }

    /// <summary>
    /// No node can take focus, so keyboard and mouse handling here drive the selection instead of
    /// the tree's focused node.
    /// </summary>
    private static void TreeBeforeFocusNode(object sender, BeforeFocusNodeEventArgs e)
    {
      e.CanFocus = false;
    }

    private void TreeKeyDown(object sender, KeyEventArgs e)
    {
      // The injected handler sees every key first under the global view ID, so it must be set
      // before keys reach the tree; a key it handles skips tree navigation.
      ShortcutKeyHandler.HandleKeys(SelmevexViewId.GlobalId, e);
      if (e.Handled)
      {
        return;
      }

      switch (e.KeyCode)
      {
        case Keys.Up:
          MoveSelectionUpOne();
          break;
        case Keys.Down:
          MoveSelectionDownOne();
          break;
        case Keys.PageUp:
          MoveSelectionUpOnePage();
          break;
        case Keys.PageDown:
          MoveSelectionDownOnePage();
          break;
        case Keys.Right:
        case Keys.Add:
          ExpandSelectedNodes();
          break;
        case Keys.Left:
        case Keys.Subtract:
          CollapseSelectedNodes();
          break;
      }
      // Repaints after any key that was not handled above, whether or not it matched a case.
      Refresh();
    }

    private void ExpandSelectedNodes()
    {
      ExpandCollapseSelectedOccurrences(true);
    }

    private void CollapseSelectedNodes()
    {
      ExpandCollapseSelectedOccurrences(false);
    }

    private void ExpandCollapseSelectedOccurrences(bool state)
    {
      // Only occurrence items in the selection are expanded or collapsed; items with no node in
      // the current tree are skipped.
      var items = selection.GetFilteredItems(EntityType.Occurrence);
      foreach (var selectedItem in items)
      {
        var node = GetNodeFromId(selectedItem.EntityId);
        if (node == null) continue;
        node.Expanded = state;
      }
    }

    private static void TreeCalcNodeDragImageIndex(object sender, CalcNodeDragImageIndexEventArgs e)
    {
      // Every dragged node shows image 0 of the tree's image list.
      e.ImageIndex = 0;
    }

    private void TreeNodeChanged(object sender, NodeChangedEventArgs e)
    {
      // Expand and collapse changes are recorded by node ID only while PreserveCollapsedNodeState
      // is off, so expansion done during a reload cannot overwrite the states that
      // RestoreCollapsedNodes will apply.
      if (!preserveCollapsedNodeState && e.ChangeType == NodeChangeTypeEnum.Expanded)
      {
        nodeExpansionMap[GetIdFromNode(e.Node)] = e.Node.Expanded;
      }
    }

    /// <summary>
    /// When false, left clicks with Ctrl or Shift and right clicks with Ctrl change nothing, and a
    /// selection change does not scroll its last item into view.
    /// </summary>
    public bool MultipleSelection
    {
      get;
      set;
    }

    private void TreeBeforeDragNode(object sender, BeforeDragNodeEventArgs e)
    {
      // A drag may only start from a node that is already selected; otherwise the drag is
      // cancelled and badDrag makes the next MouseUp do nothing.
      var id = GetIdFromNode(e.Node);
      if (!selection.ContainsNonFaceItem(id))
      {
        e.CanDrag = false;
        badDrag = true;
      }
    }

    private void TreeDragOver(object sender, DragEventArgs e)
    {
      // With no subscriber the drop effect is left as the tree list set it.
      if (TreeDragOverNode != null)
      {
        int sourceNodeId;
        int targetNodeId;
        GetDragDropSourceAndTargetNodeIds(e, out sourceNodeId, out targetNodeId);
          
        // Ctrl wins when both keys are held, so Ctrl plus Alt gives Copy; Alt alone gives Link and
        // no modifier gives Move.
        bool isCopyDrag = (e.KeyState & 8) == 8;          // CTRL key is current holding down.
        bool isViewOrderDrag = (e.KeyState & 32) == 32; // ALT key is currently held down.

        var dragDropEventArgs = new SelmevexTreeDragDropEventArgs(sourceNodeId, targetNodeId, isViewOrderDrag, isCopyDrag);
        TreeDragOverNode(this, dragDropEventArgs);
        if (!dragDropEventArgs.AllowDrop)
        {
          e.Effect = DragDropEffects.None;
          return;
        }

        if (isCopyDrag || isViewOrderDrag)
        {
          e.Effect = isCopyDrag ? DragDropEffects.Copy : DragDropEffects.Link;
        }
        else
        {
          e.Effect = DragDropEffects.Move;
        }
      }
    }

    private void TreeDragDrop(object sender, DragEventArgs e)
    {
      // The subscriber carries out the drop; this event passes no node IDs.
      if (TreeDragDropOccurred != null)
      {
        TreeDragDropOccurred(this, new EventArgs());
      }
      // The effect is reset to None after the subscribers have run.
      e.Effect = DragDropEffects.None;
    }

    private void GetDragDropSourceAndTargetNodeIds(DragEventArgs e, out int sourceNodeId, out int targetNodeId)
    {
      // Drag coordinates are in screen space and are converted before hit-testing; a missing
      // source or target node becomes ID -1.
      var pt = tree.PointToClient(new Point(e.X, e.Y));
      var sourceNode = e.Data.GetData(typeof(TreeListNode)) as TreeListNode;
      var targetNode = tree.CalcHitInfo(pt).Node;

      sourceNodeId = GetIdFromNode(sourceNode);
      targetNodeId = GetIdFromNode(targetNode);
    }

    public IBasicSelection Selection
    {
      get 
      { 
        return selection; 
      }
      set 
      {
        // The handler is moved from the old selection to the new one, so only the current
        // selection triggers repaints here.
        if (selection != null)
        {
          selection.SelectionChanged -= HandleSelectionChange;
        }
        selection = value;
        if (selection != null)
        {
          selection.SelectionChanged += HandleSelectionChange;
        }
      }
    }

    public string VisibleColumns
    {
      get
      {
        // Each visible field name is followed by a comma, for example "Name,Qty," for two visible
        // columns.
        string visibleColumns = "";
        foreach(TreeListColumn col in tree.VisibleColumns)
        {
          visibleColumns += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},", col.FieldName);
        }
        return visibleColumns;
      }
      set
      {
        // Empty entries, such as the one after the trailing comma, are dropped; listed columns are
        // shown and unlisted ones are not hidden.
        var columns = value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string fieldName in columns)
        {
          SetColumnVisiblilityByFieldName(fieldName, true);
        }
      }
    }

    private void HandleSelectionChange(object sender, EventArgs e)
    {
      // Changes made by this control's own selection code are ignored here; they are repainted by
      // the mouse and key handlers instead.
      if (userSelectionChange) return;
      // The notification may come from another thread, so the scroll, hint removal and repaint run
      // on the UI thread.
      ThreadSafeControlUpdate(
          () => 
            {
              var lastSelectedItem = selection.LastItemAdded;
              if ((lastSelectedItem != null) && MultipleSelection)
              {
                var node = GetNodeFromId(lastSelectedItem.EntityId);
                tree.MakeNodeVisible(node);
              }
              toolTipController1.HideHint();
              this.Refresh();
            });
        }

    private void TreeMouseUp(object sender, MouseEventArgs e)
    {
      // A MouseUp after a refused drag only clears the flag, so the press that tried to drag never
      // changes the selection.
      if (badDrag)
      {
        badDrag = false;
        return;
      }
      var hitInfo = tree.CalcHitInfo(new Point(e.X, e.Y));
      var hitNode = hitInfo.Node;

      // Only the left button acts on release; right-button selection is done on press so the
      // context menu sees it.
      switch (e.Button)
      {
        case MouseButtons.Left:
          HandleLeftMouseUp(hitNode);
          break;
      }

      Refresh();
    }

    private void TreeMouseDown(object sender, MouseEventArgs e)
    {
      var hitInfo = tree.CalcHitInfo(new Point(e.X, e.Y));
      // Presses on an expand button are skipped so that expanding or collapsing a node does not
      // select it.
      if (hitInfo.HitInfoType == HitInfoType.Button)
      {
        return;
      }
      
      var hitNode = hitInfo.Node;

      switch (e.Button)
      {
        case MouseButtons.Left:
          HandleLeftMouseDown(hitNode);
          break;
        case MouseButtons.Right:
          HandleRightMouseDown(hitNode);
          break;
      }
      Refresh();
    }

    /// <summary>
    /// A plain press on an unselected node selects it at once, but on a selected node it waits for
    /// MouseUp so a multi-node selection can still be dragged. Ctrl toggles and Shift range-selects
    /// only when the node is not yet selected; Ctrl plus Shift does nothing.
    /// </summary>
    private void HandleLeftMouseDown(TreeListNode hitNode)
    {
      madeSelection = false;
      var hitTreeObject = GetTreeObjectFromNode(hitNode);
      if (hitTreeObject == null)
        return;
      if (!ControlKeyDown && !ShiftKeyDown)
      {
        if (!selection.ContainsNonFaceItem(hitTreeObject.EntityId))
        {
          SingleSelect(hitTreeObject);
        }
        return;
      }
      
      if (MultipleSelection && ControlKeyDown && !ShiftKeyDown)
      {
        if (!selection.ContainsNonFaceItem(hitTreeObject.EntityId))
        {
          ToggleSelection(hitTreeObject);
        }
        return;
      }
      
      if (MultipleSelection && !ControlKeyDown && ShiftKeyDown)
      {
        if (!selection.ContainsNonFaceItem(hitTreeObject.EntityId))
        {
          DoRangeSelect(hitNode);
        }
      }
    }

    /// <summary>
    /// A right press on a selected node, or with Shift held, keeps the selection so the context
    /// menu acts on it; Ctrl adds the node when multiple selection is on, and a plain right press
    /// selects only that node.
    /// </summary>
    private void HandleRightMouseDown(TreeListNode hitNode)
    {
      var hitTreeObject = GetTreeObjectFromNode(hitNode);
      if (hitTreeObject == null)
        return;
      if (selection.ContainsNonFaceItem(hitTreeObject.EntityId) || ShiftKeyDown)
      {
        return;
      }
      
      if (MultipleSelection && ControlKeyDown)
      {
        ToggleSelection(hitTreeObject);
        return;
      }
      
      if (!ControlKeyDown)
      {
        SingleSelect(hitTreeObject);
      }
    }

    /// <summary>
    /// Completes presses deferred by HandleLeftMouseDown: with three nodes selected, a plain click
    /// on one of them leaves only that node selected on release, and a Ctrl click on a selected
    /// node removes it here. Shift does nothing on release.
    /// </summary>
    private void HandleLeftMouseUp(TreeListNode hitNode)
    {
      var hitTreeObject = GetTreeObjectFromNode(hitNode);
      if (hitTreeObject == null)
        return;
      if (!ControlKeyDown && !ShiftKeyDown)
      {
        if (!madeSelection) SingleSelect(hitTreeObject);
      } else if (MultipleSelection && ControlKeyDown && !ShiftKeyDown)
      {
        if (!madeSelection) ToggleSelection(hitTreeObject);
      }
    }

    private void SingleSelect(ITreeObject hitTreeObject)
    {
      // The anchor and the flag pair let range and arrow moves start here, and keep
      // HandleSelectionChange from reacting to this change.
      madeSelection = true;
      selectionAnchorId = hitTreeObject.ID;
      userSelectionChange = true;
      selection.MakeCurrentSelection(hitTreeObject.CreateSelectedItem());
      userSelectionChange = false;
    }

    private void DoRangeSelect(TreeListNode hitNode)
    {
      // A range cannot be built while any face is selected.
      if (selection.IsAnyFaceSelected)
      {
        return; // Cannot multiple select when a face is selected
      }
      madeSelection = true;
      var makeSelectionArray = new List<ISelectedItem>();
      if (!selectionAnchorId.HasValue)
      {
        // Without an anchor, the range starts at the last selected item, or at the clicked node
        // itself when nothing is selected.
        selectionAnchorId = selection.LastItemAdded == null ? GetIdFromNode(hitNode) : GetLastSelectedTreeObjectId();
      }
      var nodeToStartAt = GetNodeFromId(selectionAnchorId.Value);
      // Walks visible nodes from the anchor towards the clicked node: with the anchor on row 2 and
      // a click on row 5, the upward search from row 2 never meets row 5, so rows 2, 3 and 4 are
      // added going down, then row 5.
      var searchUp = SearchUpwardForNode(nodeToStartAt, hitNode);

      ITreeObject treeObject;
      TreeListNode node;
      // If the anchor node is missing, node starts null, the loop is skipped and only the clicked
      // end is added.
      for (node = nodeToStartAt; node != null && node != hitNode; node = searchUp ? node.PrevVisibleNode : node.NextVisibleNode)
      {
        treeObject = GetTreeObjectFromNode(node);
        if (treeObject != null)
        {
          makeSelectionArray.Add(treeObject.CreateSelectedItem());
        }
      }
      treeObject = GetTreeObjectFromNode(hitNode);
      if (treeObject != null)
      {
        makeSelectionArray.Add(treeObject.CreateSelectedItem());
      }
      // The range replaces the whole selection; the anchor is left in place so later Shift clicks
      // extend from the same start.
      userSelectionChange = true;
      selection.MakeCurrentSelection(makeSelectionArray.ToArray());
      userSelectionChange = false;
    }

    /// <summary>
    /// Callers must ensure the selection has a last added item.
    /// </summary>
    private int GetLastSelectedTreeObjectId()
    {
      return selection.LastItemAdded.EntityId;
    }

    private void ToggleSelection(ITreeObject hitTreeObject)
    {
      if (selection.IsAnyFaceSelected)
      {
        return; // Cannot multiple select when a face is selected
      }
      madeSelection = true;
      var id = hitTreeObject.EntityId;
      // The toggled node becomes the anchor whether it was added or removed.
      selectionAnchorId = hitTreeObject.ID;
      userSelectionChange = true;
      if (selection.ContainsNonFaceItem(id))
      {
        selection.RemoveNonFaceItem(id);
      }
      else
      {
        selection.Add(hitTreeObject.CreateSelectedItem());
      }
      userSelectionChange = false;
    }

    #endregion

    #region Arrow Keys
    /// <summary>
    /// Moves a single selection one visible row up from the anchor; at the first row there is no
    /// previous node and nothing changes.
    /// </summary>
    private void MoveSelectionUpOne()
    {
      var anchorNode = GetAnchorNode();
      if (anchorNode != null)
      {
        MoveSelection(anchorNode.PrevVisibleNode);
      }
    }
        
    private void MoveSelectionDownOne()
    { 
      var anchorNode = GetAnchorNode();
      if (anchorNode != null)
      {
        MoveSelection(anchorNode.NextVisibleNode);
      }
    }

    /// <summary>
    /// Steps forward up to one fewer than the visible row count, stopping at the last visible node:
    /// with 20 rows showing the selection moves 19 rows down. The empty loop body is intended.
    /// </summary>
    private void MoveSelectionDownOnePage()
    {
      var anchorNode = GetAnchorNode();
      if (anchorNode != null)
      {
        var size = tree.ViewInfo.VisibleRowCount - 1;

        for (int index = 0;
          anchorNode.NextVisibleNode != null && index < size;
          index++, anchorNode = anchorNode.NextVisibleNode) ;
        MoveSelection(anchorNode);
      }
    }
        
    private void MoveSelectionUpOnePage()
    { 
      var anchorNode = GetAnchorNode();
      if (anchorNode != null)
      {
        var size = tree.ViewInfo.VisibleRowCount - 1;

        for (int index = 0;
          anchorNode.PrevVisibleNode != null && index < size;
          index++, anchorNode = anchorNode.PrevVisibleNode) ;
        MoveSelection(anchorNode);
      }
    }

    /// <summary>
    /// A null target, at either end of the tree, leaves the selection unchanged; otherwise the node
    /// is selected alone and scrolled into view.
    /// </summary>
    private void MoveSelection(TreeListNode node)
    {
      if (node != null)
      {
        var treeObject = GetTreeObjectFromNode(node);
        SingleSelect(treeObject);
        MakeVisible(treeObject);
      }
    }

    /// <summary>
    /// Falls back to the first root node when there is no anchor or its node no longer exists, for
    /// example after a reload or filter. On an empty tree the anchor becomes -1 and null is
    /// returned.
    /// </summary>
    private TreeListNode GetAnchorNode()
    {
      if (!selectionAnchorId.HasValue)
      {
        selectionAnchorId = GetIdFromNode(FirstNode);
      }

      var anchorNode = GetNodeFromId(selectionAnchorId.Value);
      if (anchorNode == null)
      {
        selectionAnchorId = GetIdFromNode(FirstNode);
        anchorNode = FirstNode;
      }
      return anchorNode;
    }

    private TreeListNode FirstNode
    {
      get
      {
        // First root node, or null when the tree has no nodes.
        return tree.Nodes != null && tree.Nodes.Count > 0 ? tree.Nodes[0] : null;        
      }
    }

    /// <summary>
    /// Returns true when the target is reached walking up through visible nodes from the start, so
    /// a target at or above the start is true; a null start is false.
    /// </summary>
    private static bool SearchUpwardForNode(TreeListNode nodeToStartAt, TreeListNode nodeToSearchFor)
    {
      var node = nodeToStartAt;
      for (; node != null && node != nodeToSearchFor; node = node.PrevVisibleNode)
      {
      }
      return node != null;
    }

    #endregion

    private ITreeObject GetTreeObjectFromNode(TreeListNode node)
    {
      // A null node returns null without asking the provider.
      return node == null ? null : treeObjectProvider.GetTreeObject(GetIdFromNode(node));
    }

    private bool ControlKeyDown
    {
      // ModifierKeys reads the keyboard state at the moment of the call, not when the event was
      // raised.
      get { return (ModifierKeys & Keys.Control) == Keys.Control; }
    }

    private bool ShiftKeyDown
    {
      get { return (ModifierKeys & Keys.Shift) == Keys.Shift; }
    }

    /// <summary>
    /// Returns -1 for a null node or an empty ID cell; a present value must be a boxed int for the
    /// cast to succeed.
    /// </summary>
    private static int GetIdFromNode(TreeListNode node)
    {
      if (node != null)
      {
        object o = node[IdColumnName];
        if (o != null)
        {
          return (int)o;
        }
      }
      return -1;
    }

    // Find the node, rebuilding the node index first when it is empty.
    private TreeListNode GetNodeFromId(int id)
    {
      // An empty index means it was cleared by a reload, list change, new data source or pause, so
      // it is rebuilt from the whole tree; an unknown ID gives null.
      if (nodeIndex.Count == 0)
      {
        RebuildNodeIndex(tree.Nodes);
      }
      TreeListNode node;
      nodeIndex.TryGetValue(id, out node);
      return node;
    }

    /// <summary>
    /// Only nodes with an ID are indexed, and the children of a node without one are skipped as
    /// well; IDs must be unique, since Dictionary.Add throws on a duplicate.
    /// </summary>
    private void RebuildNodeIndex(TreeListNodes nodes)
    {
      if (nodes == null) return;

      foreach (TreeListNode node in nodes)
      {
        var nodeId = GetIdFromNode(node);
        if (nodeId != -1)
        {
          nodeIndex.Add(nodeId, node);
          RebuildNodeIndex(node.Nodes);
        }
      }
    }

    public IBindingList DataSource
    {
      get { return (IBindingList)tree.DataSource; }
      set
      {
        // Runs on the UI thread. Highlights, the node index and recorded expansion states all
        // refer to the old nodes and are dropped before the new list is bound.
        ThreadSafeControlUpdate(
          () =>
            {
              highlightedOccurrences.Clear();
              nodeIndex.Clear();
              nodeExpansionMap.Clear();

              if (DataSource != null)
              {
                // The ListChanged handler moves from the old list to the new one so only the bound
                // list clears the node index.
                DataSource.ListChanged -= DataSourceListChanged;
              }
              tree.DataSource = value;
              
              if (DataSource != null)
              {
                DataSource.ListChanged += DataSourceListChanged;
              }
              tree.RefreshDataSource();
              // The filter is applied to every node while the tree is paused, then all nodes are
              // expanded through the tree list itself, not through this control's ExpandAll.
              PauseUpdates();
              ChangeNodeVisibility(tree.Nodes);
              ResumeUpdates();
              tree.ExpandAll();
              tree.Show();
            });
      }
    }

    private void TreeNodesReloaded(object sender, EventArgs e)
    {
      // A reload replaces the node objects, so the cached ID to node map is no longer valid.
      nodeIndex.Clear();
    }
        
    private void DataSourceListChanged(object sender, ListChangedEventArgs e)
    {
      // Structural changes clear the node index; item value changes keep it because the nodes stay
      // the same.
      switch (e.ListChangedType)
      {
        case ListChangedType.Reset:
        case ListChangedType.ItemMoved:
        case ListChangedType.ItemDeleted:
        case ListChangedType.ItemAdded:
          nodeIndex.Clear();
          break;
      }
    }

    public ImageList ColumnsImageList
    {
      get { return tree.ColumnsImageList as ImageList; }
      set { tree.ColumnsImageList = value; }
    }

    public ImageList SelectImageList
    {
      get { return tree.SelectImageList as ImageList; }
      set { tree.SelectImageList = value; }
    }

    // The application injects this TreeObjectProvider
    public ITreeObjectProvider TreeObjectProvider
    {
      get { return treeObjectProvider; }
      set { treeObjectProvider = value; }
    }

    #region Display

    /// <summary>
    /// Paints the area below the last row white and draws a 2-pixel vertical line at the left edge
    /// of the column in the second entry of the columns info. The default drawing is suppressed
    /// only when that line is drawn; with fewer than two entries nothing is painted here.
    /// </summary>
    private void TreeCustomDrawEmptyArea(object sender, CustomDrawEmptyAreaEventArgs e)
    {
      TreeListColumn firstUserVisibleColumn = null;

      var infos = new ArrayList(tree.ViewInfo.ColumnsInfo.Columns.ToList());
      if (tree.ViewInfo == null || tree.ViewInfo.ColumnsInfo == null || infos == null)
        return;
      if (infos.Count > 1 && infos[1] is ColumnInfo)
      {
        var info = (ColumnInfo)infos[1];
        if (info != null)
          firstUserVisibleColumn = info.Column;
      }
      if (firstUserVisibleColumn != null)
      {
        var nameColumnStartPosition = tree.ViewInfo.ColumnsInfo[firstUserVisibleColumn].Bounds.X;

        e.Graphics.FillRegion(new SolidBrush(Color.White), e.EmptyAreaRegion);

        if (nameColumnStartPosition < tree.ViewInfo.EmptyArea.Width)
        {
          int i = nameColumnStartPosition - e.EmptyRows.X;
          e.Graphics.DrawLine(
              new Pen(SystemColors.ControlDarkDark, 2),
              i,
              e.EmptyRows.Y,
              i,
              e.EmptyRows.Y + e.EmptyRows.Height);

          e.Handled = true;
        }
      }
    }
        
    /// <summary>
    /// Paints each cell from the tree object's state. Text is dark gray when the clipboard holds a
    /// cut of the object, blue for an active sticker, black otherwise. Background is LightGray or
    /// SteelBlue when selected, LightGoldenrodYellow or LimeGreen when a face on its part is
    /// selected, else White or the highlight color; the second of each pair is used when
    /// highlighted.
    /// </summary>
    private void TreeCustomDrawNodeCell(object sender, CustomDrawNodeCellEventArgs e)
    {
      if (e.Node == null)
      {
        return;
      }

      var treeObject  = TreeObjectProvider.GetTreeObject(GetIdFromNode(e.Node));
      if (treeObject == null)
      {
        return;
      }

      var component = treeObject.Component;
      var selected = IsOccurrenceSelected(treeObject.CadEntityType, treeObject.EntityId);
      var style = FontStyle.Regular;
      var stickered = treeObject.HasActiveSticker(currentCommandType);

      // Only a Cut clipboard grays text; a copied object is drawn normally.
      bool cutOrCopied = clipboard != null &&
                         clipboard.ClipboardOperationType == ClipboardOperation.Cut &&
                         clipboard.ContainsOccurrence(treeObject.EntityId);
      var foreColor = stickered ?
        (cutOrCopied ? Color.DarkGray : stickeredForeground) :
          (cutOrCopied ? Color.DarkGray : Color.Black);
      Color backgroundColor;
      var highlighted = IsOccurrenceHighlighted(treeObject.ID);

      if (selected)
      {
        backgroundColor = highlighted ? Color.SteelBlue : Color.LightGray;
      }
      else if (component != null && selection.ContainsFaceItemOnPart(component.Id))
      {
        backgroundColor = highlighted ? Color.LimeGreen : Color.LightGoldenrodYellow;
      }
      else
      {
        backgroundColor = highlighted ? highlightedBackground : Color.White;
      }

      // The image column is drawn entirely here and marked handled, so the tree list paints
      // nothing in it.
      if (e.Column == imageColumn)
      {
        e.Graphics.FillRegion(new SolidBrush(backgroundColor), new Region(e.Bounds));
        if (stickered)
        {
          var image = ColumnsImageList.Images[currentImageIndex];

          // Centers the sticker image and shifts it 2 pixels right: a 32-pixel-wide cell with a
          // 16-pixel image gives x = X + 8 + 2.
          var x = e.Bounds.X + (e.Bounds.Width / 2 - image.Width / 2) + 2;
          var y = e.Bounds.Y + (e.Bounds.Height / 2 - image.Height / 2);
          e.Graphics.DrawImage(image, new Point(x, y));
        }
        else if (treeObject.HasSticker)
        {
          e.Graphics.FillRegion(
              new SolidBrush(selected ? Color.DarkGray : Color.LightGray),
              new Region(new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 5, 8, 8)));
        }
        e.Handled = true;
      }

      if (stickered)
      {
        style = FontStyle.Bold;
      }

      if (e.Column == nameColumn)
      {
        var gdtOccurrence = treeObject.DataObject as ICadGdtOccurrence;
        if (gdtOccurrence != null)
        {
          // Any refresh status code other than 900 marks the name cell with a pink gradient and
          // underline, and shows the status message as a hint while the object is selected.
          if ((int)gdtOccurrence.Gdt.RefreshStatusCode != 900)
          {
            if (selected)
              toolTipController1.ShowHint(gdtOccurrence.Gdt.RefreshStatusMsg);
            e.Appearance.BackColor2 = Color.LightPink;
            e.Appearance.GradientMode = System.Drawing.Drawing2D.LinearGradientMode.Vertical;
            style |= FontStyle.Underline;
          }
        }
      }

      if (e.Column == nameColumn && treeObject.IsDeleted)
      {
        style |= FontStyle.Strikeout;
      }

      // Bold for active stickers, plus underline and strikeout as set above, using the cached
      // font.
      e.Appearance.Font = GetStyledFont(e.Appearance.Font, style);
      e.Appearance.ForeColor = foreColor;
      e.Appearance.BackColor = backgroundColor;

      // The filter is re-checked as each cell is drawn, and the node's Visible is written only
      // when it differs.
      var isNodeVisible = IsNodeVisible(treeObject);
      if (e.Node.Visible != isNodeVisible)
      {
        e.Node.Visible = isNodeVisible;
      }
    }

    /// <summary>
    /// The key uses the base font instance and the style, and each font is kept for the life of the
    /// control.
    /// </summary>
    private Font GetStyledFont(Font baseFont, FontStyle style)
    {
      var key = Tuple.Create(baseFont, style);
      Font font;
      if (!styledFonts.TryGetValue(key, out font))
      {
        font = new Font(baseFont, style);
        styledFonts[key] = font;
      }
      return font;
    }

    private bool IsNodeVisible(ITreeObject treeObject)
    {
      // The filter runs first and may receive a null object; null objects and bodies before or
      // after a cut are hidden whatever the filter returns.
      if (treeVisibilityFilter != null && !treeVisibilityFilter(treeObject))
      {
        return false;
      }
      if (treeObject == null)
      {
        return false;
      }
      if (treeObject.CadEntityType == EntityType.BodyAfterCut ||
          treeObject.CadEntityType == EntityType.BodyBeforeCut)
      {
        return false;
      }
      return true;
    }

    private bool IsOccurrenceSelected(EntityType entityType, int occurrenceId)
    {
      // Only non-face selection items count as the occurrence being selected.
      return selection.ContainsNonFaceItem(entityType, occurrenceId);
    }
    #endregion
        

    #region Columns

    public int NumberOfColumns
    {
      get { return tree.Columns.Count; }
    }

    public bool DragAndDropEnabled
    {
      // Reports enabled only for single-node drag mode; the setter also turns the tree's AllowDrop
      // on or off.
      get { return tree.OptionsDragAndDrop.DragNodesMode == DragNodesMode.Single; }
      set
      {
        tree.AllowDrop = value;
        tree.OptionsDragAndDrop.DragNodesMode = value ? 
          DragNodesMode.Single : DragNodesMode.None;
      }
    }

    public Func<ITreeObject, bool> TreeVisibilityFilter
    {
      get
      {
        return treeVisibilityFilter;
      }
      set
      {
        // Assigning the same delegate again is ignored, so RefreshTreeFilter is needed when the
        // filter's result changes.
        if (value == treeVisibilityFilter)
        {
          return;
        }
        treeVisibilityFilter = value;
        // Every node is re-evaluated while the tree is paused, then FilterChanged is raised; a
        // null filter hides only null objects and cut bodies.
        PauseUpdates();
        ChangeNodeVisibility(tree.Nodes);
        ResumeUpdates();
        if (FilterChanged != null)
        {
          FilterChanged(this, new EventArgs());
        }
      }
    }

    public void RefreshTreeFilter()
    {
      // Without a filter this does nothing.
      if (treeVisibilityFilter == null) return;
      PauseUpdates();
      ChangeNodeVisibility(tree.Nodes);
      ResumeUpdates();
    }

    public void HighlightOccurrence(int occurrenceId)
    {
      // Does not repaint; call RefreshHighlighting after marking. A new data source clears all
      // highlights.
      highlightedOccurrences[occurrenceId] = true;
    }

    public void ClearHighlighting()
    {
      highlightedOccurrences.Clear();
    }

    public void RefreshHighlighting()
    {
      Refresh();
    }

    public bool IsOccurrenceHighlighted(int occurrenceId)
    {
      return highlightedOccurrences.ContainsKey(occurrenceId);
    }

    /// <summary>
    /// Visits every node depth first, including the children of hidden nodes, so each keeps its own
    /// filter result.
    /// </summary>
    private void ChangeNodeVisibility(IEnumerable<TreeListNode> nodes)
    {
      if (nodes == null)
      {
        return;
      }
      foreach (var node in nodes)
      {
        node.Visible = IsNodeVisible(GetTreeObjectFromNode(node));
        ChangeNodeVisibility(node.Nodes);
      }
    }

    public void ShowColumnByFieldName(string fieldName)
    {
      SetColumnVisiblilityByFieldName(fieldName, true);
    }

    public void HideColumnByFieldName(string fieldName)
    {
      SetColumnVisiblilityByFieldName(fieldName, false);
    }

    public void AddNumberColumn(string caption, string fieldName, bool visible, int imageIndex)
    {
      var column = AddNormalColumn(caption, fieldName, visible, imageIndex);
      // Number columns are right aligned.
      column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
    }

    public void AddTheImageColumn(string caption, string fieldName, bool visible, int imageIndex)
    {
      // Calling this again replaces the stored image column reference, and drawing and menus then
      // refer to the newer column.
      imageColumn = AddNormalColumn(caption, fieldName, visible, imageIndex);

      // A picture editor with a blank NullText keeps cells without an image empty.
      var pictureEdit = new DevExpress.XtraEditors.Repository.RepositoryItemPictureEdit { NullText = " " };
      tree.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] { pictureEdit });
      imageColumn.ColumnEdit = pictureEdit;
    }

    public void AddTheNameColumn(string fieldName)
    {
      // Only one name column is allowed, since drawing and sizing treat it specially.
      if (nameColumn != null)
      {
        throw new ApplicationException("Cannot add more than one name column.");
      }
      nameColumn = AddColumn();
      nameColumn.Caption = "Name";
      nameColumn.FieldName = fieldName;
      nameColumn.MinWidth = 27;
      // The name column is not fixed so it stretches; AutosizeColumns later sets its width from
      // the control width.
      nameColumn.Width = 2000;
      nameColumn.OptionsColumn.FixedWidth = false;
      nameColumn.Visible = true;
      SetVisibleIndexes();
    }

    private TreeListColumn AddNormalColumn(string caption, string fieldName, bool visible, int imageIndex)
    {
      var column = AddColumn();
      column.Caption = caption;
      column.FieldName = fieldName;
      column.Visible = visible;
      column.ImageIndex = imageIndex;
      // Other columns are fixed at the right edge, 29 pixels wide, with their header image
      // centered.
      column.Fixed = FixedStyle.Right;
      column.ImageAlignment = StringAlignment.Center;
      column.MinWidth = 29;
      column.Width = 29;
      SetVisibleIndexes();
      return column;
    }

    private TreeListColumn AddColumn()
    {
      // Columns cannot be moved or resized by the user but can be sorted; the map keeps the
      // position in which each was added.
      var column = tree.Columns.Add();
      column.OptionsColumn.AllowMove = false;
      column.OptionsColumn.AllowSize = false;
      column.OptionsColumn.AllowSort = true;

      visibleIndexMap[column] = tree.Columns.Count - 1;

      return column;
    }

    private TreeListColumn FindColumnByFieldName(string fieldName)
    {
      return tree.Columns.FirstOrDefault(column => column.FieldName == fieldName);
    }

    private void SetColumnVisiblilityByFieldName(string fieldName, bool state)
    {
      var column = FindColumnByFieldName(fieldName);
      if (column != null)
      {
        column.Visible = state;
        FireColumnVisibilityChange();
      }
      SetVisibleIndexes();
      AutosizeColumns();
    }

    private void FireColumnVisibilityChange()
    {
      if (ColumnVisibilityChange != null)
      {
        ColumnVisibilityChange(this, new EventArgs());
      }
    }

    /// <summary>
    /// Columns added as A, B and C get indexes 0, 1 and 2; hiding B and showing it again puts it
    /// back at index 1. Hidden columns keep no index.
    /// </summary>
    private void SetVisibleIndexes()
    {
      foreach (var entry in visibleIndexMap)
      {
        if (entry.Key.Visible)
          entry.Key.VisibleIndex = entry.Value;
      }
    }

    /// <summary>
    /// Best-fits each visible column except the name column and sums their widths, then fills the
    /// rest with the name column. With a width of 400 and two 29-pixel columns, a name best fit of
    /// 150 becomes 342; a name wider than the space keeps its best fit.
    /// </summary>
    public void AutosizeColumns()
    {
      var allVisibleColumnsWidth = 0;
      foreach (TreeListColumn column in tree.Columns)
      {
        if (column == nameColumn || !column.Visible) continue;
        column.BestFit();
        allVisibleColumnsWidth += column.VisibleWidth;
      }

      if (nameColumn == null) return;
      nameColumn.BestFit();
      if (nameColumn.VisibleWidth + allVisibleColumnsWidth < Width)
      {
        nameColumn.Width = Width - allVisibleColumnsWidth;
      }
    }
    #endregion
    
    public void UpdateImageInfo(ECadCommandType newCommandType)
    {
      // The sticker image index is stored for TreeCustomDrawNodeCell, and the command type decides
      // which stickers count as active when cells are drawn.
      var imageIndex = StickerHelpers.GetStickerImageIndexFromCommandType(newCommandType);

      // Change the image of the column to match the command
      if (imageColumn != null)
      {
        imageColumn.ImageIndex = imageIndex;
      }

      currentImageIndex = imageIndex;
      currentCommandType = newCommandType;
      Invalidate();
    }

    #region Expanding Nodes
    /// <summary>
    /// Stops recording expand and collapse changes until RestoreCollapsedNodes is called.
    /// </summary>
    public void PreserveCollapsedNodeState()
    {
      preserveCollapsedNodeState = true;
    }

    // The general approach of this method is to set collapsed state in nodes that we have
    // recorded as being collapsed. That means we do not DIRECTLY copy the node collapsed
    // state from one DataCollection to another.
    public void RestoreCollapsedNodes()
    {
      // Removals are collected and applied after the loop because the dictionary cannot change
      // while it is enumerated.
      var nodesToRemove = new List<int>();

      foreach (var entry in nodeExpansionMap)
      {
        var node = GetNodeFromId(entry.Key);
        if (node != null)
        {
          // Only collapsed entries are applied; nodes recorded as expanded keep their current
          // state.
          if (!entry.Value)
          {
            node.Expanded = false;
          }
        }
        else
        {
          // Clean up nodes that have been deleted
          nodesToRemove.Add(entry.Key);
        }
      }

      foreach (int id in nodesToRemove)
      {
        nodeExpansionMap.Remove(id);
      }
      // Turns recording back on after the restore.
      preserveCollapsedNodeState = false;
    }
    #endregion
    #region Thread-safe Methods

    public void PauseUpdates()
    {
      // The node index is cleared before and after because nodes may change while the tree is
      // locked.
      nodeIndex.Clear();
      lock (sync)
      {
        // Only the outermost call saves the scroll position and locks reloads, sorting and
        // drawing; nested calls just raise the count.
        if (updatePauseCount == 0)
        {
          ThreadSafeControlUpdate(() => 
            {
              TopVisibleNodeIndex = tree.TopVisibleNodeIndex;
              tree.LockReloadNodes();
              tree.BeginSort();
              tree.BeginUpdate();
            });
        }
        updatePauseCount++;
      }
      nodeIndex.Clear();
    }

    public void ResumeUpdates()
    {
      nodeIndex.Clear();
      lock (sync)
      {
        // Only the call that brings the count back to zero unlocks the tree and restores the saved
        // scroll position; more resumes than pauses throw.
        updatePauseCount--;
        if (updatePauseCount == 0)
        {
          ThreadSafeControlUpdate(() =>
              {
                tree.UnlockReloadNodes();
                tree.EndSort();
                tree.EndUpdate();
                tree.TopVisibleNodeIndex = TopVisibleNodeIndex;
              });
        }
        else if (updatePauseCount < 0)
        {
          throw new InvalidOperationException("ResumeUpdates should not be called more than PauseUpdates!");
        }
      }
      nodeIndex.Clear();
    }

    /// <summary>
    /// On another thread the work is queued with BeginInvoke and may run after this returns; on the
    /// UI thread it runs at once.
    /// </summary>
    private void ThreadSafeControlUpdate(Action closure)
    {
      if (InvokeRequired)
      {
        BeginInvoke(closure);
        return;
      }
      closure();
    }

    private bool UpdatesPaused
    {
      get { return updatePauseCount > 0; }
    }

    #endregion
    #region Clipboard handling
    public CadTransformerClipboardInfo Clipboard
    {
      get
      {
        return clipboard;
      }
      // The Modified handler moves to the new clipboard; any change repaints because cut objects
      // are drawn in gray.
      set
      {
        if (clipboard != null)
        {
          clipboard.Modified -= ClipboardModified;
        }
        clipboard = value;
        if (clipboard != null)
        {
          clipboard.Modified += ClipboardModified;
        }
      }
    }

    private void ClipboardModified(object sender, EventArgs e)
    {
      Refresh();
    }

    #endregion
    private void MakeVisible(ITreeObject treeObject)
    {
      // Looks the node up by the tree object's ID and scrolls it into view.
      tree.MakeNodeVisible(GetNodeFromId(treeObject.ID));
    }

    /// <summary>
    /// The interface property maps straight to the control's own Enabled.
    /// </summary>
    bool ISelmevexTreeControl.Enabled
    {
      get { return Enabled; }
      set { Enabled = value; }
    }

    public bool IsFieldVisible(string fieldName)
    {
      var column = FindColumnByFieldName(fieldName);
      // An unknown field name counts as not visible.
      return column != null ? column.Visible : false;
    }

    public void ExpandAll()
    {
      var didPauseUpdate = false;
      // Pauses only when not already paused, so a call inside an outer batch does not end that
      // batch early.
      if (!UpdatesPaused)
      {
        PauseUpdates();
        didPauseUpdate = true;
      }
      ExpandAll(tree.Nodes);
      if (didPauseUpdate)
      {
        ResumeUpdates();
      }
    }

    /// <summary>
    /// Folders and part occurrences are collapsed and all other nodes expanded, while recursion
    /// still walks the children of collapsed nodes.
    /// </summary>
    private void ExpandAll(IEnumerable<TreeListNode> nodes)
    {
      foreach (var node in nodes)
      {
        var treeObject = GetTreeObjectFromNode(node);
        try
        {
          node.Expanded = !(treeObject is VirtualFolderTreeObject) && !(treeObject is PartOccurrence);

          ExpandAll(node.Nodes); 
        }
        catch (Exception ex)
        {
          // If expanding or recursing fails, the node is collapsed, the error is written to the
          // console and the loop goes on with the next sibling.
          node.Expanded = false;

          Console.WriteLine(ex);
        }
      }
    }

    /// <summary>
    /// Passes through to the tree list; each BeginSort must be paired with EndSort.
    /// </summary>
    public void BeginSort()
    {
      tree.BeginSort();
    }

    public void EndSort()
    {
      tree.EndSort();
    }

    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      // Column widths are refitted so the name column fills the new width.
      AutosizeColumns();
    }
  }
}
