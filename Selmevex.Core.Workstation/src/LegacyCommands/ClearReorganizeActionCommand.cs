/*
 * Undoes reorganize-related recipe actions (expand, collapse, delete and set-initial-position) on
 * the entities in the current selection. TryResolveCanExecute enables the command only when the
 * selection touches at least one such action, and it re-runs on recipe, selection and
 * CanClearActions changes. OnPreExecute snapshots the selection, may pause tree updates, and
 * records deleted named views that must keep their delete actions. OnExecute clears restructure
 * actions entity by entity, reverts actions of a selected query and undoes delete actions through
 * a script. OnPostExecute clears initial positions, resumes tree updates and reapplies the
 * snapshot selection, so the three steps share state through the instance fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    // NOTE: This is a WPF-Specific Command.
    public class ClearReorganizeActionCommand : SelectedEntityWatcher
    {
        #region Member Variables

        /// <summary>
        /// Watched for CanClearActions changes; that flag gates every true CanExecute result.
        /// </summary>
        readonly MainWindowViewModel mainWindowViewModel;
        /// <summary>
        /// Fingerprints of deleted named views flagged by VerifyCanUndeleteNamedView; rebuilt on
        /// each OnPreExecute and only ever holds true values, and DeleteIfMatches skips these views
        /// so their delete actions stay in the recipe.
        /// </summary>
        Dictionary<ICoreFingerprint, bool> namedViewFingerprintsToDeletedStates;
        /// <summary>
        /// Set only when OnPreExecute paused tree updates, so OnPostExecute resumes them exactly
        /// once and leaves them alone otherwise.
        /// </summary>
        bool paused;
        /// <summary>
        /// Selection captured before execution and reapplied in OnPostExecute, after the recipe has
        /// been modified and queries refreshed.
        /// </summary>
        List<ISelectedItem> selectedItems;

        #endregion

        #region Constructor

        public ClearReorganizeActionCommand(MainWindowViewModel mainWindowViewModel) :
            base("Reorganize", "Clear Reorganize Action")
        {
            this.mainWindowViewModel = mainWindowViewModel;
            mainWindowViewModel.PropertyChanged += MainWindowViewModel_PropertyChanged;
        }

        void MainWindowViewModel_PropertyChanged(object d, PropertyChangedEventArgs e)
        {
            // Only CanClearActions changes re-evaluate availability; other view-model properties
            // are ignored.
            if (e.PropertyName == nameof(MainWindowViewModel.CanClearActions))
            {
                TryResolveCanExecute();
            }
        }

        #endregion

        #region Public Properties

        public override string CommandName
        {
            get { return "ClearReorganizeAction"; }
        }

        public override ExecutionType PreferredExecutionMode
        {
            get { return ExecutionType.Script; }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Clears collapse and restructure actions for one entity, using the merged Expand/Collapse
        /// map built in OnExecute. For an instance whose referenced entity carries a
        /// CollapseAssemblyOccurrence restructure argument and is a map key, the matching
        /// restructure actions are cleared on that referenced entity. Then, if the entity itself is
        /// a map key and a DAG component, both CollapseAssemblyCmd and RestructureProductCmd
        /// actions are cleared on it. Entities matching neither case leave the recipe untouched.
        /// </summary>
        void ClearCollapseOnEntityIfNecessary(IDictionary<ICadEntity, ICadCommandArgs> entitiesWithCollapseAction, ICadEntity entity,
                                              ProgressTracker progressTracker)
        {
            var occurrence = entity as ICadInstance;
            // A null entity returns before any progress status is reported.
            if (entity == null)
            {
                return;
            }
            progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture,
                                                    "Clearing action '{0}' on entity '{1}'...",
                                                    "Reorganize", entity.Name));
            if ((occurrence != null) && (recipe.EntityHasRestructureArg(occurrence.ReferencedEntity, ERestructureAction.CollapseAssemblyOccurrence, CadProduct)))
            {
                if (entitiesWithCollapseAction.ContainsKey(occurrence.ReferencedEntity) &&
                    (occurrence.ReferencedEntity != null))
                {
                    new CadRefreshController().ClearMatchingRestructureActionsOnEntity(occurrence.ReferencedEntity,
                                                                                       ERestructureAction.CollapseAssemblyOccurrence,
                                                                                       CadProduct,
                                                                                       recipe);
                }
            }
            // An instance can hit both branches, since its referenced entity and the instance
            // itself are checked independently.
            if (entitiesWithCollapseAction.ContainsKey(entity))
            {
                var dagComponent = entity as ICadDagBase;

                if (dagComponent != null)
                {
                    new CadRefreshController().ClearActionOnEntity("CollapseAssemblyCmd", dagComponent, recipe);
                    new CadRefreshController().ClearActionOnEntity("RestructureProductCmd", dagComponent, recipe);
                }
            }
        }

        /// <summary>
        /// Snapshots the selection, decides whether to pause tree updates, and vets each deleted
        /// named view. It always returns true, so a view that cannot be undeleted does not cancel
        /// the command; it only keeps that view's delete actions.
        /// </summary>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            selectedItems = CurrentSelection.GetCurrentSelection();
            var selection = CurrentSelection;
            // Example: 11 selected component occurrences pause updates; 10 pause them only if an
            // assembly occurrence is also selected.
            if (selection.ComponentOccurrenceCount > 10 || selection.IsAnyAssemblyOccurrenceSelected)
            {
                treeObjectProvider.PauseTreeUpdates();
                paused = true;
            }
            namedViewFingerprintsToDeletedStates = new Dictionary<ICoreFingerprint, bool>();
            foreach (INamedView namedView in selection.GetViews())
            {
                if (namedView.IsDeleted)
                {
                    // True means some collapsed assembly is only partly visible in the view, and
                    // the error has already been shown to the user.
                    bool shouldClearActions = VerifyCanUndeleteNamedView(namedView, userInputService);
                    if (shouldClearActions)
                    {
                        namedViewFingerprintsToDeletedStates[namedView.Fingerprint] = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Clears initial positions with its own tracker, resumes paused tree updates, reselects
        /// the snapshot and reports success to the input service unconditionally.
        /// </summary>
        protected override void OnPostExecute(IUserInputService userInputService)
        {
            ClearSInitialPosition(new ProgressTracker());
            if (paused)
            {
                treeObjectProvider.ResumeTreeUpdates();
                paused = false;
            }
            CurrentSelection.MakeCurrentSelection(selectedItems.ToArray());
            userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, true);
        }

        protected override void OnRecipeModified()
        {
            TryResolveCanExecute();
        }

        protected override void OnSelectionChanged()
        {
            TryResolveCanExecute();
        }

        /// <summary>
        /// Sets CanExecute from a chain of checks that stops at the first hit. First comes a
        /// selected query holding Delete or Collapse actions. Then come Expand actions (if a
        /// RestructureProductCmd exists), Collapse actions (CollapseAssemblyCmd), Delete actions
        /// (DeleteCmd) and SetInitialPosition actions (SetInitialPositionCmd), each matched against
        /// the selected entities. Without a recipe, a product or CanClearActions, the result is
        /// false.
        /// </summary>
        void TryResolveCanExecute()
        {
            var cadProduct = CadProduct;
            if (recipe != null && cadProduct != null && mainWindowViewModel.CanClearActions)
            {
                var currentSelection = CurrentSelection;
                var queryArgs = currentSelection.SelectedRecipeQuery;
                bool canExecute = (queryArgs != null &&
                                   ((queryArgs.HasAction(ECadCommandType.Delete)) ||
                                   (queryArgs.HasAction(ECadCommandType.Collapse))));
                IDictionary<ICadEntity, ICadCommandArgs> entitiesWithCollapseAction;
                // The variable is reused for the Expand, Collapse and SetInitialPosition maps. An
                // occurrence matches when its Instance is non-null and a key, or when its
                // DagComponent is a key, because && binds tighter than ||.
                if (!canExecute && recipe.FindFirstCommandWithName("RestructureProductCmd") != null)
                {
                    entitiesWithCollapseAction = recipe.GetAllEntitiesWithActions(ECadCommandType.Expand, cadProduct);
                    if (entitiesWithCollapseAction.Count > 0 &&
                        currentSelection.GetComponentOccurrences().Any(
                            d =>
                                ((d.Instance != null) &&
                                 (entitiesWithCollapseAction.ContainsKey(d.Instance)) ||
                                 (entitiesWithCollapseAction.ContainsKey(d.DagComponent)))))
                    {
                        canExecute = true;
                    }
                }

                if (!canExecute && recipe.FindFirstCommandWithName("CollapseAssemblyCmd") != null)
                {
                    entitiesWithCollapseAction = recipe.GetAllEntitiesWithActions(ECadCommandType.Collapse, cadProduct);
                    if (entitiesWithCollapseAction.Count > 0 &&
                        currentSelection.GetComponentOccurrences().Any(
                            d =>
                                ((d.Instance != null) &&
                                 (entitiesWithCollapseAction.ContainsKey(d.Instance)) ||
                                 (entitiesWithCollapseAction.ContainsKey(d.DagComponent)))))
                    {
                        canExecute = true;
                    }
                }
                
                if (!canExecute && recipe.FindFirstCommandWithName("DeleteCmd") != null)
                {
                    var entitiesWithDeleteAction = recipe.GetAllEntitiesWithActions(ECadCommandType.Delete, cadProduct);
                    // Delete is the only action also matched against selected GDT, supplemental
                    // geometry and named views.
                    if (entitiesWithDeleteAction.Count > 0 &&
                       (currentSelection.GetComponentOccurrences().Any(
                            d =>
                                ((d.Instance != null) && (entitiesWithDeleteAction.ContainsKey(d.Instance)) || (entitiesWithDeleteAction.ContainsKey(d.DagComponent)))) ||
                        currentSelection.GetGdtOccurrences().Any(d => entitiesWithDeleteAction.ContainsKey(d.Gdt)) ||
                        currentSelection.GetSupplementalGeometryOccurrences().Any(d => entitiesWithDeleteAction.ContainsKey(d.SupplementalGeometry)) ||
                        currentSelection.GetViews().Any(entitiesWithDeleteAction.ContainsKey)))
                    {
                        canExecute = true;
                    }
                }

                // Initial positions are matched only through Instance, as in
                // ClearSInitialPosition.
                if (!canExecute && recipe.FindFirstCommandWithName("SetInitialPositionCmd") != null)
                {
                    entitiesWithCollapseAction = recipe.GetAllEntitiesWithActions(ECadCommandType.SetInitialPosition, cadProduct);
                    if (entitiesWithCollapseAction.Count > 0 &&
                        currentSelection.GetComponentOccurrences().Any(
                            d =>
                                ((d.Instance != null) &&
                                 (entitiesWithCollapseAction.ContainsKey(d.Instance)))))
                    {
                        canExecute = true;
                    }
                }
                CanExecute = canExecute;
            }
            else
            {
                CanExecute = false;
            }
        }

        /// <summary>
        /// Works on list copies of the selection taken up front. Restructure actions are cleared
        /// per entity first, then collapse actions of a selected query, then delete actions, then
        /// queries are refreshed and the project is marked unsaved.
        /// </summary>
        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            var selection = CurrentSelection;
            var instances = new List<ICadInstance>(selection.GetInstances());
            var componentOccurrences = new List<ICadComponentOccurrence>(selection.GetComponentOccurrences());
            var gdtAnnotations = new List<ICadGdtAnnotation>(selection.GetGdt());
            var supplementalGeometries = new List<ICadSupplementalGeometry>(selection.GetSupplementalGeometry());
            var namedViews = new List<INamedView>(selection.GetViews());
            var cadProduct = CadProduct;
            // Expand and Collapse entries are merged into one map. An entity that has both is
            // kept once.
            var entitiesWithRestructureArg = recipe.GetAllEntitiesWithActions(ECadCommandType.Expand, cadProduct);
            foreach (var commandArg in recipe.GetAllEntitiesWithActions(ECadCommandType.Collapse, cadProduct))
            {
                entitiesWithRestructureArg[commandArg.Key] = commandArg.Value;
            }
            foreach (var instance in instances)
            {
                // A null entry is handled as the product's root assembly.
                if (instance == null)
                {
                    ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, cadProduct.RootAssembly, progressTracker);
                }
                else
                {
                    ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, instance, progressTracker);
                }
            }

            foreach (var componentOccurrence in componentOccurrences)
            {
                ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, componentOccurrence, progressTracker);
            }

            foreach (var gdtAnnotation in gdtAnnotations)
            {
                ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, gdtAnnotation, progressTracker);
            }

            foreach (var supplementalGeometry in supplementalGeometries)
            {
                ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, supplementalGeometry, progressTracker);
            }

            foreach (var namedView in namedViews)
            {
                ClearCollapseOnEntityIfNecessary(entitiesWithRestructureArg, namedView, progressTracker);
            }

            var queryArgs = selection.SelectedRecipeQuery;
            // Only Collapse is reverted here; a selected query's Delete actions are reverted later
            // in ReturnFalseWhenQueryDependsOnDelete.
            if (queryArgs != null && queryArgs.HasAction(ECadCommandType.Collapse))
            {
                progressTracker.SetStatus("Undoing collapse from the selected query...");
                recipe.RevertContainedQueryActions(queryArgs.ActionId,
                                                   cadProduct,
                                                   ECadCommandType.Collapse,
                                                   progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            ReturnFalseWhenQueryDependsOnDelete(progressTracker);
            // Queries are refreshed after all clearing so they are built from the final recipe.
            recipe.RefreshQueries(cadProduct, progressTracker.CreateSubtracker(), true);
            IsProjectSaved = false;
        }

        /// <summary>
        /// Removes the selection's Delete command args from the recipe and runs them in undo mode
        /// as one script. It then reverts the Delete actions contained in a selected query.
        /// </summary>
        void ReturnFalseWhenQueryDependsOnDelete(ProgressTracker progressTracker)
        {
            var selection = CurrentSelection;
            // Two progress steps when a query is selected (script plus revert), one otherwise.
            progressTracker.Init(selection.IsAnyQuerySelected ? 2 : 1);
            progressTracker.SetStatus("Preparing to clear delete actions...");

            var allCommandsForDelete = GetAllCommandsForDelete(cadProduct: CadProduct, selection: selection);

            progressTracker.SetStatus("Clearing delete actions...");
            ExecuteScript(allCommandsForDelete, progressTracker.CreateSubtracker());
            progressTracker.FinishedItem();

            if (selection.SelectedRecipeQuery != null)
            {
                progressTracker.SetStatus("Undoing deletes from the selected query...");
                recipe.RevertContainedQueryActions(selection.SelectedRecipeQuery.ActionId,
                                                   product: CadProduct,
                                                   actionType: ECadCommandType.Delete,
                                                   progressTracker: progressTracker.CreateSubtracker());
                progressTracker.FinishedItem();
            }

            IsProjectSaved = false;
        }

        /// <summary>
        /// Collects the instances of selected component occurrences that carry a SetInitialPosition
        /// action and clears their positions in one recipe call; it returns early when the recipe
        /// has none. Map keys are cast to ICadInstance. Example: three instances with positions set
        /// and one of them selected, so only that one is cleared and the project is marked unsaved.
        /// </summary>
        void ClearSInitialPosition(ProgressTracker progressTracker)
        {
            IDictionary<ICadEntity, ICadCommandArgs> initialPositionArgs = recipe.GetAllEntitiesWithActions(ECadCommandType.SetInitialPosition, CadProduct);
            if (initialPositionArgs.Count == 0) return;

            progressTracker.SetStatus("Clearing Set Initial Position actions...");

            ICadComponentOccurrence[] currentSelection = CurrentSelection.GetComponentOccurrences().ToArray();
            List<ICadInstance> instancesWithInitialPositionSet = new List<ICadInstance>();
            foreach (KeyValuePair<ICadEntity, ICadCommandArgs> lookup in initialPositionArgs)
            {
                ICadInstance targetInstance = (ICadInstance)lookup.Key;
                if (currentSelection.Any(d => d.Instance == targetInstance))
                {
                    instancesWithInitialPositionSet.Add(targetInstance);
                    IsProjectSaved = false;
                }
            }

            recipe.ClearInitialPositions(instancesWithInitialPositionSet, CadProduct);
        }

        /// <summary>
        /// Builds a script wired to the recipe's event broker, switches each argument to Undo mode
        /// and adds it without matching against existing args, then executes the script against the
        /// recipe.
        /// </summary>
        void ExecuteScript(IEnumerable<ICommandArgs> commandArgs, ProgressTracker progressTracker)
        {
            CadScriptDocument script = new CadScriptDocument
            {
                EventBroker = recipe.EventBroker
            };
            foreach (ICadCommandArgs commandArg in commandArgs)
            {
                commandArg.ExecuteMode = EExecuteType.Undo;
                script.AddCommandArgWithoutCheckingForMatchingCommandArg(commandArg);
            }
            script.ExecuteScript(progressTracker, recipe);
        }

        /// <summary>
        /// Gathers Delete command args for selected instances (a null entry means the root
        /// assembly), GDT annotations, supplemental geometry and named views.
        /// </summary>
        IEnumerable<ICommandArgs> GetAllCommandsForDelete(ICadProduct cadProduct, IRichSelection selection)
        {
            var allCommandsForDelete = new List<ICommandArgs>();
            var instances = new List<ICadInstance>(selection.GetInstances());
            var allOtherDeletableEntities = new List<ICadEntity>(selection.GetGdt());
            allOtherDeletableEntities.AddRange(selection.GetSupplementalGeometry());
            allOtherDeletableEntities.AddRange(selection.GetViews());

            foreach (var instance in instances)
            {
                if (instance == null)
                {
                    DeleteIfMatches(allCommandsForDelete, cadProduct.RootAssembly, cadProduct);
                }
                else
                {
                    DeleteIfMatches(allCommandsForDelete, instance, cadProduct);
                }
            }

            foreach (var entity in allOtherDeletableEntities)
            {
                DeleteIfMatches(allCommandsForDelete, entity, cadProduct);
            }
            return allCommandsForDelete;
        }

        /// <summary>
        /// Moves each Delete arg for the entity out of the recipe and into the collection. Named
        /// views flagged in OnPreExecute are skipped, so their deletes are kept.
        /// </summary>
        void DeleteIfMatches(ICollection<ICommandArgs> allCommandsForDelete, ICadEntity entity, ICadProduct cadProduct)
        {
            if (entity is INamedView && namedViewFingerprintsToDeletedStates.ContainsKey(entity.Fingerprint) &&
                namedViewFingerprintsToDeletedStates[entity.Fingerprint])
            {
                return;
            }
            foreach (IFingerprintBasedArgs commandArg in
                recipe.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Delete, entity, cadProduct))
            {
                recipe.RemoveCommandArg(commandArg);
                allCommandsForDelete.Add(commandArg);
            }
        }

        /// <summary>
        /// Returns true when any collapsed assembly has an occurrence whose subtree is only partly
        /// visible in the view, after showing an error that lists those assemblies. Otherwise it
        /// returns false.
        /// </summary>
        bool VerifyCanUndeleteNamedView(INamedView namedView, IUserInputService userInputService)
        {
            var occurrences = new Dictionary<int, ICadOccurrence[]>();
            var visibleOccurrencesMap = new EvaluatedNamedView(namedView, CadDocument, occurrences).GetAllVisibleOccurrences().ToDictionary(d => d, d => d);
            var collapsedAssemblyFingerprintsInView = new List<ICadAssembly>();
            foreach (ICadAssembly collapsedAssembly in CadProduct.CollapsedAssemblies)
            {
                foreach (ICadAssemblyOccurrence occurrence in collapsedAssembly.Occurrences)
                {
                    int visibleChildren = 0;
                    int numChildren = 0;
                    foreach (ICadComponentOccurrence childOccurrence in occurrence.GetSubtreeComponentOccurrences())
                    {
                        ++numChildren;
                        if (visibleOccurrencesMap.ContainsKey(childOccurrence))
                        {
                            ++visibleChildren;
                        }
                    }
                    // Fully hidden and fully visible subtrees pass. Example: 4 children with 2
                    // visible is partial, so the assembly is listed; 0 or 4 visible are skipped.
                    if (visibleChildren == 0 || visibleChildren == numChildren)
                    {
                        continue;
                    }
                    collapsedAssemblyFingerprintsInView.Add(collapsedAssembly);
                    // One partial occurrence is enough, and the break lists each assembly once.
                    break;
                }
            }
            if (collapsedAssemblyFingerprintsInView.Count > 0)
            {
                string message =
                    "Core cannot safely undelete the view '" + namedView.PublishedName +
                    "' until the following assemblies are uncollapsed:\r\n\r\n";
                foreach (ICadAssembly cadAssembly in collapsedAssemblyFingerprintsInView)
                {
                    message += cadAssembly.PublishedName + "\r\n";
                }
                userInputService.ShowErrorMessage(message, "Cannot delete view because targeted assemblies are collapsed");
                return true;
            }
            return false;
        }
        #endregion
    }
}
