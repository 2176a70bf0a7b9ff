/*
 * Decides whether the command can run, then deletes, hides or restores the selected entities, or
 * updates a selected recipe query, and can record or clear initial positions for top-level
 * components. Every parameter setter, selection change and subscribed event ends in
 * UpdateExecutionState, which sets CanExecute from the reorganize, delete and initial-position
 * checks. A run goes through OnPreExecute, then OnExecute, then OnPostExecute. OnPreExecute may
 * pause tree updates and set pauseTreeUpdates, and OnPostExecute reads that flag to resume them.
 * OnPostExecute also applies or clears initial positions and resets targetLocation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.DataObjects;

namespace Selmevex.Core.Workstation.LegacyCommands
{
    /// <summary>
    /// This handles deleting individual instances and their children by reorganizing the selection tree (or any other commands that reorganize the selection tree)
    /// </summary>
    public class ApplyReorganizeActionCommand : Reorganizer
    {
        /// <summary>
        /// OnExecute opens a fast-clear bracket on this controller around the per-entity work, and
        /// FingerprintOperation sends its delete changes through the same controller.
        /// </summary>
        private readonly ICadRefreshController regenController = new CadRefreshController();

        /// <summary>
        /// Its CanEdit value gates execution: UpdateExecutionState disables the command while
        /// CanEdit is false.
        /// </summary>
        private readonly ReorganizeToolViewModel viewModel;

        /// <summary>
        /// OnPreExecute sets this only when it paused tree updates itself, so OnPostExecute resumes
        /// only that pause and then clears the flag.
        /// </summary>
        private bool pauseTreeUpdates;
        /// <summary>
        /// When this is null, CanExecuteDelete returns false and OnExecute returns right after the
        /// base call.
        /// </summary>
        private DeleteSettings deleteSettings;
        /// <summary>
        /// A null value means no initial-position work. True records the current rendered
        /// placement, and false clears any recorded initial position.
        /// </summary>
        private bool? setInitialPositions;
        /// <summary>
        /// GetSavedPlacement reads placements and coordinate systems from this renderer.
        /// </summary>
        private ICoreRenderer renderer;

        /// <summary>
        /// The name used by menus bound to this command.
        /// </summary>
        public override string CommandName => "ApplyReorganizeAction";

        public ApplyReorganizeActionCommand(ReorganizeToolViewModel viewModel) : base("Delete", "Delete the selected instance")
        {
            this.viewModel = viewModel;
            // A change to CanEdit re-evaluates CanExecute through the PropertyChanged handler
            // below.
            viewModel.PropertyChanged += PropertyChanged;
        }

        private void PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other view-model property changes are ignored.
            if (e.PropertyName == nameof(ReorganizeToolViewModel.CanEdit))
                UpdateExecutionState();
        }

        /// <summary>
        /// Reorganize style parameter.  This cannot be passed as a command parameter.
        /// </summary>
        [CoreCommandParameter("InspectorReorganizeSettings", "InspectorReorganizeSettings")]
        public IReorganizeSettings UIReorganizeSettings
        {
            set
            {
                // The handler is detached from the old settings object before replacing it, so an
                // old object stops triggering updates. The object must implement
                // INotifyPropertyChanged, or the cast throws.
                if (uiReorganizeSettings != null)
                    ((INotifyPropertyChanged)uiReorganizeSettings).PropertyChanged -= UIReorganizeSettings_PropertyChanged;

                uiReorganizeSettings = value;

                if (uiReorganizeSettings != null)
                    ((INotifyPropertyChanged)uiReorganizeSettings).PropertyChanged += UIReorganizeSettings_PropertyChanged;

                UpdateExecutionState();
            }
        }

        [CoreCommandParameter("TargetLocation", "TargetLocation")]
        public int TargetLocation
        {
            get { return targetLocation; }
            // OnPostExecute resets the backing field to -1 after each run, so a new value must be
            // supplied for each execution.
            set { targetLocation = value; UpdateExecutionState(); }
        }

        [CoreCommandParameter("UIDeleteSettings", "DeleteSettings")]
        public DeleteSettings Settings
        {
            set
            {
                // The setter detaches from the previous settings first, in the same way as the
                // reorganize settings.
                if (deleteSettings != null)
                    deleteSettings.PropertyChanged -= DeleteSettings_PropertyChanged;

                deleteSettings = value;

                if (deleteSettings != null)
                    deleteSettings.PropertyChanged += DeleteSettings_PropertyChanged;

                UpdateExecutionState();
            }
        }

        [CoreCommandParameter("SetInitialPosition", "SetInitialPosition")]
        public bool? SetInitialPositionParameter
        {
            set
            {
                setInitialPositions = value;
                // CanExecute is re-evaluated only when a value is supplied. Setting null keeps the
                // last computed CanExecute until another trigger fires.
                if (setInitialPositions.HasValue)
                    UpdateExecutionState();
            }
        }

        [CoreCommandParameter("RenderView", "RenderView")]
        public ICoreRenderer RenderViewParameter
        {
            set
            {
                // Both renderer events share one handler. Detaching from the old renderer first
                // stops a replaced renderer from re-evaluating this command.
                if (renderer != null)
                {
                    renderer.PlacementDirty -= Renderer_PlacementDirty;
                    renderer.ViewChanged -= Renderer_PlacementDirty;
                }
                renderer = value;
                if (renderer != null)
                {
                    renderer.PlacementDirty += Renderer_PlacementDirty;
                    renderer.ViewChanged += Renderer_PlacementDirty;
                }
            }
        }

        private void Renderer_PlacementDirty(object sender, EventArgs e)
        {
            // Placement changes matter only while an initial-position action is pending, because
            // only CanExecuteSetInitialPosition compares against rendered placements.
            if (setInitialPositions.HasValue)
                UpdateExecutionState();
        }

        private void DeleteSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateExecutionState();
        }

        protected override IRichSelection ReorganizeSelection => CurrentSelection;

        /// <summary>
        /// Updates the execution state of this command.
        /// </summary>
        private void UpdateExecutionState()
        {
            // The selection is read once, so every check below works on the same selection.
            var selection = CurrentSelection;
            // Any missing recipe, tree provider, selection or product disables the command. A view
            // model that cannot edit also disables it.
            if (recipe == null || treeObjectProvider == null || selection == null || CadProduct == null || !viewModel.CanEdit)
            {
                CanExecute = false;
                return;
            }

            var queryCmdArgs = selection.SelectedRecipeQuery;
            // When a query is selected and whether it has an Add action differs from
            // CollapseAssembly, running would change the query, so the command is enabled at once.
            // For example, a query with an Add action while CollapseAssembly is false gives true
            // != false, so CanExecute is true.
            if (queryCmdArgs != null && queryCmdArgs.HasAction(ECadCommandType.Add) != uiReorganizeSettings.CollapseAssembly)
            {
                CanExecute = true;
                return;
            }
            // The checks short-circuit in this order, so the delete check and the initial-position
            // check run only when the earlier ones report nothing to do.
            CanExecute = EvaluateIfReorganizeCanExecute(selection) || CanExecuteDelete(selection) || CanExecuteSetInitialPosition(selection);
        }

        protected override void OnSelectionChanged()
        {
            UpdateExecutionState();
        }

        private void UIReorganizeSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateExecutionState();
        }

        private bool CanExecuteDelete(IRichSelection selection)
        {
            if (deleteSettings == null)
                return false;
            // When nothing of a deletable kind is selected, including a query, there is nothing to
            // delete.
            if (!selection.IsAnyComponentOccurrenceSelected && !selection.IsAnyGdtOccurrenceSelected && !selection.IsAnySupplementalGeometryOccurrenceSelected && !selection.IsAnyViewOccurrenceSelected &&
                !selection.IsAnyOverlayTextBoxOccurrenceSelected && !selection.IsAnyQuerySelected)
                return false;

            //the following is added optimization around query selections
            var combinedQueryArgs = selection.SelectedRecipeQuery;
            if (combinedQueryArgs != null)
            {
                // These are shortcuts for a selected query. Hiding a query that has no Delete
                // action is a change, and so is showing a query that has one. Any other case falls
                // through to the per-entity scan.
                if (!combinedQueryArgs.HasAction(ECadCommandType.Delete) && deleteSettings.DeleteAction == EPartDeletionMode.Hidden)
                    return true;

                if (combinedQueryArgs.HasAction(ECadCommandType.Delete) && deleteSettings.DeleteAction == EPartDeletionMode.VisibleOnly)
                    return true;
            }

            EPartDeletionMode deleteValuesFromCommandArgs = default(EPartDeletionMode);
            //all objects are iterated over until one of the following cases are matched, and then the method returns early
            foreach (var instance in selection.GetInstances())
            {
                // A null entry is treated as the product root, matching OnExecute, which deletes
                // CadProduct.RootAssembly for it. Its current mode is read from the recipe with a
                // null entity and compared with the requested mode.
                if (instance != null)
                {
                    if (DeleteHasChanges(instance, instance.IsDeleted))
                        return true;
                }
                else
                {
                    recipe.GetDeleteValuesFromCommandArgs(CadProduct, null, out deleteValuesFromCommandArgs);
                    if (deleteSettings.DeleteAction != deleteValuesFromCommandArgs) return true;
                }
            }
            // Each Any call stops at the first entity whose delete state would change.
            if (selection.GetGdt().Any(HasGdtDeleteChanges)) return true;
            if (selection.GetSupplementalGeometry().Any(HasSgDeleteChanges)) return true;
            if (selection.GetViews().Any(HasViewsDeleteChanges)) return true;
            if (selection.GetOverlayTextBoxes().Any(HasOverlayTextBoxChanges)) return true;
            return false;
        }

        private bool CanExecuteSetInitialPosition(IRichSelection selection)
        {
            if (!setInitialPositions.HasValue)
                return false;
            var root = CadProduct.RootOccurrence;
            // Only components whose parent is the root occurrence take part, so nested components
            // never count.
            var componentsInAssembly = selection.GetComponentOccurrences().Where(o => o.Parent == root).ToArray();
            if (componentsInAssembly.Length == 0)
                return false;

            // This map gives each instance its recorded SetInitialPosition command arg.
            var entityActions = recipe.GetAllEntitiesWithActions(ECadCommandType.SetInitialPosition, CadProduct);
            foreach (var component in componentsInAssembly)
            {
                // When the instance has no entry, commandArg stays null.
                entityActions.TryGetValue(component.Instance, out var commandArg);
                if (setInitialPositions.Value)
                {
                    var persistent = component.Instance.Transform;
                    var currentTransform = GetSavedPlacement(component.Id);
                    // The proposed transform is the instance's persistent transform multiplied by
                    // its current rendered placement. It counts as a change when no arg is
                    // recorded or the recorded transform differs. When clearing, any recorded arg
                    // means there is something to remove.
                    var proposedTransform = persistent.Multiply(currentTransform);
                    if (commandArg == null || !((ISetInitialPositionCmdArgs)commandArg).Transform.Equals(proposedTransform))
                        return true;
                }
                else if (commandArg != null)
                    return true;
            }

            return false;
        }

        private Matrix4x4 GetSavedPlacement(int entityId)
        {
            var entities = new List<int> { entityId };
            // The renderer is queried with a one-element list and index 0 is taken. The result is
            // the placement multiplied by the coordinate system.
            var placement = renderer.GetPlacements(entities)[0];
            var coordSystem = renderer.GetCoordinateSystems(entities)[0];
            return placement.Multiply(coordSystem);
        }

        /// <summary>
        /// Parameter is an instance or an occurrence and the IsDeleted flag from that instance or occurrence, which can be different from the args
        /// </summary>
        private bool DeleteHasChanges(ICadEntity entity, bool isDeletedFromMO)
        {
            // An entity that is deleted and has its own delete arg changes only when VisibleOnly
            // is requested. A deleted entity without its own arg changes only when Hidden is
            // requested, which would add one. A visible entity changes under any mode except
            // VisibleOnly. For example, a visible entity with VisibleOnly returns false.
            if (isDeletedFromMO)
            {
                if (recipe.GetDeleteCommandArgsForEntity(entity, CadProduct) != null)
                {
                    if (deleteSettings.DeleteAction == EPartDeletionMode.VisibleOnly)
                        return true;
                }
                else
                {
                    if (deleteSettings.DeleteAction == EPartDeletionMode.Hidden)
                        return true;
                }
            }
            else
            {
                if (deleteSettings.DeleteAction != EPartDeletionMode.VisibleOnly)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// On pre execute check the parameters to see if we should make some changes before running this command.
        /// </summary>
        protected override bool OnPreExecute(IUserInputService userInputService, object commandParameter = null)
        {
            if (!base.OnPreExecute(userInputService, commandParameter))
                return false;

            var selection = CurrentSelection;
            // Updates pause when more than 10 component occurrences are selected, so 11 pauses and
            // 10 does not, or when any assembly occurrence is selected.
            if (selection.ComponentOccurrenceCount > 10 || selection.IsAnyAssemblyOccurrenceSelected)
            {
                //pause updates when running complex reorganizations on a large number of instances.
                treeObjectProvider.PauseTreeUpdates();
                pauseTreeUpdates = true;
            }
            return true;
        }

        /// <summary>
        /// The reorganize pre execute options will set on post execute to reverse the operation.
        /// </summary>
        protected override void OnPostExecute(IUserInputService userInputService)
        {
            // Initial positions are applied before paused updates resume, and before base
            // post-execute runs.
            DoPostExecuteSetInitialPositions();

            if (pauseTreeUpdates)
            {
                //resume updates that we paused pre execute.
                treeObjectProvider.ResumeTreeUpdates();
                pauseTreeUpdates = false;
            }
            base.OnPostExecute(userInputService);

            targetLocation = -1;
        }

        private void DoPostExecuteSetInitialPositions()
        {
            if (!setInitialPositions.HasValue)
                return;

            var root = CadProduct.RootOccurrence;
            // The same filter as CanExecuteSetInitialPosition applies here: only direct children
            // of the root occurrence are used.
            var componentsInAssembly = CurrentSelection.GetComponentOccurrences().Where(o => o.Parent == root);
            var instanceToPositionMap = new Dictionary<ICadInstance, Matrix4x4>();
            foreach (var component in componentsInAssembly)
            {
                // When clearing, the map's values are placeholders, because ClearInitialPositions
                // receives only the keys.
                if (setInitialPositions.Value)
                    instanceToPositionMap[component.Instance] = GetSavedPlacement(component.Id);
                else
                    instanceToPositionMap[component.Instance] = null;
            }

            if (setInitialPositions.Value)
                recipe.SetInitialPositions(instanceToPositionMap, CadProduct);
            else
                recipe.ClearInitialPositions(instanceToPositionMap.Keys, CadProduct);
        }

        protected override void OnExecute(ProgressTracker progressTracker, object commandParameter)
        {
            // The base execution always runs first. The delete work below runs only when delete
            // settings are present.
            base.OnExecute(progressTracker, commandParameter);

            if (deleteSettings == null)
                return;

            // These updates are paused for the whole delete or query update and resumed at the end
            // of this method.
            treeObjectProvider.PauseTreeUpdates();

            var selection = CurrentSelection;
            var queryCmdArgs = selection.SelectedRecipeQuery;
            if (queryCmdArgs == null) // no query selected
            {
                var usingFastClear = false;
                var refreshQueries = false;
                // One progress item covers EndFastClearAction, and a second is added when queries
                // need refreshing. For example, if a fast clear was used and some query has
                // AddQuery, Init(2) is called.
                var regenNeeded = 1;
                try
                {
                    // The matching EndFastClearAction sits in finally, so the bracket closes even
                    // when a deletion throws.
                    regenController.BeginFastClearAction(recipe);
                    progressTracker.SetStatus("Removing Instances");
                    var instances = selection.GetInstances();
                    foreach (var instance in instances)
                    {
                        // An instance whose action is an IAddCharmCmdArgs is removed by
                        // fast-clearing the args of its referenced entity, and then the occurrence
                        // tree is rebuilt. All other instances go through DeleteEntity, with null
                        // standing for the root assembly.
                        if (instance != null && recipe.GetCommandArgByActionId(instance.ActionId) is IAddCharmCmdArgs args)
                        {
                            FastClearDeleteRelatedCommandArgs(instance.ReferencedEntity, regenController);
                            usingFastClear = true;
                            CadProduct.RebuildOccurrenceTree();
                        }
                        else
                            DeleteEntity(instance ?? (ICadEntity)CadProduct.RootAssembly, deleteSettings);
                    }

                    progressTracker.SetStatus("Removing GD&T");
                    foreach (var gdt in selection.GetGdt())
                    {
                        // 3D annotations are fast-cleared, and all other GD&T gets a delete
                        // action.
                        if (gdt.IsAnnotation3D)
                        {
                            usingFastClear = true;
                            FastClearDeleteRelatedCommandArgs(gdt, regenController);
                        }
                        else
                            DeleteEntity(gdt, deleteSettings);
                    }

                    progressTracker.SetStatus("Removing 2D overlay annotations");
                    foreach (var overlay in selection.GetOverlayTextBoxes())
                    {
                        // Overlay text boxes are always fast-cleared.
                        usingFastClear = true;
                        FastClearDeleteRelatedCommandArgs(overlay, regenController);
                    }

                    progressTracker.SetStatus("Removing supplemental geometry");
                    foreach (var sg in selection.GetSupplementalGeometry())
                    {
                        // Supplemental geometry, like imported views below, always goes through
                        // DeleteEntity.
                        DeleteEntity(sg, deleteSettings);
                    }

                    progressTracker.SetStatus("Removing imported views");
                    foreach (var view in selection.GetViews())
                    {
                        DeleteEntity(view, deleteSettings);
                    }

                    progressTracker.SetStatus(string.Format(CultureInfo.CurrentCulture, "Completing {0} operation...", DisplayText));

                    // Queries are refreshed only after a fast clear, and only if some query has an
                    // AddQuery action.
                    refreshQueries = usingFastClear && recipe.Queries.Any(q => q.HasAction(ECadCommandType.AddQuery));
                    regenNeeded = refreshQueries ? regenNeeded + 1 : regenNeeded;
                    progressTracker.Init(regenNeeded);
                }
                finally
                {
                    // The end of the fast-clear bracket reports into a subtracker and counts as
                    // the first progress item.
                    regenController.EndFastClearAction(recipe, progressTracker.CreateSubtracker());
                    progressTracker.FinishedItem();
                }

                if (refreshQueries)
                {
                    // The query refresh is the second progress item counted by Init.
                    recipe.RefreshQueries(CadProduct, progressTracker.CreateSubtracker(), true);
                    progressTracker.FinishedItem();
                }
            }
            else
            {
                progressTracker.SetStatus("Updating Selected Query");
                // Hidden adds a Hidden delete action to the query unless it already has a Delete
                // action. VisibleOnly reverts the Delete actions the query contains. Any other
                // mode only sets the status.
                if (deleteSettings.DeleteAction == EPartDeletionMode.Hidden)
                {
                    if (!queryCmdArgs.HasAction(ECadCommandType.Delete))
                        recipe.ApplyOrUpdateActionsOnQuery(queryCmdArgs, CadProduct, progressTracker, new DeleteCmdArgs("DeleteCmd")
                        {
                            DeleteAction = EPartDeletionMode.Hidden
                        });
                }
                else if (deleteSettings.DeleteAction == EPartDeletionMode.VisibleOnly)
                {
                    recipe.RevertContainedQueryActions(queryCmdArgs.ActionId, CadProduct, ECadCommandType.Delete, progressTracker);
                }
            }

            treeObjectProvider.ResumeTreeUpdates();
        }

        private void FastClearDeleteRelatedCommandArgs(ICadEntity entity, ICadRefreshController controller)
        {
            // Args are searched as Graphic, then ImportedView, then Annotation, stopping at the
            // first kind with results. Only the first arg found is fast-cleared, and nothing
            // happens when all three are empty.
            var cmdArgs = recipe.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Graphic, entity, CadProduct);
            if (cmdArgs.Count == 0)
                cmdArgs = recipe.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.ImportedView, entity, CadProduct);
            if (cmdArgs.Count == 0)
                cmdArgs = recipe.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.Annotation, entity, CadProduct);
            if (cmdArgs.Count > 0)
                controller.FastClearAction(recipe, cmdArgs.First());
        }

        public void DeleteEntity(ICadEntity entity, DeleteSettings settings)
        {
            // A null entity is ignored. Any other entity marks the project unsaved, even when
            // VisibleOnly finds nothing to clear.
            if (entity == null)
                return;

            FingerprintOperation(entity, settings);

            IsProjectSaved = false;
        }

        private void FingerprintOperation(ICadEntity entity, DeleteSettings settings)
        {
            IDeleteCmdArgs commandArg;
            // VisibleOnly restores an entity by fast-clearing its existing delete arg. An entity
            // without one is left unchanged.
            if (settings.DeleteAction == EPartDeletionMode.VisibleOnly)
            {
                commandArg = recipe.GetDeleteCommandArgsForEntity(entity, CadProduct);
                if (commandArg != null)
                {
                    regenController.FastClearAction(recipe, commandArg);
                    return;
                }
                return;
            }

            // The new arg carries the requested mode and the entity's fingerprint.
            commandArg = new DeleteCmdArgs("DeleteCmd") { DeleteAction = settings.DeleteAction, Fingerprint = entity.Fingerprint };

            var commandArgsList = new List<ICadEntity> {entity};

            var isPartDeleted = false;

            // Instances, GD&T and supplemental geometry are checked against their IsDeleted flags.
            // Other entity kinds count as deleted here only when their fingerprint is the root.
            var instance = entity as ICadInstance;
            if (instance != null && instance.IsDeleted)
                isPartDeleted = true;

            else if (entity is ICadGdtAnnotation gdtAnnotation && gdtAnnotation.IsDeleted)
                isPartDeleted = true;

            else if (entity is ICadSupplementalGeometry supplementalGeometry && supplementalGeometry.IsDeleted)
                isPartDeleted = true;

            else if (instance == null && entity.Fingerprint.IsRoot)
                isPartDeleted = true;

            // An already-deleted entity goes to ModifyAndRegenerate, and every other entity goes
            // to the variant without the matching-arg check.
            if (isPartDeleted)
                regenController.ModifyAndRegenerate(commandArg, commandArgsList, EStickerType.SeeThrough, ECadCommandType.CollapsedInstance, recipe);
            else
                regenController.ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(commandArg, commandArgsList, EStickerType.SeeThrough, ECadCommandType.CollapsedInstance, recipe);
        }

        private bool HasGdtDeleteChanges(ICadGdtAnnotation gdt)
        {
            // This wrapper and the three after it let Any pass each entity's own IsDeleted flag to
            // DeleteHasChanges.
            return DeleteHasChanges(gdt, gdt.IsDeleted);
        }

        private bool HasSgDeleteChanges(ICadSupplementalGeometry sg)
        {
            return DeleteHasChanges(sg, sg.IsDeleted);
        }

        private bool HasViewsDeleteChanges(INamedView view)
        {
            return DeleteHasChanges(view, view.IsDeleted);
        }

        private bool HasOverlayTextBoxChanges(ICadOverlayTextBox overlay)
        {
            return DeleteHasChanges(overlay, overlay.IsDeleted);
        }
    }
}
