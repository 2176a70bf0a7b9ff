/*
 * Shows a category tree on the left and a property grid on the right, and the grid displays the
 * object of whichever tree node has focus. AddProperties finds or creates a top-level category by
 * name and adds a child entry under it. Both go into one flat BindingList bound to the tree and
 * are linked by ID and ParentID. ClearCategories empties the list and the grid together.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging;

using DevExpress.LookAndFeel;
using DevExpress.XtraEditors;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;

namespace Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid
{
    public class PropertyCategoryControl : UserControl
    {
        private IContainer components;
        private SplitContainerControl splitContainerControl1;
        private TreeList treeList1;
        private SelmevexPropertyGridControl selmevexPropertyGridControl1;
        private TreeListColumn treeListColumn1;
        /// <summary>
        /// Backing store for the tree. An entry's ID equals its index, because IDs come from the
        /// count and entries are only ever removed all at once.
        /// </summary>
        private readonly BindingList<IPropertyTreeItem> items = new BindingList<IPropertyTreeItem>();

        public PropertyCategoryControl()
        {
            InitializeComponent();
            this.treeList1.DataSource = this.items;
            this.treeList1.FocusedNodeChanged += treeList1_FocusedNodeChanged;
        }

        public void ExpandCategoryTree()
        {
            this.treeList1.ExpandAll();
        }

        void treeList1_FocusedNodeChanged(object sender, FocusedNodeChangedEventArgs e)
        {
            if (e.Node == null)
            {
                LoggingDocument.Instance.Log(LoggingLevel.Fatal, "fatal", "PropertyCategoryControl:  Node is null");
                return;
            }

            // A node with no ID value leaves the grid showing whatever it already had.
            if (e.Node["ID"] == null)
            {
                return;
            }

            int catId = (int)e.Node["ID"];

            // Linear search by ID. Category entries carry a null object, so focusing a category
            // empties the grid.
            foreach (var t in items)
            {
                if (t == null)
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Fatal, "fatal", "PropertyCategoryControl:  item is null");
                }

                if (t.ID == catId)
                {
                    this.selmevexPropertyGridControl1.SelectedObject = t.PropertyObject;
                    this.selmevexPropertyGridControl1.AutoFit();
                    return;
                }
            }
            this.selmevexPropertyGridControl1.SelectedObject = null;
        }

        public void ClearCategories()
        {
            items.Clear();
            this.selmevexPropertyGridControl1.SelectedObject = null;
        }

        public void AddProperties(string categoryName, string propertyItemName, object propertyObject)
        {
            // Example on an empty list: AddProperties("General", "Font", a) creates category
            // General with ID 0 and parent -1, then Font with ID 1 and parent 0. A second call
            // with "General" reuses ID 0 and adds its entry as ID 2.
            int cat = CreateOrGetExistingCategory(categoryName);
            AddNewItem(propertyItemName, propertyObject, cat);
        }

        private int AddNewItem(string propertyItemName, object propertyObject, int parentId)
        {
            int newID = items.Count;
            items.Add(new PropertyTreeItem(newID, parentId, propertyItemName, propertyObject));
            return newID;
        }

        private int CreateOrGetExistingCategory(string categoryName)
        {
            // Compares Name against every entry, not only categories, and returns the first match.
            foreach(var item in items)
            {
                if(item.Name == categoryName)
                {
                    return item.ID;
                }
            }
            // Parent -1 matches the tree's RootValue, so new categories appear as top-level nodes.
            return AddNewItem(categoryName, null, -1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.splitContainerControl1 = new SplitContainerControl();
            this.treeList1 = new TreeList();
            this.treeListColumn1 = new TreeListColumn();
            this.selmevexPropertyGridControl1 = new SelmevexPropertyGridControl();
            ((ISupportInitialize)(this.splitContainerControl1)).BeginInit();
            this.splitContainerControl1.SuspendLayout();
            ((ISupportInitialize)(this.treeList1)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainerControl1
            // 
            this.splitContainerControl1.Dock = DockStyle.Fill;
            this.splitContainerControl1.Location = new Point(0, 0);
            this.splitContainerControl1.Name = "splitContainerControl1";
            this.splitContainerControl1.Panel1.Controls.Add(this.treeList1);
            this.splitContainerControl1.Panel1.Text = "Panel1";
            this.splitContainerControl1.Panel2.Controls.Add(this.selmevexPropertyGridControl1);
            this.splitContainerControl1.Panel2.Text = "Panel2";
            this.splitContainerControl1.Size = new Size(749, 529);
            this.splitContainerControl1.SplitterPosition = 193;
            this.splitContainerControl1.TabIndex = 0;
            this.splitContainerControl1.Text = "splitContainerControl1";
            // 
            // treeList1
            // 
            this.treeList1.Appearance.FocusedCell.BackColor = Color.LightGray;
            this.treeList1.Appearance.FocusedCell.Options.UseBackColor = true;
            this.treeList1.Appearance.FocusedRow.BackColor = Color.LightGray;
            this.treeList1.Appearance.FocusedRow.Options.UseBackColor = true;
            this.treeList1.Columns.AddRange(new TreeListColumn[] {
                this.treeListColumn1});
            this.treeList1.Dock = DockStyle.Fill;
            this.treeList1.Location = new Point(0, 0);
            this.treeList1.LookAndFeel.Style = LookAndFeelStyle.Flat;
            this.treeList1.LookAndFeel.UseDefaultLookAndFeel = false;
            this.treeList1.LookAndFeel.UseWindowsXPTheme = true;
            this.treeList1.Name = "treeList1";
            this.treeList1.OptionsBehavior.Editable = false;
            this.treeList1.OptionsMenu.EnableColumnMenu = false;
            this.treeList1.OptionsMenu.EnableFooterMenu = false;
            this.treeList1.OptionsView.ShowIndicator = false;
            this.treeList1.OptionsView.ShowRoot = false;
            this.treeList1.RootValue = -1;
            this.treeList1.Size = new Size(189, 525);
            this.treeList1.TabIndex = 0;
            // 
            // treeListColumn1
            // 
            this.treeListColumn1.Caption = "Category";
            this.treeListColumn1.FieldName = "Name";
            this.treeListColumn1.Name = "treeListColumn1";
            this.treeListColumn1.OptionsColumn.AllowEdit = false;
            this.treeListColumn1.OptionsColumn.ReadOnly = true;
            this.treeListColumn1.Visible = true;
            this.treeListColumn1.VisibleIndex = 0;
            // 
            // selmevexPropertyGridControl1
            // 
            this.selmevexPropertyGridControl1.BackColor = Color.Transparent;
            this.selmevexPropertyGridControl1.Dock = DockStyle.Fill;
            this.selmevexPropertyGridControl1.Location = new Point(0, 0);
            this.selmevexPropertyGridControl1.Name = "selmevexPropertyGridControl1";
            this.selmevexPropertyGridControl1.SelectedObject = null;
            this.selmevexPropertyGridControl1.SelectedObjects = new object[0];
            this.selmevexPropertyGridControl1.Size = new Size(546, 525);
            this.selmevexPropertyGridControl1.TabIndex = 0;
            // 
            // PropertyCategoryControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.Transparent;
            this.Controls.Add(this.splitContainerControl1);
            this.Name = "PropertyCategoryControl";
            this.Size = new Size(749, 529);
            ((ISupportInitialize)(this.splitContainerControl1)).EndInit();
            this.splitContainerControl1.ResumeLayout(false);
            ((ISupportInitialize)(this.treeList1)).EndInit();
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Immutable tree row. ID and ParentID place it in the tree, Name fills the Category column,
    /// and PropertyObject is what the grid shows, which is null for categories.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    class PropertyTreeItem : IPropertyTreeItem
    {
        private readonly int id;
        private readonly int parentId;
        private readonly string name;
        private readonly object propertyObject;
        
        public PropertyTreeItem(int id, int parentId, string name, object propertyObject)
        {
            this.id = id;
            this.parentId = parentId;
            this.name = name;
            this.propertyObject = propertyObject;
        }

        public int ID
        { get { return id; } }

        public int ParentID
        { get { return parentId; } }

        public string Name
        { get { return name; } }

        public object PropertyObject
        { get { return propertyObject; } }
    }
}
