using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The queries job, the rest of it: update and reorder recipe queries through the commands
    /// QueryController registers, and find occurrences through FindController with a view of the
    /// find panel, all on the pump project opened in the application controller's container.
    /// </summary>
    public class QueryUpdateReorderFindTests
    {
        [Fact]
        public void UpdateAQueryThroughTheCommandContainer()
        {
            var ws = PumpWorkstation.Open();
            var container = ws.App.CommandContainer;
            var washers = ws.Query("Washers");
            Assert.True(ws.Instance("Washer.1").IsDeleted);

            // The washers' delete action now runs on the aluminium plates.
            ws.Selection.Add(new SelectedItem(EntityType.Query, washers.ActionId));
            container.SetVariable("QueryName", "Plates to delete");
            container.SetVariable("QuerySettings", ws.Query("Plates").Query.DeepCopy());
            Assert.True(container.ExecuteCommand("Trans_UpdateQuery"));

            Assert.Equal("Plates to delete", washers.Name);
            Assert.Equal(ws.Query("Plates").Query, washers.Query);
            Assert.False(ws.Instance("Washer.1").IsDeleted);
            Assert.True(ws.Instance("Plate.1").IsDeleted);
            Assert.True(ws.Tree.TreeObjects.RaiseListChangedEvents);

            // The same expression again would change nothing, so the update is not offered; nor is
            // an expression the searcher rejects (a condition on no object type).
            container.SetVariable("QuerySettings", washers.Query.DeepCopy());
            Assert.False(container.ExecuteCommand("Trans_UpdateQuery"));
            var bad = new QueryExpression();
            bad.AddGroup();
            bad.AddToken(new QueryToken { Lbaid = washers.Query.Tokens.First().First().Lbaid, SearchText = "Rubber" });
            container.SetVariable("QuerySettings", bad);
            Assert.False(container.ExecuteCommand("Trans_UpdateQuery"));
            Assert.True(ws.Instance("Plate.1").IsDeleted);
        }

        [Fact]
        public void ReorderQueriesThroughTheCommandContainer()
        {
            var ws = PumpWorkstation.Open();
            var container = ws.App.CommandContainer;

            container.SetVariable("SourceQueryId", ws.Query("Washers").ActionId);
            container.SetVariable("TargetQueryId", ws.Query("Steel parts").ActionId);
            Assert.True(container.ExecuteCommand("Trans_ReorderQueries"));

            Assert.Equal(new[] { "Washers", "Steel parts", "Frames", "Plates" }, ws.Recipe.Queries.Select(q => q.Name).ToArray());
            // The actions were rolled back and replayed in the new order: the washer stays deleted.
            Assert.True(ws.Instance("Washer.1").IsDeleted);
        }

        [Fact]
        public void FindOccurrencesThroughTheFindController()
        {
            var ws = PumpWorkstation.Open();
            var view = new FindView();
            new FindController(view, ws.App, ws.Selection, new FindViewModel(), new UnfilteredObjectTypeProvider(), null);
            var model = view.ViewModel;

            var titanium = model.AddQueryStatement();
            titanium.Attribute = titanium.AvailableAttributes.First(a => a.DisplayName == "Material");
            titanium.SearchText = "Titanium";
            model.SelectOccurrencesCommand.Execute(null);
            Assert.Equal(new[] { "Bolt" }, SelectedNames(ws));

            // A second statement joined by "and" narrows the one group; joined by "or" it opens a
            // second group, shown in parentheses, and adds its finds.
            var aluminium = model.AddQueryStatement();
            aluminium.SearchText = "Aluminium";
            Assert.Equal("Material", aluminium.Attribute.DisplayName);
            ws.Selection.Clear();
            model.SelectOccurrencesCommand.Execute(null);
            Assert.Empty(SelectedNames(ws));
            Assert.False(titanium.ShowLeftParenthesis);

            aluminium.LogicalOperator = FindController.LogicalOperatorOr;
            model.SelectOccurrencesCommand.Execute(null);
            Assert.Equal(new[] { "Bolt", "Plate" }, SelectedNames(ws).OrderBy(n => n));
            Assert.True(titanium.ShowLeftParenthesis && titanium.ShowRightParenthesis && aluminium.ShowLeftParenthesis);
        }

        [Fact]
        public void OpenTheFindWindowAndSiftTheTree()
        {
            var ws = PumpWorkstation.Open();
            var container = ws.App.CommandContainer;
            var windows = new Windows();
            var tree = DispatchProxy.Create<ISelmevexTreeControl, FilteredTree>();
            // As MainWindow registers them (Ctrl+F and the tree's filter buttons).
            container.AddCommand("Trans_ShowFindWindow", new ShowFindWindowCommand());
            var hideDeleted = container.AddCommand("Trans_HideDeletedEntities", new HideDeletedEntitiesCommand());
            var showAll = container.AddCommand("Trans_ShowAllEntities", new ShowAllEntitiesCommand());
            container.SetVariable<ICoreWindowManager>("WindowManager", windows);
            container.SetVariable("AssemblyTree", tree);

            // The find window opens and takes the focus, whether or not it was open.
            Assert.True(container.ExecuteCommand("Trans_ShowFindWindow"));
            Assert.True(container.ExecuteCommand("Trans_ShowFindWindow"));
            Assert.Equal(new[] { "show Find", "focus Find", "show Find", "focus Find" }, windows.Calls);

            // Hiding deleted entities leaves the deleted washer out of the tree, and is then not
            // offered again until another filter (showing all) replaces it.
            Assert.False(showAll.CanExecute);
            Assert.Contains(ws.Tree.TreeObjects, t => t.Occurrence?.Name == "Washer");
            Assert.True(container.ExecuteCommand("Trans_HideDeletedEntities"));
            var shown = ws.Tree.TreeObjects.Where(tree.TreeVisibilityFilter).Select(t => t.Occurrence?.Name).ToArray();
            Assert.Contains("Bolt", shown);
            Assert.DoesNotContain("Washer", shown);
            Assert.False(hideDeleted.CanExecute);
            Assert.True(container.ExecuteCommand("Trans_ShowAllEntities"));
            Assert.Null(tree.TreeVisibilityFilter);
            Assert.True(hideDeleted.CanExecute);
        }

        private static string[] SelectedNames(PumpWorkstation ws)
        {
            return ws.Selection.Select(i => ws.Product.OccurrenceById(i.EntityId).Name).ToArray();
        }

        /// <summary>The window manager: records what is shown and focused; every window starts hidden.</summary>
        internal sealed class Windows : ICoreWindowManager
        {
            public List<string> Calls { get; } = new List<string>();

            public event EventHandler<CoreWindowEventArgs> WindowChange { add { } remove { } }

            public void FocusWindow(string windowName) => Calls.Add("focus " + windowName);

            public void HideWindow(string windowName) => Calls.Add("hide " + windowName);

            public bool IsWindowHidden(string windowName) => true;

            public void ShowWindow(string windowName) => Calls.Add("show " + windowName);
        }

        /// <summary>The assembly tree as the sifting commands use it: a filter that reports its changes.</summary>
        public class FilteredTree : DispatchProxy
        {
            private Func<ITreeObject, bool> filter;
            private EventHandler<EventArgs> filterChanged;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                switch (targetMethod.Name)
                {
                    case "get_TreeVisibilityFilter":
                        return filter;
                    case "set_TreeVisibilityFilter":
                        filter = (Func<ITreeObject, bool>)args[0];
                        filterChanged?.Invoke(this, EventArgs.Empty);
                        return null;
                    case "add_FilterChanged":
                        filterChanged += (EventHandler<EventArgs>)args[0];
                        return null;
                    case "remove_FilterChanged":
                        filterChanged -= (EventHandler<EventArgs>)args[0];
                        return null;
                    default:
                        throw new NotSupportedException(targetMethod.Name);
                }
            }
        }

        /// <summary>The find panel: holds the view model its controller hands it.</summary>
        private sealed class FindView : IFindView
        {
            public FindViewModel ViewModel { get; set; }
        }

        /// <summary>
        /// The pump project opened in a fresh application controller, with the query commands
        /// registered and the variables seeded as QueryController does.
        /// </summary>
        internal sealed class PumpWorkstation
        {
            public AppController App { get; private set; }

            public ICadScriptDocument Recipe { get; private set; }

            public ICadProduct Product { get; private set; }

            public BasicSelection Selection { get; private set; }

            public TreeObjectProvider Tree { get; private set; }

            public static PumpWorkstation Open()
            {
                var ws = new PumpWorkstation { App = new AppController(false), Selection = new BasicSelection() };
                var container = ws.App.CommandContainer;
                ws.Recipe = PumpProject.Open(container, new TestUserInputService(), ws.Selection).Recipe;
                ws.Product = ws.App.CadProduct;
                ws.Tree = new TreeObjectProvider(ws.Product);
                container.SetVariable("TreeObjectProvider", ws.Tree);

                ws.App.SetVariableInCommandContainer("QueryName", "");
                ws.App.SetVariableInCommandContainer("ContextQueryId", -1);
                ws.App.SetVariableInCommandContainer("SourceQueryId", -1);
                ws.App.SetVariableInCommandContainer("TargetQueryId", -1);
                container.AddCommand("Trans_UpdateQuery", new UpdateQueryCommand());
                container.AddCommand("Trans_ReorderQueries", new ReorderQueriesCommand());
                return ws;
            }

            public IQueryCmdArgs Query(string name) => Recipe.Queries.Single(q => q.Name == name);

            public ICadInstance Instance(string name) => Product.Instances.Single(i => i.Name == name);
        }
    }
}
