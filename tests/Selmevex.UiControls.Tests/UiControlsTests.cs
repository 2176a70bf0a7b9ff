/*
 * Tests the tree, property-category, attribute-editor and widget-mapper controls against the pump
 * read from pump.cgx. Each test calls ReadPump, which clears the dynamic object types and imports
 * the file again, so every test builds its controls on a fresh document. CreateTree wires a
 * TreeObjectProvider and a selection into a tree control with a name column and an id column. Most
 * tests never show a control: they reach the inner TreeList, SplitContainer or TreeView through
 * Controls and read node cells by field name. ControlsOpenOnThePump shows each control modally
 * through ModalDialog.Drive. The "X display" collection gives all tests the XDisplay fixture and
 * keeps them from running in parallel with one another.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraTreeList;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.CommonControls.PropertyGrid;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script.Commands;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.UiControls.Tests
{
    /// <summary>
    /// Selmevex.Core.Component.UI.Implementation.CommonControls's Windows Forms controls built (not shown) on the pump of examples/pump.cgx.
    /// </summary>
    [Collection("X display")]
    public class UiControlsTests
    {
        /// <summary>
        /// Imports pump.cgx into a new document and returns its product. The import hands the
        /// document back through the ref argument, which starts as null. On failure the assert
        /// reports the import's own error message. UserInputDialogsTests reuses this method.
        /// </summary>
        internal static ICadProduct ReadPump()
        {
            // Clears the static registry of standard dynamic object types before each import, so
            // each read starts from an empty registry.
            StandardDynamicObjectTypes.Clear();
            string file = Examples.FullPath("pump.cgx");
            ICadDocument document = null;
            var result = ImportCmd.ImportCgxFile(file, ref document, null, new ProgressTracker());
            Assert.True(result.Success, result.ErrorMessage);
            return document.GetProduct();
        }

        /// <summary>
        /// Sets the provider and selection first, then adds the name column and a number column on
        /// EntityId, then binds to provider.TreeObjects. The id column is passed false, and
        /// TreeColumnsAndUpdatePausingFollowTheirRules shows that EntityId then stays hidden until
        /// VisibleColumns names it.
        /// </summary>
        private static SelmevexTreeControl CreateTree(TreeObjectProvider provider, IBasicSelection selection)
        {
            var tree = new SelmevexTreeControl { TreeObjectProvider = provider, Selection = selection, MultipleSelection = true };
            tree.AddTheNameColumn("PublishedName");
            tree.AddNumberColumn("Id", "EntityId", false, -1);
            tree.DataSource = provider.TreeObjects;
            return tree;
        }

        [Fact]
        public void TreeShowsThePumpWithItsGdtAndFiltersParts()
        {
            var product = ReadPump();
            var provider = new TreeObjectProvider(product);
            var tree = CreateTree(provider, new BasicSelection());
            // The tree control's first child is the DevExpress TreeList, whose nodes the test
            // reads by field name.
            var list = (TreeList)tree.Controls[0];

            // The pump has exactly one root node, and its ID cell holds the product's root
            // occurrence id.
            var root = list.Nodes.Single();
            Assert.Equal(product.RootOccurrence.Id, (int)root["ID"]);
            var plate = root.Nodes.Single(n => (string)n["PublishedName"] == "Plate");
            // Plate has a child folder named GD&T that holds the tolerances Flatness and Position,
            // in that order.
            var gdtFolder = plate.Nodes.Single(n => (string)n["PublishedName"] == "GD&T");
            Assert.Equal(new[] { "Flatness", "Position" }, gdtFolder.Nodes.Select(n => (string)n["PublishedName"]));

            bool filterChanged = false;
            tree.FilterChanged += (s, e) => filterChanged = true;
            // Setting TreeVisibilityFilter raises FilterChanged at once. The filter returns false
            // for part occurrences, so Plate is hidden while the root stays visible.
            tree.TreeVisibilityFilter = treeObject => !(treeObject is PartOccurrence);
            Assert.True(filterChanged);
            Assert.False(plate.Visible);
            Assert.True(root.Visible);
        }

        [Fact]
        public void TreeColumnsAndUpdatePausingFollowTheirRules()
        {
            var provider = new TreeObjectProvider(ReadPump());
            var tree = CreateTree(provider, new BasicSelection());

            // CreateTree has already added a name column, so a second AddTheNameColumn throws
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => tree.AddTheNameColumn("Name"));
            Assert.False(tree.IsFieldVisible("EntityId"));
            // VisibleColumns takes a comma-terminated list. After EntityId is set, the getter also
            // reports the name column, so it reads back as PublishedName,EntityId,.
            tree.VisibleColumns = "EntityId,";
            Assert.True(tree.IsFieldVisible("EntityId"));
            Assert.Equal("PublishedName,EntityId,", tree.VisibleColumns);

            // Pauses nest: two pauses need two resumes, and a third resume with nothing paused
            // throws InvalidOperationException.
            tree.PauseUpdates();
            tree.PauseUpdates();
            tree.ResumeUpdates();
            tree.ResumeUpdates();
            Assert.Throws<InvalidOperationException>(() => tree.ResumeUpdates());
        }

        [Fact]
        public void ProviderLooksThroughFoldersAndResetsOnceAfterNestedPauses()
        {
            var product = ReadPump();
            var provider = new TreeObjectProvider(product);
            var plate = provider.TreeObjects.OfType<PartOccurrence>().Single(p => p.PublishedName == "Plate");

            // Asked for Plate's children, the provider looks through the GD&T folder and returns
            // the folder's contents, Flatness and Position, followed by the occurrence Front.
            var children = provider.GetChildTreeObjectEntityIds(new[] { plate.EntityId }).Select(id => provider.GetTreeObject(id).PublishedName);
            Assert.Equal(new[] { "Flatness", "Position", "Front" }, children);

            int resets = 0;
            // Counts only the Reset notifications raised by the bound list, not item-level
            // changes.
            provider.TreeObjects.ListChanged += (s, e) => resets += e.ListChangedType == ListChangedType.Reset ? 1 : 0;
            // Under two nested pauses, Rebuild and the first resume raise no reset. Only the
            // outermost resume raises exactly one, and a further resume throws.
            provider.PauseTreeUpdates();
            provider.PauseTreeUpdates();
            provider.Rebuild();
            provider.ResumeTreeUpdates();
            Assert.Equal(0, resets);
            provider.ResumeTreeUpdates();
            Assert.Equal(1, resets);
            Assert.Throws<InvalidOperationException>(() => provider.ResumeTreeUpdates());
        }

        [Fact]
        public void AttributeEditorFormTakesRowsAndDataConnectors()
        {
            ReadPump();
            using (var form = new AttributeEditorForm())
            {
                var rows = new BindingList<AttributeRow> { new AttributeRow { AttributeDisplayName = "Material", ApplyToComponent = true } };
                // The DataSource getter returns the same list instance that was assigned.
                form.DataSource = rows;
                Assert.Same(rows, form.DataSource);

                int selectionChanges = 0;
                form.DataConnectorSelectionChanged += (s, e) => selectionChanges++;
                // Adding the connector and then selecting it together raise
                // DataConnectorSelectionChanged exactly once.
                form.AddDataConnector("Local file");
                form.SelectedDataConnector = "Local file";
                Assert.Equal("Local file", form.SelectedDataConnector);
                Assert.Equal(1, selectionChanges);
            }
        }

        [Fact]
        public void PropertyCategoriesGroupItemsAndShowTheFocusedObject()
        {
            var product = ReadPump();
            var control = new PropertyCategoryControl();
            // Parts are added in name order under the single category "Parts", so its children
            // come out as Bolt, Plate, Washer.
            foreach (var part in product.Parts.OrderBy(p => p.Name))
            {
                control.AddProperties("Parts", part.Name, part);
            }
            // The control is a SplitContainer with the category TreeList in Panel1 and the
            // property grid in Panel2.
            var split = (SplitContainer)control.Controls[0];
            var list = (TreeList)split.Panel1.Controls[0];
            var grid = (SelmevexPropertyGridControl)split.Panel2.Controls[0];

            var category = list.Nodes.Single();
            Assert.Equal("Parts", category["Name"]);
            Assert.Equal(new[] { "Bolt", "Plate", "Washer" }, category.Nodes.Select(n => (string)n["Name"]));

            // Focusing child 1 (Plate) puts that part object into the grid. Focusing the category
            // node itself sets the grid's SelectedObject to null.
            list.FocusedNode = category.Nodes[1];
            Assert.Same(product.Parts.Single(p => p.Name == "Plate"), grid.SelectedObject);
            list.FocusedNode = category;
            Assert.Null(grid.SelectedObject);
        }

        [Fact]
        public void ControlsOpenOnThePump()
        {
            var product = ReadPump();
            var provider = new TreeObjectProvider(product);
            string[] shownNodes = null;
            // The tree is docked in a plain 400 by 300 Form. Drive<Form> takes the first visible
            // Form it finds, reads the names under the single root, and closes the window, which
            // returns ShowDialog.
            using (var window = new Form { Text = "Pump", ClientSize = new System.Drawing.Size(400, 300) })
            {
                var tree = CreateTree(provider, new BasicSelection());
                tree.Dock = DockStyle.Fill;
                window.Controls.Add(tree);
                ModalDialog.Drive<Form, DialogResult>("tree", form =>
                {
                    shownNodes = ((TreeList)tree.Controls[0]).Nodes.Single().Nodes.Select(n => (string)n["PublishedName"]).ToArray();
                    form.Close();
                }, window.ShowDialog);
            }
            Assert.Contains("Frame", shownNodes);
            Assert.Contains("Plate", shownNodes);

            using (var editor = new AttributeEditorForm())
            {
                editor.DataSource = new BindingList<AttributeRow> { new AttributeRow { AttributeDisplayName = "Material", ApplyToComponent = true } };
                editor.AddDataConnector("Local file");
                // Clicking Cancel ends the editor's ShowDialog. The drive only has to close the
                // editor; its DialogResult is not checked.
                ModalDialog.Drive<AttributeEditorForm, DialogResult>("attribute-editor", form => ModalDialog.Click(form, "Cancel"), editor.ShowDialog);
            }

            var plate = product.Parts.Single(p => p.Name == "Plate");
            using (var grid = new PropertyGridForm { Title = "Plate", DataSource = plate })
            {
                // GetUserInput opens the form modally by itself, so it sits in a lambda that gives
                // Drive the Func<int> it needs. Clicking OK leaves OkToApplyChanges true.
                ModalDialog.Drive<PropertyGridForm, int>("property-grid", form => ModalDialog.Click(form, "OK"), () =>
                {
                    grid.GetUserInput();
                    return 0;
                });
                Assert.True(grid.OkToApplyChanges);
            }
        }

        [Fact]
        public void WidgetMapperGivesEditorsThatReadTheirValues()
        {
            // TabularText maps to DataViewControl, and an info built from a type maps to that
            // type. None maps to null, and DataGrid throws ArgumentOutOfRangeException.
            Assert.Equal(typeof(DataViewControl), CommonUiWidgetMapper.GetWidgetType(new UiWidgetInfo(CommonUiWidget.TabularText)));
            Assert.Equal(typeof(PropertyGridForm), CommonUiWidgetMapper.GetWidgetType(new UiWidgetInfo(typeof(PropertyGridForm))));
            Assert.Null(CommonUiWidgetMapper.GetWidgetType(new UiWidgetInfo(CommonUiWidget.None)));
            Assert.Throws<ArgumentOutOfRangeException>(() => CommonUiWidgetMapper.GetWidgetType(new UiWidgetInfo(CommonUiWidget.DataGrid)));

            // The mapped type is created by reflection and used through
            // ISelmevexCustomAttributeEditor. Lines given with \n read back joined by
            // Environment.NewLine, so the expected text matches on any platform.
            var table = (ISelmevexCustomAttributeEditor)Activator.CreateInstance(CommonUiWidgetMapper.GetWidgetType(new UiWidgetInfo(CommonUiWidget.TabularText)));
            table.AttributeValue = "Part\tMaterial\nBolt\tSteel";
            Assert.Equal("Part\tMaterial" + Environment.NewLine + "Bolt\tSteel", table.AttributeValue);

            // Each leading tab adds one level of depth. Pump is the root, Frame and Plate are its
            // children, and Bolt sits under Frame.
            var tree = new SimpleTreeViewerControl { AttributeValue = "Pump\n\tFrame\n\t\tBolt\n\tPlate" };
            var root = ((TreeView)tree.Controls[0]).Nodes.Cast<TreeNode>().Single();
            Assert.Equal(new[] { "Frame", "Plate" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
            Assert.Equal("Bolt", root.Nodes[0].Nodes[0].Text);
        }
    }
}
