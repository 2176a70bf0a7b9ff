/*
 * Holds two fixed DevExpress DockLayoutManager layouts, written as XtraSerializer XML, which
 * describe how the workstation window's panels are docked in a 3D mode and in a 2D mode. Both
 * strings share one skeleton: a vertical group holds a horizontal row of three columns (dockItem4,
 * dockItem5, dockItem6) above a bottom group (dockItem7, then dockItem8) that holds the
 * Transformation Inspector. They differ in which panels sit in that tree and which start in the
 * closed-panels collection with a recorded place to return to. No code here reads or applies the
 * XML.
 */
namespace Selmevex.Core.Workstation
{
  /// <summary>
  /// Holds layout text only, as two constants with no methods or state. Each entry links to its
  /// parent through ParentName, so renaming a group means changing every child that names it.
  /// Entries whose ParentCollectionName is $ClosedPanels have a null ParentName and are outside the
  /// visible tree. The FloatGroup dockItem9 sits in $DecomposedItems at location 200,200 with size
  /// 800,200. Those values match FindPanel's floating bounds of 200,200,800,200, so the two should
  /// be changed together.
  /// </summary>
  public static class TransformerDefaultWindowLayout
  {
    
    /// <summary>
    /// This is the 3D layout, with 21 entries matching the Items value of 21, so adding an entry
    /// means renumbering and updating that count. The left column, dockItem4, is 400 wide and
    /// stacks Product Structure and Queries with Document Structure collapsed. Their weights of
    /// 1.36334913112164* and 0.636650868878356* sum to 2, which gives about 68% and 32%. The centre
    /// shows 3D, with the Document and Table viewers collapsed. Workspace, Views and Annotations
    /// have weights summing to 3, about 38%, 39% and 22%. Find reopens floating in dockItem9, and
    /// View Queries reopens at index 3 of dockItem4.
    /// </summary>
    public const string DefaultLayoutWpf_3D = @"<XtraSerializer version=""1.0"" application=""DockLayoutManager"">
  <property name=""#LayoutVersion"" isnull=""true"" />
  <property name=""$DockLayoutManager"" iskey=""true"" value=""DockLayoutManager"">
    <property name=""FloatingMode"">Desktop</property>
    <property name=""Items"" iskey=""true"" value=""21"">
      <property name=""Item1"" isnull=""true"" iskey=""true"">
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem1</property>
      </property>
      <property name=""Item2"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem1</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem2</property>
      </property>
      <property name=""Item3"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Horizontal</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem2</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem3</property>
      </property>
      <property name=""Item4"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemWidth"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem4</property>
      </property>
      <property name=""Item5"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""ItemHeight"">1.36334913112164*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem4</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">ProductStructurePanel</property>
        <property name=""Caption"" type=""System.String"">Product Structure</property>
      </property>
      <property name=""Item6"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem4</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DocumentStructurePanel</property>
        <property name=""Visibility"">Collapsed</property>
        <property name=""Caption"" type=""System.String"">Document Structure</property>
      </property>
      <property name=""Item7"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""ItemHeight"">0.636650868878356*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem4</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">QueryPanel</property>
        <property name=""Caption"" type=""System.String"">Queries</property>
      </property>
      <property name=""Item8"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem5</property>
      </property>
      <property name=""Item9"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem5</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">ThreeDPanel</property>
        <property name=""Visibility"">Visible</property>
        <property name=""Caption"" type=""System.String"">3D</property>
      </property>
      <property name=""Item10"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem5</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DocumentPanel</property>
        <property name=""Visibility"">Collapsed</property>
        <property name=""Caption"" type=""System.String"">Document Viewer</property>
      </property>
      <property name=""Item11"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem5</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">TablePanel</property>
        <property name=""Visibility"">Collapsed</property>
        <property name=""Caption"" type=""System.String"">Table Viewer</property>
      </property>
      <property name=""Item12"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemWidth"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem6</property>
      </property>
      <property name=""Item13"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""ItemHeight"">1.15262321144674*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem6</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DeploymentSettingsPanel</property>
        <property name=""Caption"" type=""System.String"">Workspace</property>
      </property>
      <property name=""Item14"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""ItemHeight"">1.18124006359301*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem6</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">ViewPanel</property>
        <property name=""Caption"" type=""System.String"">Views</property>
      </property>
      <property name=""Item15"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""ItemHeight"">0.666136724960254*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem6</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">AnnotationPanel</property>
        <property name=""Caption"" type=""System.String"">Annotations</property>
      </property>
      <property name=""Item16"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemHeight"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem2</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem7</property>
      </property>
      <property name=""Item17"" isnull=""true"" iskey=""true"">
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem7</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem8</property>
      </property>
      <property name=""Item18"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem8</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">TransformationInspectorPanel</property>
        <property name=""Caption"" type=""System.String"">Transformation Inspector</property>
      </property>
      <property name=""Item19"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">200,200,800,200</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Floating</property>
            <property name=""ParentName"">dockItem9</property>
            <property name=""OwnerName"">FindPanel</property>
            <property name=""Index"">0</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">FindPanel</property>
        <property name=""Caption"" type=""System.String"">Find</property>
        <property name=""FloatGroup.FloatState"" OwnerType=""DevExpress.Xpf.Docking.FloatGroup"" DependencyPropertyType=""DevExpress.Xpf.Docking.FloatState"">Normal</property>
      </property>
      <property name=""Item20"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Docked</property>
            <property name=""ParentName"">dockItem4</property>
            <property name=""OwnerName"">ViewQueryPanel</property>
            <property name=""Index"">3</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">ViewQueryPanel</property>
        <property name=""Caption"" type=""System.String"">View Queries</property>
      </property>
      <property name=""Item21"" isnull=""true"" iskey=""true"">
        <property name=""FloatLocation"">200,200</property>
        <property name=""SerializableZOrder"">0</property>
        <property name=""ShouldRestoreOnActivate"">false</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""FloatSize"">800,200</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"">
          <property name=""FloatState"">Normal</property>
          <property name=""PreviousFloatState"">Normal</property>
        </property>
        <property name=""TypeName"">FloatGroup</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$DecomposedItems</property>
        <property name=""Name"">dockItem9</property>
      </property>
    </property>
    <property name=""ManualClosedPanelsBarVisibility"">false</property>
    <property name=""OwnsFloatWindows"">true</property>
    <property name=""ShowFloatWindowsInTaskbar"">false</property>
    <property name=""RestoreLayoutOptions.FloatPanelsRestoreOffset"" OwnerType=""DevExpress.Xpf.Docking.RestoreLayoutOptions"" DependencyPropertyType=""System.Windows.Point"">1362,499</property>
  </property>
</XtraSerializer>";

    /// <summary>
    /// This is the 2D layout, with 20 entries matching the Items value of 20. It uses the same
    /// group skeleton as the 3D layout. The left column stacks Document Structure and Queries at
    /// 1.38461538461539* and 0.615384615384615*, which sum to 2 and give about 69% and 31%. The
    /// centre shows Document Viewer with Table Viewer collapsed, and the right column holds only
    /// Workspace. Five panels start closed, each with a recorded target: 3D at index 0 of
    /// dockItem5, Views and Annotations at indexes 1 and 2 of dockItem6, Product Structure at index
    /// 0 of dockItem4, and Find floating. Only the Transformation Inspector has IsActive set to
    /// true.
    /// </summary>
    public const string DefaultLayoutWpf_2D = @"<XtraSerializer version=""1.0"" application=""DockLayoutManager"">
  <property name=""#LayoutVersion"" isnull=""true"" />
  <property name=""$DockLayoutManager"" iskey=""true"" value=""DockLayoutManager"">
    <property name=""FloatingMode"">Desktop</property>
    <property name=""Items"" iskey=""true"" value=""20"">
      <property name=""Item1"" isnull=""true"" iskey=""true"">
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem1</property>
      </property>
      <property name=""Item2"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem1</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem2</property>
      </property>
      <property name=""Item3"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Horizontal</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem2</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem3</property>
      </property>
      <property name=""Item4"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemWidth"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem4</property>
      </property>
      <property name=""Item5"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""IsActive"">false</property>
        <property name=""ItemHeight"">1.38461538461539*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem4</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DocumentStructurePanel</property>
        <property name=""Caption"" type=""System.String"">Document Structure</property>
      </property>
      <property name=""Item6"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""ItemHeight"">0.615384615384615*</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem4</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">QueryPanel</property>
        <property name=""Caption"" type=""System.String"">Queries</property>
      </property>
      <property name=""Item7"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem5</property>
      </property>
      <property name=""Item8"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem5</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DocumentPanel</property>
        <property name=""Visibility"">Visible</property>
        <property name=""Caption"" type=""System.String"">Document Viewer:  This page intentionally left blank</property>
      </property>
      <property name=""Item9"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem5</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">TablePanel</property>
        <property name=""Visibility"">Collapsed</property>
        <property name=""Caption"" type=""System.String"">Table Viewer</property>
      </property>
      <property name=""Item10"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemWidth"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem3</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem6</property>
      </property>
      <property name=""Item11"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""IsActive"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem6</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">DeploymentSettingsPanel</property>
        <property name=""Caption"" type=""System.String"">Workspace</property>
      </property>
      <property name=""Item12"" isnull=""true"" iskey=""true"">
        <property name=""Orientation"">Vertical</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""ItemHeight"">400</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem2</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem7</property>
      </property>
      <property name=""Item13"" isnull=""true"" iskey=""true"">
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutGroup</property>
        <property name=""ParentName"">dockItem7</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">dockItem8</property>
      </property>
      <property name=""Item14"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""IsActive"">true</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"">dockItem8</property>
        <property name=""ParentCollectionName"" isnull=""true"" />
        <property name=""Name"">TransformationInspectorPanel</property>
        <property name=""Caption"" type=""System.String"">Transformation Inspector</property>
      </property>
      <property name=""Item15"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">200,200,800,200</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Floating</property>
            <property name=""ParentName"">dockItem9</property>
            <property name=""OwnerName"">FindPanel</property>
            <property name=""Index"">0</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">FindPanel</property>
        <property name=""Caption"" type=""System.String"">Find</property>
        <property name=""FloatGroup.FloatState"" OwnerType=""DevExpress.Xpf.Docking.FloatGroup"" DependencyPropertyType=""DevExpress.Xpf.Docking.FloatState"">Normal</property>
      </property>
      <property name=""Item16"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Docked</property>
            <property name=""ParentName"">dockItem5</property>
            <property name=""OwnerName"">ThreeDPanel</property>
            <property name=""Index"">0</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">ThreeDPanel</property>
        <property name=""Visibility"">Visible</property>
        <property name=""Caption"" type=""System.String"">3D</property>
      </property>
      <property name=""Item17"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Docked</property>
            <property name=""ParentName"">dockItem6</property>
            <property name=""OwnerName"">ViewPanel</property>
            <property name=""Index"">1</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">ViewPanel</property>
        <property name=""Caption"" type=""System.String"">Views</property>
      </property>
      <property name=""Item18"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Docked</property>
            <property name=""ParentName"">dockItem6</property>
            <property name=""OwnerName"">AnnotationPanel</property>
            <property name=""Index"">2</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">AnnotationPanel</property>
        <property name=""Caption"" type=""System.String"">Annotations</property>
      </property>
      <property name=""Item19"" isnull=""true"" iskey=""true"">
        <property name=""SerializableFloatingBounds"">0,0,0,0</property>
        <property name=""SerializableFloatingOffset"">0,0</property>
        <property name=""AllowContextMenu"">false</property>
        <property name=""AllowFloat"">false</property>
        <property name=""AllowHide"">false</property>
        <property name=""FloatOnDoubleClick"">false</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""1"">
          <property name=""Item1"" isnull=""true"" iskey=""true"">
            <property name=""DockState"">Docked</property>
            <property name=""ParentName"">dockItem4</property>
            <property name=""OwnerName"">ProductStructurePanel</property>
            <property name=""Index"">0</property>
          </property>
        </property>
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"" />
        <property name=""TypeName"">LayoutPanel</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$ClosedPanels</property>
        <property name=""Name"">ProductStructurePanel</property>
        <property name=""Caption"" type=""System.String"">Product Structure (1 selected)</property>
      </property>
      <property name=""Item20"" isnull=""true"" iskey=""true"">
        <property name=""FloatLocation"">200,200</property>
        <property name=""SerializableZOrder"">0</property>
        <property name=""ShouldRestoreOnActivate"">false</property>
        <property name=""SerializableSelectedTabPageIndex"">-1</property>
        <property name=""FloatSize"">800,200</property>
        <property name=""SerializableDockSituation"" iskey=""true"" value=""0"" />
        <property name=""SerializationInfo"" isnull=""true"" iskey=""true"">
          <property name=""FloatState"">Normal</property>
          <property name=""PreviousFloatState"">Normal</property>
        </property>
        <property name=""TypeName"">FloatGroup</property>
        <property name=""ParentName"" isnull=""true"" />
        <property name=""ParentCollectionName"">$DecomposedItems</property>
        <property name=""Name"">dockItem9</property>
      </property>
    </property>
    <property name=""ManualClosedPanelsBarVisibility"">false</property>
    <property name=""OwnsFloatWindows"">true</property>
    <property name=""ShowFloatWindowsInTaskbar"">false</property>
    <property name=""RestoreLayoutOptions.FloatPanelsRestoreOffset"" OwnerType=""DevExpress.Xpf.Docking.RestoreLayoutOptions"" DependencyPropertyType=""System.Windows.Point"">866,560</property>
  </property>
</XtraSerializer>";

  }
}
