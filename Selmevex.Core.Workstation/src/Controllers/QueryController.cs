/*
 * Keeps the saved queries of the script document's first "QueryCmd" command in two view-model
 * lists, one for recipe queries and one for view queries, and edits and runs them through the
 * shared find view. The constructor registers the query commands in the command container, points
 * the view-model commands at them, and subscribes to broker, selection and list events. When a
 * query is selected, SetCurrentQueryInAppController rebuilds the find view's statements from the
 * stored expression. It then publishes the expression as the "QuerySettings" variable and
 * highlights the matches in the assembly tree, the renderer and the document structure. After
 * query commands run, OnHandleCommandExecuted rebinds the lists from the script document. Ids are
 * passed through the container variables "ContextQueryId", "SourceQueryId" and "TargetQueryId",
 * which are set just before ExecuteCommand and reset to -1 right after.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Workstation.LegacyCommands;
using System.Windows;

namespace Selmevex.Core.Workstation.Controllers
{
    public class QueryController : FindController
    {
        /// <summary>
        /// WPF copies of the WinForms sticker images, at the same indexes as the image list;
        /// UpdateImageInfo picks one by the index StickerHelpers returns for the active command.
        /// </summary>
        readonly System.Windows.Media.Imaging.BitmapImage[] m_stickerImagesByType;

        public QueryController(IFindView findView,
                               IQueryListView queryListView,
                               IQueryListView viewQueryListView,
                               ICadBaseController appController,
                               System.Windows.Forms.ImageList stickerImageList,
                               IBasicSelection selection,
                               IDynamicObjectTypeProvider dynamicObjectTypeFilter,
                               DocumentStructureViewModel documentStructureViewModel,
                               MainWindowViewModel mainWindowViewModel)
            : base(findView, appController, selection, new QueryViewModel(), dynamicObjectTypeFilter, documentStructureViewModel)
        {
            // The array is sized from the image list and filled one image per slot, so every index
            // valid in the image list is valid here.
            m_stickerImagesByType = new System.Windows.Media.Imaging.BitmapImage[stickerImageList.Images.Count];

            for (int i = 0; i < stickerImageList.Images.Count; i++)
            {
                m_stickerImagesByType[i] = ImageHelpers.ConvertImageToBitmapImage((System.Drawing.Bitmap)stickerImageList.Images[i], ImageHelpers.DefaultFormat);
            }

            // Starting values: an empty name and -1 ids, meaning no query is in context. OnReorder
            // and OnDeleteQuery put the ids back to -1 after each use.
            appController.SetVariableInCommandContainer("QueryName", "");
            appController.SetVariableInCommandContainer("ContextQueryId", -1);
            appController.SetVariableInCommandContainer("SourceQueryId", -1);
            appController.SetVariableInCommandContainer("TargetQueryId", -1);

            // The instance names matter: OnHandleCommandExecuted tells the two add variants apart
            // by CommandInstanceName, and the Duplicate actions run them by these names.
            var addRecipeQueryCommand = appController.CommandContainer.AddCommand("Trans_AddQuery", new AddQueryCommand(true));
            var addViewQueryCommand = appController.CommandContainer.AddCommand("Trans_AddViewQuery", new AddQueryCommand(false));
            var updateQueryCommand = appController.CommandContainer.AddCommand("Trans_UpdateQuery", new UpdateQueryCommand());
            var renameQueryCommand = appController.CommandContainer.AddCommand("Trans_RenameQuery", new RenameQueryCommand());
            // The same command type is registered a second time under a separate instance name, so
            // view queries get their own rename entry.
            var renameViewQueryCommand = appController.CommandContainer.AddCommand("RenameViewQuery", new RenameQueryCommand());
            // Delete and reorder keep no reference because they are only run by name, from
            // OnDeleteQuery and OnReorder.
            appController.CommandContainer.AddCommand("Trans_DeleteQuery", new DeleteQueryCommand());
            appController.CommandContainer.AddCommand("Trans_ReorderQueries", new ReorderQueriesCommand());
            var clearReorganizeActionCommand = appController.CommandContainer.AddCommand("Trans_ClearReorganizeAction", new ClearReorganizeActionCommand(mainWindowViewModel));
            var clearChangeAttributesActionCommand = appController.CommandContainer.AddCommand("Trans_ClearChangeAttributesAction", new ClearChangeAttributesCommand(mainWindowViewModel));
            var clearSimplifyActionCommand = appController.CommandContainer.AddCommand("Trans_ClearTessellateAndFacesActions", new ClearTessellateActionCommand(mainWindowViewModel));
            var clearGenerateInspectionCharacteristicActionCommand = appController.CommandContainer.AddCommand("Trans_ClearGenerateInspectionCharacteristicAction", new ClearGenerateInspectionCharacteristicActionCommand());

            appController.BrokeredEvent += AppController_BrokeredEvent;
            selection.SelectionChanged += Selection_SelectionChanged;

            // The cast throws InvalidCastException unless the list view is a QueryListControl; its
            // dispatcher is passed to every wrapper below.
            var dispatcher = ((QueryListControl)queryListView).Dispatcher; // Force UI thread

            // Only the two add wrappers are also handed ClearQueryStatements.
            ViewModel.AddRecipeQueryCommand = new CoreCommandWrapper(appController.CommandContainer, addRecipeQueryCommand, dispatcher, ClearQueryStatements);
            ViewModel.AddViewQueryCommand = new CoreCommandWrapper(appController.CommandContainer, addViewQueryCommand, dispatcher, ClearQueryStatements);
            // Duplicating runs the same add commands by name with a null argument, so it is a
            // plain DumbCommand instead of a wrapper.
            ViewModel.DuplicateRecipeQueryCommand = new DumbCommand(DuplicateRecipeQueryAction);
            ViewModel.DuplicateViewQueryCommand = new DumbCommand(DuplicateViewQueryAction);
            ViewModel.ClearReorganizeActionCommand = new CoreCommandWrapper(appController.CommandContainer, clearReorganizeActionCommand, dispatcher);
            ViewModel.ClearAttributesActionCommand = new CoreCommandWrapper(appController.CommandContainer, clearChangeAttributesActionCommand, dispatcher);
            ViewModel.ClearSimplifyActionCommand = new CoreCommandWrapper(appController.CommandContainer, clearSimplifyActionCommand, dispatcher);
            ViewModel.ClearGenerateInspectionCharacteristicCommand = new CoreCommandWrapper(appController.CommandContainer, clearGenerateInspectionCharacteristicActionCommand, dispatcher);
            // The inspection-characteristic clear button is only made visible here; when QIP is
            // disabled it keeps whatever visibility the view model starts with.
            if (CoreToolkitFactory.Instance.IsQipEnabled)
            {
                ViewModel.ClearGenerateInspectionCharacteristicVisibility = Visibility.Visible;                
            }
            ViewModel.UpdateQueryCommand = new CoreCommandWrapper(appController.CommandContainer, updateQueryCommand, dispatcher);
            ViewModel.RenameRecipeQueryCommand = new CoreCommandWrapper(appController.CommandContainer, renameQueryCommand, dispatcher);
            ViewModel.RenameViewQueryCommand = new CoreCommandWrapper(appController.CommandContainer, renameViewQueryCommand, dispatcher);
            ViewModel.ToggleLogNumberOfResultsCommand = new DumbCommand(ToggleLogNumberOfResultsAction);
            ViewModel.DeleteQueryCommand = new DumbCommandWithParameter(DeleteQueryAction);

            // A SelectedQuery change rebuilds the whole view from the stored query; any other
            // property change only republishes the expression.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            // Delegates the view model calls back into: a full rebind and a drag-and-drop reorder.
            ViewModel.RefreshSavedQueries = RefreshQueriesFresh;
            ViewModel.Reorder = OnReorder;
            ViewModel.RecipeQueries.ListChanged += RecipeQueries_ListChanged;
            ViewModel.ViewQueries.ListChanged += ViewQueries_ListChanged;

            // Both list views share this one view model, so selection and commands are common to
            // recipe and view queries.
            queryListView.ViewModel = ViewModel;
            viewQueryListView.ViewModel = ViewModel;

            // Publish the starting expression so "QuerySettings" is set before any command reads
            // the container.
            SetQueryExpressionInAppController();
        }

        /// <summary>
        /// Requires a selected query, since SelectedQuery is dereferenced without a check; clearing
        /// "IsProjectSaved" marks the project as changed.
        /// </summary>
        void ToggleLogNumberOfResultsAction()
        {
            ViewModel.SelectedQuery.LogNumberOfResults = !ViewModel.SelectedQuery.LogNumberOfResults;
            AppController.SetVariableInCommandContainer("IsProjectSaved", false);
        }

        /// <summary>
        /// Query warnings come from the CAD product, so they are read again when the workspace, the
        /// 3D display or the active document changes.
        /// </summary>
        private void AppController_BrokeredEvent(object sender, BrokeredEventArgs e)
        {
            var evType = e.EventType;

            if (evType == BrokeredEventType.WorkspaceUpdated
                || evType == BrokeredEventType.Show3DTrans
                || evType == BrokeredEventType.DocumentSwitched
            )
            {
                UpdateWarnings();
            }
        }
        void DuplicateRecipeQueryAction()
        {
            AppController.CommandContainer.ExecuteCommand("Trans_AddQuery", null);
        }
        void DuplicateViewQueryAction()
        {
            AppController.CommandContainer.ExecuteCommand("Trans_AddViewQuery", null);
        }
        QueryViewModel ViewModel
        {
            get { return (QueryViewModel)base.ViewModel; }
        }

        #region Search mechanism (overrides)
        /// <summary>
        /// The expression is fetched before SelectedQuery is cleared, because it is looked up from
        /// the selected item; clearing then runs the SelectedQuery handler with null.
        /// </summary>
        protected override void SelectResults()
        {
            var expr = GetQueryExpressionByListItem(ViewModel.SelectedQuery);
            if (expr == null) return;

            //unselect recipe
            ViewModel.SelectedQuery = null;

            var cadEntities = new ProductSearcher(AppController.CadDocument, includeUserCreatedViews: true).Search(expr, null);
            AddResultsToSelection(cadEntities);
        }

        /// <summary>
        /// Ignores drops with a missing end or onto the item itself; the ids only hold their values
        /// while the reorder command executes.
        /// </summary>
        void OnReorder(QueryListItem source, QueryListItem target)
        {
            if (source == null || target == null || source == target) return;

            AppController.SetVariableInCommandContainer("SourceQueryId", source.Id);
            AppController.SetVariableInCommandContainer("TargetQueryId", target.Id);
            AppController.CommandContainer.ExecuteCommand("Trans_ReorderQueries", null);
            AppController.SetVariableInCommandContainer("SourceQueryId", -1);
            AppController.SetVariableInCommandContainer("TargetQueryId", -1);
        }
        /// <summary>
        /// Only item edits matter: a new name is copied into "QueryName", and a changed
        /// result-logging flag is written to the script document for the selected query.
        /// </summary>
        void RecipeQueries_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemChanged)
            {
                var propertyName = e.PropertyDescriptor.Name;
                if (propertyName == "QueryName")
                {
                    AppController.CommandContainer.SetVariable("QueryName", ViewModel.RecipeQueries[e.NewIndex].QueryName);
                }
                else if (propertyName == "LogNumberOfResults")
                {
                    ScriptDocument.UpdateQueryOptions(ViewModel.SelectedQuery.Id, ViewModel.SelectedQuery.LogNumberOfResults);
                }
            }
        }
        /// <summary>
        /// View queries have no result-logging option, so only renames are forwarded.
        /// </summary>
        void ViewQueries_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemChanged && e.PropertyDescriptor.Name == "QueryName")
                AppController.CommandContainer.SetVariable("QueryName", ViewModel.ViewQueries[e.NewIndex].QueryName);
        }
        /// <summary>
        /// Recipe queries are searched before view queries; if no query has the selected query id,
        /// null is passed, which clears the list selection.
        /// </summary>
        void Selection_SelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            var allQueries = ViewModel.RecipeQueries.Concat(ViewModel.ViewQueries);
            var selectedQuery = allQueries.FirstOrDefault(IsQueryCurrentSelection);
            OnSelectionChanged(selectedQuery);
        }
        #endregion Search mechanism

        /// <summary>
        /// Setting SelectedQuery raises PropertyChanged, which ViewModel_PropertyChanged sends on
        /// to SetCurrentQueryInAppController.
        /// </summary>
        private void OnSelectionChanged(QueryListItem selectedQuery)
        {
            ViewModel.SelectedQuery = selectedQuery;
            if (selectedQuery != null)
                AppController.CommandContainer.SetVariable("QueryName", selectedQuery.QueryName);
        }

        #region Command wireup
        /// <summary>
        /// Mirrors the list selection into the shared Selection: a query becomes the current
        /// selection item and can be edited; with none, every Query-type item is removed and
        /// editing is turned off.
        /// </summary>
        void SetCurrentQueryInAppController()
        {
            var q = ViewModel.SelectedQuery;
            bool hasSelectedQuery = q != null;
            if (hasSelectedQuery)
            {
                ViewModel.CanEditQuery = true;
                var item = new SelectedItem(EntityType.Query, q.Id);
                Selection.MakeCurrentSelection(item);
                AppController.CommandContainer.SetVariable("QueryName", q.QueryName);
            }
            else
            {
                ViewModel.CanEditQuery = false;
                Selection.RemoveItemsWithEntityType(EntityType.Query);
            }

            // While the statements are rebuilt in code, the base change handling is switched off;
            // the flag is turned back on before the one final publish.
            IgnoreQueryStatementChange = true;
            var queryExpr = GetQueryExpressionByListItem(q);
            if (queryExpr != null)
            {
                // Statements are cleared only when there is a stored expression, so with no query
                // the view keeps the statements it already shows.
                this.ClearQueryStatements();
                // Tokens is a list of groups: the first token of each group is joined with OR and
                // the rest with AND. For [[A,B],[C]] this gives A (OR), B (AND), C (OR), which is
                // (A and B) or C.
                foreach (var tokenList in queryExpr.Tokens)
                {
                    for (int index = 0; index < tokenList.Count; index++)
                    {
                        var token = tokenList[index];
                        var type = StandardDynamicObjectTypes.TypeById(token.ObjectTypeId);
                        var queryStmt =
                            AddQueryStatementToView(
                                token.Relationship,
                                type,
                                token.Lbaid,
                                index == 0 ? LogicalOperatorOr : LogicalOperatorAnd,
                                token.Not ? LogicalModifierNot : "",
                                token.Operator,
                                token.SearchText);
                        // A column specification is kept only if the workspace type still knows
                        // the attribute id; otherwise the statement gets no column.
                        if (token.ColumnSpecification != null)
                        {
                            var attr = StandardDynamicObjectTypes.WorkspaceType.GetAttribute(token.ColumnSpecification.AttributeId);
                            if (attr != null)
                            {
                                queryStmt.ColumnSpecification = new FindViewTableColumn(token.ColumnSpecification.AttributeId,
                                    attr.DisplayName, token.ColumnSpecification.ColumnName);
                            }
                        }
                        UpdateQueryStatement(queryStmt, true, false);
                    }
                }
            }
            IgnoreQueryStatementChange = false;
            SetQueryExpressionInAppController();
            HighlightSelectedQueryResults(queryExpr);
        }

        /// <summary>
        /// Returns null when there is no script document, no item, or no command argument for the
        /// item's id; the cast assumes any argument found implements IQueryCmdArgs.
        /// </summary>
        QueryExpression GetQueryExpressionByListItem(QueryListItem queryListItem)
        {
            if (ScriptDocument != null)
            {
                var queryCommmandArgs = queryListItem != null ? (IQueryCmdArgs)ScriptDocument.GetCommandArgByActionId(queryListItem.Id) : null;
                if (queryCommmandArgs != null)
                    return queryCommmandArgs.Query;
            }
            return null;
        }

        /// <summary>
        /// Highlighting is always cleared first, so a null expression just removes the earlier
        /// query highlight; nothing is done when the CAD document has no data.
        /// </summary>
        void HighlightSelectedQueryResults(QueryExpression queryExpr)
        {
            if (!AppController.CadDocument.HasAnyData)
            {
                return;
            }
            var renderer = AppController.GetVariableFromCommandContainer<ICoreRenderer>("RenderView");
            var assemblyTree = AppController.GetVariableFromCommandContainer<ISelmevexTreeControl>("AssemblyTree");
            assemblyTree.ClearHighlighting();
            renderer.ClearQueryHighlighting();
            var entitiesToHighlightInDocumentStructure = new HashSet<int>();
            if (queryExpr != null)
            {
                var productSearcher = new ProductSearcher(AppController.CadDocument, includeUserCreatedViews: true);
                var occurrenceIdsToHighlight = new List<int>();

                foreach (var entity in productSearcher.Search(queryExpr, null))
                {
                    // Every matching occurrence is marked in the assembly tree, but view
                    // occurrences are left out of the renderer list, so only real geometry is
                    // highlighted in 3D.
                    var occurrence = entity as ICadOccurrence;
                    if (occurrence != null)
                    {
                        var objId = occurrence.Id;
                        assemblyTree.HighlightOccurrence(objId);
                        if (occurrence is ICadViewOccurrence) continue;
                        occurrenceIdsToHighlight.Add(objId);
                    }
                    else if ((entity.TypeOfEntity & (EntityType.AnyViewObject | EntityType.Otem)) != 0)
                    {
                        entitiesToHighlightInDocumentStructure.Add(entity.Id);
                    }
                }

                renderer.HighlightQueryMultipleObjects(occurrenceIdsToHighlight, EHighlightMode.ghmQuery);
            }
            // Called even with no expression, so an empty set clears the document-structure
            // highlight.
            documentStructureViewModel.SetHighlightedEntities(entitiesToHighlightInDocumentStructure);
            assemblyTree.RefreshHighlighting();
            renderer.RedrawScene();
        }

        /// <summary>
        /// Throws on a null query; the id is in "ContextQueryId" only for the duration of the
        /// delete command.
        /// </summary>
        private void OnDeleteQuery(QueryListItem query)
        {
            AppController.CommandContainer.SetVariable("ContextQueryId", query.Id);
            AppController.CommandContainer.ExecuteCommand("Trans_DeleteQuery", null);
            AppController.CommandContainer.SetVariable("ContextQueryId", -1);
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedQuery")
                SetCurrentQueryInAppController();
            else
                SetQueryExpressionInAppController();
        }
        #endregion Command wireup

        /// <summary>
        /// InitializingQueryLists is true during the rebind only when the caller asks for it, and
        /// it is false again once the method ends; warnings and stickers are refreshed for the
        /// rebuilt items.
        /// </summary>
        void BindQueryLists(bool initializing)
        {
            ViewModel.InitializingQueryLists = initializing;
            BindQueryListRecipe(ViewModel.RecipeQueries, QueryCategory.Recipe);
            BindQueryListRecipe(ViewModel.ViewQueries, QueryCategory.View);
            UpdateWarnings();
            // Stickers follow the CAD command currently selected, read back from the
            // "SelectedCadCommandName" container variable.
            UpdateImageInfo(CadCommandNames.GetCommandEnumFromStringName((string)AppController.CommandContainer.GetVariable("SelectedCadCommandName")));
            ViewModel.InitializingQueryLists = false;
        }

        /// <summary>
        /// Builds fresh items from the script document, then merges them into the bound list.
        /// Existing items are updated in place rather than replaced, so references to them stay
        /// valid, and the list is finally put into script order.
        /// </summary>
        void BindQueryListRecipe(BindingList<QueryListItem> queries, QueryCategory queryCategory)
        {
            var queryListItems = new List<QueryListItem>();
            // ToArray takes the lazy query once, because the arguments are enumerated again for
            // the reorder pass.
            var queryArgs = GetQueryListCommandArgs(queryCategory).ToArray();
            foreach (var arg in queryArgs)
            {
                // A query's flags are the union of the flags of all its actions, used for the
                // sticker match in UpdateImageInfo.
                ActionFlags flags = 0;
                foreach (var action in arg.Actions)
                {
                    var cmd = action.CadCommandType;
                    // For queries we match several command types with the command Simplify...
                    if (cmd == ECadCommandType.cctTessellate || cmd == ECadCommandType.cctDefeaturePart)
                    {
                        cmd = ECadCommandType.cctSimplify;
                    }
                    flags |= StickerHelpers.GetActionFlagFromCommandType(cmd);
                }
                // Only add the query to recipe as long all referenced type are currently being displayed 
                if (arg.Query.Tokens.All(HasTypeThatCanbeDisplayed))
                {
                    queryListItems.Add(new QueryListItem(ViewModel, arg.ActionId)
                    {
                        QueryName = arg.Name,
                        LogNumberOfResults = arg.LogNumberOfResults,
                        ActionFlags = flags
                    });
                }
                else
                {
                    Console.Out.WriteLine("Filtering out query '" + arg.Name + "' because it references an object type that is not currently being displayed.");
                }
            }



            // A snapshot is iterated because matched items are removed and missing ones deleted
            // from the bound list during the loop. Matched items take the new name and flags, but
            // keep their own LogNumberOfResults.
            var oldQueries = queries.ToArray();
            foreach (var old in oldQueries)
            {
                var updated = queryListItems.Find(q => q.Id == old.Id);
                if (updated != null)
                {
                    old.QueryName = updated.QueryName;
                    old.ActionFlags = updated.ActionFlags;
                    // Removing the match leaves only truly new queries, which are then appended at
                    // the end.
                    queryListItems.Remove(updated);
                }
                else queries.Remove(old);
            }
            foreach (var newQuery in queryListItems)
            {
                queries.Add(newQuery);
            }

            // Walks the arguments in script order and moves each listed item to the next position.
            // Example: list [B, A], script [A, B]: A is at index 1 and is moved to 0, giving [A,
            // B]; B is already at 1.
            var currentIndex = 0;
            bool hasQueriesBeenReordered = false;
            foreach (var arg in queryArgs)
            {
                var q = queries.FirstOrDefault(x => x.Id == arg.ActionId);
                if (q != null)
                {
                    var storedIndex = queries.IndexOf(q);
                    if (storedIndex != currentIndex)
                    {
                        hasQueriesBeenReordered = true;
                        // Change events are off during each move so bound views see a single
                        // ResetBindings at the end rather than a remove and an insert per item.
                        queries.RaiseListChangedEvents = false;
                        queries.RemoveAt(storedIndex);
                        queries.Insert(currentIndex, q);
                        queries.RaiseListChangedEvents = true;
                    }
                    currentIndex++;
                }
            }

            if (hasQueriesBeenReordered)
                queries.ResetBindings();
        }

        /// <summary>
        /// Only recipe queries receive warnings; text longer than 800 characters is cut to 800 and
        /// followed by "...", so at most 803 characters are stored.
        /// </summary>
        private void UpdateWarnings()
        {
            var display = AppController.CadProduct;
            if (display == null)
                return;
            foreach (var item in ViewModel.RecipeQueries)
            {
                var warnings = display.GetQueryWarning(item.Id);
                if (warnings.Length > 800)
                    warnings = warnings.Substring(0, 800) + "...";
                item.Warning = warnings;
            }
        }

        /// <summary>
        /// Gives an empty set without a script document or a "QueryCmd" command; only the first
        /// such command is read. Cast throws if an argument does not implement IQueryCmdArgs.
        /// </summary>
        IEnumerable<IQueryCmdArgs> GetQueryListCommandArgs(QueryCategory category)
        {
            if (ScriptDocument == null) return new IQueryCmdArgs[0];

            var queryCmd = ScriptDocument.FindFirstCommandWithName("QueryCmd");
            // no QueryCmd
            if (queryCmd == null) return new IQueryCmdArgs[0];

            return queryCmd.CommandArgsList.Cast<IQueryCmdArgs>().Where(x => x.Category == category);
        }

        /// <summary>
        /// A recipe query shows the active command's sticker when any of its action flags overlaps
        /// the command's flag; every other query has its icon cleared.
        /// </summary>
        public void UpdateImageInfo(ECadCommandType activeCommandType)
        {
            ActionFlags selectedActionType = StickerHelpers.GetActionFlagFromCommandType(activeCommandType);
            int newStickerIndex = StickerHelpers.GetStickerImageIndexFromCommandType(activeCommandType);

            foreach (QueryListItem queryListItem in ViewModel.RecipeQueries)
            {
                if ((queryListItem.ActionFlags & selectedActionType) != 0)
                {
                    queryListItem.StickerIcon = m_stickerImagesByType[newStickerIndex];
                    queryListItem.ShowStickerIcon = true;
                }
                else
                {
                    queryListItem.StickerIcon = null;
                    queryListItem.ShowStickerIcon = false;
                }
            }
        }

        /// <summary>
        /// Shares the expression currently built in the find view with the commands through the
        /// "QuerySettings" variable.
        /// </summary>
        private void SetQueryExpressionInAppController()
        {
            this.AppController.SetVariableInCommandContainer("QuerySettings", this.GetCurrentQueryExpressionFromView());
        }

        private ICadScriptDocument ScriptDocument
        {
            get { return this.AppController.CadScriptDocument; }
        }

        /// <summary>
        /// Picks the query with the highest id across both lists. Max throws
        /// InvalidOperationException when both lists are empty.
        /// </summary>
        void SelectLastAddedQuery()
        {
            var allQueries = ViewModel.RecipeQueries.Concat(ViewModel.ViewQueries).ToArray();
            var lastId = allQueries.Max(q => q.Id);
            var selected = allQueries.Where(q => q.Id == lastId).FirstOrDefault();
            OnSelectionChanged(selected);
        }

        /// <summary>
        /// The checks are independent ifs, so one command can fire several of them. Opening or
        /// creating a project clears the selection and also does the initializing rebind below.
        /// </summary>
        protected override void OnHandleCommandExecuted(CommandExecuteEventArgs e)
        {
            if (e.CommandInstanceName == "Trans_NewProject" ||
                e.CommandInstanceName == "Trans_OpenProject")
            {
                OnSelectionChanged(null);
            }
            // Adds are told apart by instance name so both add variants are caught; the checks
            // after this one match by command name.
            if (e.CommandInstanceName == "Trans_AddQuery" ||
                e.CommandInstanceName == "Trans_AddViewQuery")
            {
                BindQueryLists(false);
                SelectLastAddedQuery();
            }
            if (e.CommandName == "UpdateQuery" ||
                e.CommandName == "RenameQuery" ||
                e.CommandName == "ReorderQueries"
            )
            {
                BindQueryLists(false);
                // After an update, rename or reorder the selected query's results may differ, so
                // they are highlighted again.
                if (ViewModel.SelectedQuery != null)
                    HighlightSelectedQueryResults(GetQueryExpressionByListItem(ViewModel.SelectedQuery));
            }
            if (e.CommandName == "DeleteQuery" ||
                e.CommandName == "ChangeAttributes" ||
                e.CommandName == "ClearChangeAttributesAction" ||
                e.CommandName == "ApplyReorganizeAction" ||
                e.CommandName == "ApplyTessellationAction" ||
                e.CommandName == "ClearTessellateAndFacesActions" ||
                e.CommandName == "ClearReorganizeAction" ||
                e.CommandName == "ApplyInspectionPlanGenerationToQuery" ||
                e.CommandName == "ClearGenerateInspectionCharacteristicAction" ||
                e.CommandName == "ClearInspectionPlan")
            {
                BindQueryLists(false);
            }
            // Project and display changes change which object types can be shown, so the lists are
            // rebuilt with the initializing flag set and the statements are reset.
            if (e.CommandInstanceName == "Trans_OpenProject" ||
                e.CommandInstanceName == "Trans_NewProject" ||
                e.CommandName == "Show3D" ||
                e.CommandName == "Hide3D" ||
                e.CommandName == "ShowDocumentViewer" ||
                e.CommandName == "HideDocumentViewer" ||
                e.CommandName == "ShowTableViewer" ||
                e.CommandName == "HideTableViewer"
            )
            {
                BindQueryLists(true);
                ResetQueryStatements();
                SetQueryExpressionInAppController();
            }
            if (e.CommandName == "RefreshImport")
            {
                UpdateWarnings();
            }
        }

        /// <summary>
        /// After the base class handles the schema change, the query expression is published again.
        /// </summary>
        protected override void ProcessAttributeSchemaChange()
        {
            base.ProcessAttributeSchemaChange();
            SetQueryExpressionInAppController();
        }

        /// <summary>
        /// Every statement edit republishes the expression so "QuerySettings" stays in step with
        /// the view.
        /// </summary>
        protected override void HandleViewModelQueryStatementsChange(object sender, ListChangedEventArgs e)
        {
            base.HandleViewModelQueryStatementsChange(sender, e);
            this.SetQueryExpressionInAppController();
        }

        /// <summary>
        /// Enumerated values are read from the object's original attribute text.
        /// </summary>
        protected override string GetAttributeValueForEnumeratedValues(IDynamicObject dynamicObject, DynamicAttributeId attributeId)
        {
            return dynamicObject.GetOriginalAttributeValueAsText(attributeId);
        }

        /// <summary>
        /// The command parameter must be a QueryListItem; any other type throws on the cast.
        /// </summary>
        void DeleteQueryAction(object query)
        {
            OnDeleteQuery((QueryListItem)query);
        }

        private void RefreshQueriesFresh()
        {
            BindQueryLists(false);
        }

        /// <summary>
        /// A query matches when its id equals the query id held by the shared Selection.
        /// </summary>
        private bool IsQueryCurrentSelection(QueryListItem x)
        {
            return x.Id == Selection.SelectedQueryId;
        }

        /// <summary>
        /// Overload for one token group, which Tokens.All selects in BindQueryListRecipe; a group
        /// is displayable only if all its tokens are.
        /// </summary>
        bool HasTypeThatCanbeDisplayed(List<QueryToken> q)
        {
            return q.All(HasTypeThatCanbeDisplayed);
        }

        /// <summary>
        /// A token is displayable when its object type id appears among the type filter's AllTypes.
        /// </summary>
        bool HasTypeThatCanbeDisplayed(QueryToken q)
        {
            return DynamicObjectTypeFilter.AllTypes.Any(top => top.Id == q.ObjectTypeId);
        }
    }
}
