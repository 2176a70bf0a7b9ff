/*
 * Keeps a list of the product's user-defined named views in step with the CAD product, and turns
 * user actions on that list into edits of the script document. The constructor builds the view
 * model, registers script commands in the command container and wraps them for the view, then
 * subscribes to broker, selection, view-selection and renderer events. Update matches ViewItems to
 * UserDefinedViews by ViewId: it adds new items, refreshes existing ones, removes stale ones and
 * reorders the rest. updateAvailableQueries does the same for view-category queries. Rename,
 * delete, add and query edits are written into the script document, regenerated, and mark the
 * project unsaved. The current view and its dirty flag are read from the "ViewSelection" variable
 * of the command container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Commands;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Workstation.LegacyCommands;
using DevExpress.Data.Extensions;

namespace Selmevex.Core.Workstation.Controllers
{
    /// <summary>
    /// Owns the ViewsViewModel it creates and hands to the view; other code reaches it through
    /// ViewModel.
    /// </summary>
    public class ViewsController
    {
        private readonly ViewsViewModel _viewModel;
        private readonly ICadBaseController _appController;
        private readonly ICoreRenderer _renderer;
        private readonly IBasicSelection _selection;
        private readonly IUserInputService _userInputService;
        private readonly ViewSelection _viewSelection;
        private readonly ITreeObjectProvider _treeObjectProvider;
        private readonly ICoreWindowManager _windowManager;
        /// <summary>
        /// Used only by onAddClicked, to check whether the current view can be captured and to
        /// create the new view.
        /// </summary>
        private readonly ViewFactory _factory = new ViewFactory();
        /// <summary>
        /// Set at the start of updateAvailableQueries and cleared after its reordering pass. While
        /// it is set, queryViewItem_PropertyChanged ignores query item changes instead of writing
        /// every query back into the script.
        /// </summary>
        private bool _filteringQueryList;

        public ViewsController(
            IViewsView viewsView,
            ICadBaseController appController,
            ICoreRenderer renderer,
            IBasicSelection selection,
            ICommand resetViewCommand,
            IUserInputService userInputService,
            ViewSelection viewSelection,
            ITreeObjectProvider treeObjectProvider,
            ICoreWindowManager windowManager)
        {
            // The view model is fully wired with handlers, delegates and commands before it is
            // assigned to viewsView.ViewModel further down.
            _viewModel = new ViewsViewModel();
            _userInputService = userInputService;
            _viewSelection = viewSelection;
            _treeObjectProvider = treeObjectProvider;
            _windowManager = windowManager;
            _viewModel.PropertyChanged += vm_PropertyChanged;
            // The cast assumes the view model only reports ViewItem instances; any other type
            // throws InvalidCastException.
            _viewModel.ClickedSelected = item => OnViewItemSelectedByUser((ViewItem)item);
            _viewModel.Reorder = ReorderViews;
            // Always passes false, so a refresh requested by the view does not set Updating for
            // the whole pass.
            _viewModel.Update = () => Update(false);

            appController.BrokeredEvent += _appController_BrokeredEvent;
            _renderer = renderer;
            _selection = selection;
            _appController = appController;

            // AddCommand registers each command under a name and returns it. CoreCommandWrapper
            // then binds the container, that command and the view's Dispatcher into the view
            // model's command.
            var script = _appController.CommandContainer;

            //Delete
            System.Windows.Input.ICommand vc = new DumbCommandWithParameter(onDeleteClicked);

            //Set As Default
            ICommand sc = script.AddCommand("Trans_ToggleViewAsDefault", new ToggleViewAsDefaultCommand());

            //Update
            ICommand uc = script.AddCommand("Trans_UpdateView", new UpdateViewCommand());

            //Go To Camera Position
            ICommand gtcpc = script.AddCommand("Trans_GoToCameraPosition", new GoToCameraPositionCommand());

            //Select Placed Occurrences
            ICommand spoc = script.AddCommand("Trans_SelectAllPlacedOccurrencesInView", new SelectAllPlacedOccurrencesInViewCommand());

            // Backs SelectHiddenOccurrencesCommand below.
            ICommand shoc = script.AddCommand("Trans_SelectAllHiddenEntitiesInView", new SelectAllHiddenEntitiesInViewCommand());

            //Numeric Camera Editor
            ICommand sncec = script.AddCommand("Trans_ShowNumericCameraEditorCommand", new ShowNumericCameraEditorCommand(_viewModel));

            // Add, Delete, Rename and the two query commands call methods of this class directly.
            // The remaining commands go through the command container.
            _viewModel.AddCommand = new DumbCommand(onAddClicked);
            _viewModel.CaptureCommand = new CoreCommandWrapper(script, uc, viewsView.Dispatcher);
            _viewModel.DeleteCommand = vc;
            _viewModel.SetAsDefaultCommand = new CoreCommandWrapper(script, sc, viewsView.Dispatcher);
            _viewModel.RenameCommand = new DumbCommandWithParameter(onRenameClicked);
            _viewModel.GoToCameraPositionCommand = new CoreCommandWrapper(script, gtcpc, viewsView.Dispatcher);
            _viewModel.SelectPlacedOccurrencesCommand = new CoreCommandWrapper(script, spoc, viewsView.Dispatcher);
            _viewModel.SelectHiddenOccurrencesCommand = new CoreCommandWrapper(script, shoc, viewsView.Dispatcher);
            // The reset command comes from the caller and is only wrapped here, not registered.
            _viewModel.ResetViewCommand = new CoreCommandWrapper(script, resetViewCommand, viewsView.Dispatcher);
            _viewModel.ShowNumericCameraEditorCommand = new CoreCommandWrapper(script, sncec, viewsView.Dispatcher);
            _viewModel.Edit3DViewCommand = new Update3DViewCommand(_renderer);
            _viewModel.AddQueryToViewCommand = new DumbCommandWithParameter(AddQueryToView);
            _viewModel.RemoveQueryFromViewCommand = new DumbCommandWithParameter(RemoveQueryFromView);

            // Also invoked at the end of onRenameClicked.
            _viewModel.CleanupContextItemsAction += delegate
            {
                CleanUpContextItems();
            };

            _viewModel.RenderView = _renderer;
            viewsView.ViewModel = _viewModel;

            // Starts with no context view; viewItem_PropertyChanged sets one later.
            SetSelectedViewId(ViewId.InvalidId);

            // Subscribes to the ViewSelection object the container holds at construction; each
            // later read goes through getViewSelection again.
            getViewSelection().PropertyChanged += ViewSelection_OnPropertyChanged;
            _selection.SelectionChanged += selection_SelectionChanged;

            // Camera changes, visibility changes and every dirty event below all end in
            // SetModifiedFlag.
            _renderer.PropertyChanged += _renderer_PropertyChanged;
            _renderer.EntityVisibilityChanged += renderer_EntityVisibilityChanged;
            _renderer.PlacementDirty += renderer_ViewModified;
            _renderer.BoxCrossSectionDirty += renderer_ViewModified;
            _renderer.AddedAnnotation += renderer_ViewModified;
            _renderer.AddedOverlayTextBox += renderer_ViewModified;
            _renderer.ViewColorDirty += renderer_ViewModified;
        }

        private void _appController_BrokeredEvent(object sender, BrokeredEventArgs e)
        {
            switch (e.EventType)
            {
                case BrokeredEventType.Regenerated:
                    {
                        // A regeneration only refreshes the list and leaves Updating unset.
                        Update(false);
                    } break;
                case BrokeredEventType.QueryTemplatesUpdated:
                    {
                        updateAvailableQueries();
                    } break;
                // Both document events run the same steps. The query list is refreshed before
                // Update(true), so updateQueryViewItems resolves SelectedQuery against the new
                // document's queries.
                case BrokeredEventType.DocumentReplacing:
                case BrokeredEventType.DocumentReplaced:
                    {
                        _viewModel.OnDocumentReplaced(this, null);
                        updateAvailableQueries();
                        Update(true);
                    }
                    break;
                // Update(true) sets Updating at the start, so selection changes raised while the
                // list is rebuilt are ignored by onViewItemSelected.
                case BrokeredEventType.RepresentationChangedBefore:
                case BrokeredEventType.RepresentationChangedAfter:
                    Update(true);
                    break;
            }
        }

        /// <summary>
        /// Edits AvailableViewQueries in place rather than replacing it. Stale entries are removed,
        /// new ones added, and kept entries renamed. The list is then ordered as the product lists
        /// its ViewQuery-category queries, so existing instances keep being the ones referenced by
        /// ViewQueryItem.SelectedQuery.
        /// </summary>
        private void updateAvailableQueries()
        {
            _filteringQueryList = true;

            var cadDocument = _appController.CadDocument;

            // With no document the list is emptied and nothing else runs.
            if (cadDocument == null)
            {
                _viewModel.AvailableViewQueries.Clear();
                return;
            }

            // queryInfos keeps the product's order for the reordering pass. The set is used only
            // for membership tests, which rely on AvailableViewQueryItem's own equality, while the
            // add-or-rename pass below matches by Id.
            var queryInfos = cadDocument.GetProduct().Queries.Where(q => q.Category == QueryCategory.ViewQuery).Select(q => new AvailableViewQueryItem(q.Id, q.Name)).ToArray();
            var allQueries = new HashSet<AvailableViewQueryItem>(queryInfos);

            // Iterates over a copy because removing from the collection while enumerating it would
            // throw.
            foreach (var queryInfo in _viewModel.AvailableViewQueries.ToArray())
            {
                if (!allQueries.Contains(queryInfo))
                {
                    _viewModel.AvailableViewQueries.Remove(queryInfo);
                }
            }

            // ToDictionary throws ArgumentException if two remaining items share an Id.
            var availableViewQueryDictionary = _viewModel.AvailableViewQueries.ToDictionary(q => q.Id, q => q);

            foreach (var availableViewQuery in allQueries)
            {
                if (!availableViewQueryDictionary.ContainsKey(availableViewQuery.Id))
                {
                    _viewModel.AvailableViewQueries.Add(availableViewQuery);
                }
                else
                {
                    // Known ids keep their item instance; only the name is refreshed.
                    availableViewQueryDictionary[availableViewQuery.Id].Name = availableViewQuery.Name;
                }
            }

            // Moves each product query into its index one slot at a time. Example: the list is [B,
            // A] and the product order is [A, B]. At i=0, B does not match A, so A is found at
            // index 1 and inserted at 0, giving [A, B]; at i=1 it already matches. After the add
            // pass every id in queryInfos is in the list, so FindIndex finds it.
            for (int i = 0; i < queryInfos.Length; i++)
            {
                if (_viewModel.AvailableViewQueries[i].Id != queryInfos[i].Id)
                {
                    var indexToMove = _viewModel.AvailableViewQueries.FindIndex(q => q.Id == queryInfos[i].Id);
                    var queryToMove = _viewModel.AvailableViewQueries[indexToMove];

                    _viewModel.AvailableViewQueries.RemoveAt(indexToMove);
                    _viewModel.AvailableViewQueries.Insert(i, queryToMove);
                }
            }

            _filteringQueryList = false;
        }

        /// <summary>
        /// Does nothing while a view-model command is executing. It clears only the first context
        /// item found, since at most one is expected. Through viewItem_PropertyChanged this also
        /// resets ContextView, if the item raises the change.
        /// </summary>
        private void CleanUpContextItems()
        {
            if (_viewModel.CommandExecuting) return;

            // only one can be a context at a time.

            foreach (var viewItem in _viewModel.ViewItems)
            {
                if (viewItem.IsContextItem)
                {
                    viewItem.IsContextItem = false;
                    break;
                }
            }
        }

        /// <summary>
        /// Drag-and-drop reorder: only the script is changed here. Update then moves the list items
        /// to match the new script order.
        /// </summary>
        private void ReorderViews(ViewItem source, ViewItem destination)
        {
            if (source == null || destination == null) return;
            var script = _appController.CadScriptDocument;

            script.ReorderViews(source.ViewId, destination.ViewId);

            Update(false);
        }

        /// <summary>
        /// A selection change is pushed into ViewSelection first. Then every item's dirty flag is
        /// cleared, because a freshly selected view starts unmodified.
        /// </summary>
        private void vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedItem")
            {
                onViewItemSelected(_viewModel.SelectedItem);
                clearDirtyFlags();
            }
        }

        private void clearDirtyFlags()
        {
            foreach (var vm in _viewModel.ViewItems)
            {
                vm.IsDirty = false;
            }
        }

        /// <summary>
        /// Reacts only when exactly one item is selected and it is an occurrence. It then tells
        /// ViewSelection which view and tree parent own that occurrence. The cast assumes
        /// occurrence-filtered items are SelectedChildOccurrenceItem.
        /// </summary>
        private void selection_SelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            if (_selection.Count != 1) return;

            var children = _selection.GetFilteredItems(EntityType.Occurrence).ToArray();

            if (children.Length != 1) return;

            var child = (SelectedChildOccurrenceItem)children[0];

            var occurrence = _appController.CadProduct.GetViewOccurrenceById(child.EntityId);

            // Occurrences not found among the product's views leave the view selection unchanged.
            if (occurrence == null) return;

            getViewSelection().SetTreeViewId(occurrence.View.ViewId, occurrence.Parent.Id);
        }

        /// <summary>
        /// Copies the shared dirty flag onto the selected item only; other items are set by Update.
        /// </summary>
        private void ViewSelection_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsViewDirty")
            {
                if (_viewModel.SelectedItem != null)
                {
                    _viewModel.SelectedItem.IsDirty = getViewSelection().IsViewDirty;
                }
            }
        }

        private void renderer_ViewModified(object sender, EventArgs e)
        {
            SetModifiedFlag();
        }

        private void _renderer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Camera changes made while the renderer is switching views do not count as user
            // edits.
            if (!_renderer.ChangingView && e.PropertyName == "CameraSettings")
                SetModifiedFlag();
        }

        private void renderer_EntityVisibilityChanged(object sender, EntityVisibilityChangedEventArgs e)
        {
            // Same rule as for the camera: visibility changes applied by a view switch are
            // ignored.
            if (e.ChangingView) return;
            SetModifiedFlag();
        }

        private void SetModifiedFlag()
        {
            getViewSelection().IsViewDirty = true;
        }

        /// <summary>
        /// The cast assumes the container variable holds a ViewSelection. Each call reads the
        /// container again rather than caching the result.
        /// </summary>
        private ViewSelection getViewSelection()
        {
            // Do not store this in a field/property that will then be captured by the
            // CoreCommand & subscribed to by the library.  This would create a memory leak.
            return (ViewSelection)_appController.CommandContainer.GetVariable("ViewSelection");
        }

        public ViewsViewModel ViewModel { get { return _viewModel; } }

        /// <summary>
        /// ContextView is the container variable that the registered view commands can read to find
        /// the target view.
        /// </summary>
        private void SetSelectedViewId(ViewId viewId)
        {
            _appController.CommandContainer.SetVariable<ViewId>("ContextView", viewId);
        }

        /// <summary>
        /// Reconciles ViewItems with cadProduct.UserDefinedViews by ViewId and returns early when
        /// there is no product. initializing only decides whether Updating is set for the pass.
        /// </summary>
        public void Update(bool initializing)
        {
            var cadProduct = _appController.CadProduct;
            if (cadProduct == null) return;

            _viewModel.Updating = initializing;
            ViewItem currentViewItem = null;

            // ToDictionary throws ArgumentException if two list items share a ViewId.
            var viewItemsByViewId = _viewModel.ViewItems.ToDictionary(viewItem => viewItem.ViewId, viewItem => viewItem);

            var namedViews = cadProduct.UserDefinedViews.ToArray();
            var theseViewIds = new HashSet<ViewId>(namedViews.Select(nv => nv.ViewId));

            // Update Views
            foreach (var namedView in namedViews)
            {
                // Add new Views
                if (!viewItemsByViewId.ContainsKey(namedView.ViewId))
                {
                    // Views not yet in the list are created and appended; the reordering pass
                    // places them later.
                    updateViewItem(namedView, ref currentViewItem);
                    continue;
                }

                // For existing items the default flag, published name and queries are refreshed.
                // Only the current view can be dirty.
                var viewItem = viewItemsByViewId[namedView.ViewId];
                viewItem.IsDefault = namedView.IsDefault;
                viewItem.ViewName = namedView.PublishedName;
                var isCurrentView = getViewSelection().ViewId == namedView.ViewId;
                viewItem.IsDirty = isCurrentView && getViewSelection().IsViewDirty;
                updateQueryViewItems(namedView, viewItem);
            }

            // Remove Views that don't exist anymore
            foreach (var viewItem in _viewModel.ViewItems.ToArray())
            {
                // Items whose view is gone are detached from their handler and removed.
                if (!theseViewIds.Contains(viewItem.ViewId))
                {
                    viewItem.PropertyChanged -= viewItem_PropertyChanged;
                    removeViewItem(viewItem);
                }
            }

            // Ensure the order of the Views matches the order of the NamedViews
            for (int i = 0; i < namedViews.Length; i++)
            {
                // Same move-into-place scheme as the query list, so the list ends up in product
                // order. Example: items [V2, V1] and product order [V1, V2] give V1 moved from 1
                // to 0. Updating wraps each move so any SelectedItem change caused by RemoveAt or
                // Insert is ignored by onViewItemSelected.
                if (_viewModel.ViewItems[i].ViewId != namedViews[i].ViewId)
                {
                    _viewModel.Updating = true;

                    var indexToMove = _viewModel.ViewItems.FindIndex(v => v.ViewId == namedViews[i].ViewId);
                    var viewItemToMove = _viewModel.ViewItems[indexToMove];
                    _viewModel.ViewItems.RemoveAt(indexToMove);
                    _viewModel.ViewItems.Insert(i, viewItemToMove);

                    _viewModel.Updating = false;
                }
            }

            // Clears Updating whatever initializing was.
            _viewModel.Updating = false;
        }

        /// <summary>
        /// Builds the list item for a view not seen before. It is dirty only if it is the current
        /// view and the shared dirty flag is set. currentViewItem receives it when it is the
        /// current view.
        /// </summary>
        private void updateViewItem(INamedView namedView, ref ViewItem currentViewItem)
        {
            var isCurrentView = getViewSelection().ViewId == namedView.ViewId;
            var isDirty = isCurrentView && getViewSelection().IsViewDirty;
            var viewItem = new ViewItem(namedView.ViewId, namedView.PublishedName, namedView.IsDefault, isDirty, _viewModel);
            updateQueryViewItems(namedView, viewItem);

            viewItem.PropertyChanged += viewItem_PropertyChanged;

            if (isCurrentView)
            {
                currentViewItem = viewItem;
            }

            _viewModel.ViewItems.Add(viewItem);
        }

        /// <summary>
        /// Matches query items to the named view's queries by the pair of query id and opacity,
        /// with -1 when no query is selected. The first pass adds missing pairs and the second
        /// removes unmatched items. Example: named view [(5,100)] and list [(5,50)]: (5,100) is
        /// added, then (5,50) is removed. Duplicate pairs in the named view produce a single item,
        /// because the second one finds the first.
        /// </summary>
        private void updateQueryViewItems(INamedView namedView, ViewItem viewItem)
        {
            var namedViewQueries = namedView.Queries.ToArray();

            foreach (var namedViewQuery in namedViewQueries)
            {
                var existingQueryViewItem = viewItem.QueryList
                    .FirstOrDefault(qvi => (qvi.SelectedQuery?.Id ?? -1) == namedViewQuery.QueryActionId && qvi.OpacityPercent == namedViewQuery.OpacityPercent);

                if (existingQueryViewItem == null)
                {
                    // SelectedQuery stays null when the id is not in AvailableViewQueries, and
                    // such an item then matches as -1.
                    var queryViewItem = new ViewQueryItem(_viewModel, viewItem)
                    {
                        SelectedQuery = _viewModel.AvailableViewQueries.FirstOrDefault(q => q.Id == namedViewQuery.QueryActionId),
                        OpacityPercent = namedViewQuery.OpacityPercent,
                    };

                    // Each item's edits are written back through queryViewItem_PropertyChanged.
                    queryViewItem.PropertyChanged += queryViewItem_PropertyChanged;

                    viewItem.QueryList.Add(queryViewItem);
                }
            }

            var queryViewItems = viewItem.QueryList.ToArray();

            for (int i = 0; i < queryViewItems.Length; i++)
            {
                var queryViewItem = queryViewItems[i];

                var existingQueryInfo = namedViewQueries
                    .FirstOrDefault(nvq => (queryViewItem.SelectedQuery?.Id ?? -1) == nvq.QueryActionId && queryViewItem.OpacityPercent == nvq.OpacityPercent);

                if (existingQueryInfo == null)
                {
                    // The handler is detached before removal so the removed item no longer writes
                    // to the script.
                    queryViewItem.PropertyChanged -= queryViewItem_PropertyChanged;
                    viewItem.QueryList.Remove(queryViewItem);
                }
            }
        }

        /// <summary>
        /// For any property change, rewrites the parent view's whole query list into the named
        /// view. It clears the named view's queries and re-adds each item, using -1 when no query
        /// is chosen. It then regenerates the View commands, marks the project unsaved and
        /// refreshes override colors.
        /// </summary>
        private void queryViewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_filteringQueryList)
            {
                return;
            }

            var queryViewItem = (ViewQueryItem)sender;
            var viewItem = queryViewItem.Parent;

            var script = _appController.CadScriptDocument;
            var namedView = script.GetViewById(viewItem.ViewId);

            var queryList = queryViewItem.Parent.QueryList;
            namedView.ClearQueries();
            foreach (var queryItem in queryList)
            {
                var id = (queryItem.SelectedQuery != null) ? queryItem.SelectedQuery.Id : -1;
                namedView.AddQuery(new ViewQueryInfo(id, queryItem.OpacityPercent));
            }
            script.RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.View, ECadCommandType.View,
                new ProgressTracker());
            _appController.SetVariableInCommandContainer("IsProjectSaved", false);

            _renderer.RefreshSelectedViewOverrideColors();
        }

        /// <summary>
        /// Detaching the handler keeps a removed item from changing ContextView later.
        /// </summary>
        private void removeViewItem(ViewItem viewItem)
        {
            viewItem.PropertyChanged -= viewItem_PropertyChanged;
            _viewModel.ViewItems.Remove(viewItem);
        }

        /// <summary>
        /// The context item's ViewId becomes ContextView; clearing the flag resets it to InvalidId.
        /// </summary>
        private void viewItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsContextItem")
            {
                var viewItem = (ViewItem)sender;
                SetSelectedViewId(viewItem.IsContextItem ? viewItem.ViewId : ViewId.InvalidId);
            }
        }

        /// <summary>
        /// Ignored while the list is being rebuilt. A null item selects InvalidId. Reselecting the
        /// current view first sets InvalidId and then the id again, so ViewSelection goes through a
        /// change even when the id is the same.
        /// </summary>
        private void onViewItemSelected(ViewItem viewItem)
        {
            if (_viewModel.Updating) return;

            var viewId = viewItem?.ViewId ?? ViewId.InvalidId;

            if (getViewSelection().ViewId == viewId)
            {
                getViewSelection().ViewId = ViewId.InvalidId;
            }

            getViewSelection().ViewId = viewId;
        }

        /// <summary>
        /// Deletes only after the user confirms. Removal runs through ExecuteInBackgroundThread. If
        /// the deleted view was current, the selection is cleared before Update drops the item.
        /// </summary>
        private void onDeleteClicked(object parameter)
        {
            var viewItem = (ViewItem)parameter;

            var confirm = _userInputService.AskYesNoQuestion("Are you sure you want to delete view '" + viewItem.ViewName + "'?", "Delete View?", defaultAnswer: true);

            if (!confirm)
                return;

            string errorMessage;
            CoreCommand.ExecuteInBackgroundThread(progress => _appController.CadScriptDocument.RemoveView(viewItem.ViewId, _appController.CadProduct, progress), _userInputService, out errorMessage);

            if (_viewSelection.ViewId == viewItem.ViewId)
            {
                _viewSelection.ViewId = ViewId.InvalidId;
            }

            _appController.SetVariableInCommandContainer("IsProjectSaved", false);

            Update(false);
        }

        /// <summary>
        /// Only the collapsed-assembly error from the capture check blocks the add; any other
        /// result goes ahead.
        /// </summary>
        private void onAddClicked()
        {
            if (_appController.CadProduct == null) return;

            if (_factory.CheckIfCurrentViewCanBeCaptured(_renderer, _treeObjectProvider, _appController.CadDocument, _appController.CadScriptDocument) == ViewFactory.Error.CannotTargetEntitiesUnderCollapsedAssembly)
            {
                _userInputService.ShowErrorMessage("Entities under collapsed assemblies cannot be used in views or animations. If you un-collapse the assembly, you will be able to target those entities individually.", "Cannot use entities under collapsed assemblies");
                return;
            }

            var viewNamed = _appController.CadProduct.GenerateNextViewName();
            var scriptDocument = _appController.CadScriptDocument;

            var doc = _appController.CadDocument;

            // Creates the view from the current renderer state and selection under the next
            // generated name, and adds it to the script.
            var newView = _factory.CreateNewViewAndAddToRecipe(viewNamed, scriptDocument, doc, _renderer, _treeObjectProvider, new ProgressTracker(), _selection);

            IScriptOutputArgs result = null;
            string errorMessage;
            // result stays null if the background delegate does not assign it, and then no error
            // is shown.
            CoreCommand.ExecuteInBackgroundThread(progress =>
            {
                result = _appController.CadScriptDocument.RefreshPlugInActions(progress);
            }, _userInputService, out errorMessage);

            _viewSelection.ViewId = newView.ViewId;

            if (result != null && !result.Success)
            {
                _userInputService.ShowErrorMessage(result.ErrorMessage);
            }

            Update(false);

            // The last item is taken as the new view and put into rename mode. That holds when the
            // product lists the new view last, since Update orders items as the product does.
            var lastItem = _viewModel.ViewItems.LastOrDefault();

            if (lastItem != null)
            {
                _viewModel.SelectedItem = lastItem;
                _viewModel.InvokeRenameViewCommand.Execute(lastItem);
            }

            _appController.SetVariableInCommandContainer("IsProjectSaved", false);
        }

        /// <summary>
        /// Runs after the list has already changed ViewItem.ViewName. Names are compared with ==
        /// against every other item, so the match is exact and case-sensitive.
        /// </summary>
        private void onRenameClicked(object parameter)
        {
            var viewItem = (ViewItem) parameter;
            var namedView = _appController.CadScriptDocument.GetViewById(viewItem.ViewId);

            if (_viewModel.ViewItems.Any(v => !ReferenceEquals(v, viewItem) && v.ViewName == viewItem.ViewName))
            {
                _userInputService.ShowErrorMessage("Unable to change the name of '" + namedView.Name + "' to '" + viewItem.ViewName + "' because there is another view with that name.", "Duplicate View Name");
                // On a duplicate, the item's edited name is reset to the named view's stored Name.
                viewItem.ViewName = namedView.Name;
            }
            else
            {
                // PublishedName is cleared when the name is written, before View commands are
                // regenerated in the background.
                namedView.Name = viewItem.ViewName;
                namedView.PublishedName = null;

                string errorMessage;
                CoreCommand.ExecuteInBackgroundThread(progress => _appController.CadScriptDocument.RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.View, ECadCommandType.View, progress.CreateSubtracker()), _userInputService, out errorMessage);

                _appController.SetVariableInCommandContainer("IsProjectSaved", false);
            }

            _appController.SetVariableInCommandContainer("IsProjectSaved", false);
            _viewModel.CleanupContextItemsAction.Invoke();
        }

        /// <summary>
        /// Adds an empty query slot (id -1, opacity 100) to the view and regenerates the View
        /// commands.
        /// </summary>
        private void AddQueryToView(object parameter)
        {
            var viewItem = (ViewItem)parameter;

            var script = _appController.CadScriptDocument;
            var namedView = script.GetViewById(viewItem.ViewId);
            namedView.AddQuery(new ViewQueryInfo(-1, 100));
            script.RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.View, ECadCommandType.View, new ProgressTracker());
            _appController.SetVariableInCommandContainer("IsProjectSaved", false);

            // If no view-category query exists yet and the queries window is hidden, that window
            // is shown.
            if (_windowManager.IsWindowHidden("ViewQueries") && script.Queries.All(q => q.Category != QueryCategory.ViewQuery))
            {
                _windowManager.ShowWindow("ViewQueries");
            }
        }

        /// <summary>
        /// Removes by the selected query id, or -1 for an empty slot. Override colors are refreshed
        /// only when the edited view is the one currently shown.
        /// </summary>
        private void RemoveQueryFromView(object paramter)
        {
            var viewQueryItem = (ViewQueryItem)paramter;
            var script = _appController.CadScriptDocument;
            var namedView = script.GetViewById(viewQueryItem.Parent.ViewId);
            namedView.RemoveQuery(viewQueryItem.SelectedQuery?.Id ?? -1);
            script.RegenerateScriptWithoutFullRefreshErrorCheck(ECadCommandType.View, ECadCommandType.View, new ProgressTracker());
            _appController.SetVariableInCommandContainer("IsProjectSaved", false);

            if (_viewSelection.ViewId == namedView.ViewId)
            {
                _renderer.RefreshSelectedViewOverrideColors();
            }
        }

        /// <summary>
        /// Acts only when the clicked item is already the current view and the selected item is
        /// dirty. If the last selection came from the user, the view is reselected through
        /// onViewItemSelected. Otherwise the view's stored camera is reapplied to the renderer.
        /// </summary>
        private void OnViewItemSelectedByUser(ViewItem viewItem)
        {
            if (getViewSelection().ViewId != viewItem.ViewId || !_viewModel.SelectedItem.IsDirty) { return; }

            if (getViewSelection().LatestSelectionType == ViewSelection.SelectionType.User)
            {
                onViewItemSelected(viewItem);
            }
            else
            {
                var view = _appController.CadProduct.GetViewById(viewItem.ViewId);
                _renderer.SetCameraSettings(view, true);
            }
        }
    }
}
