/*
 * Drives the process-planning tab. It builds a tree of process steps from the active
 * work-instruction DataTable and lets the user assign part occurrences to steps as additions or
 * removals. It also filters the tree and 3D view by step, and manages animation sequences bound to
 * steps. LoadPlanFromDataTable is the central rebuild: most edits record changes on the CAD script
 * document, commit them with ExecuteProcessPlanningCommand, then reload so allProcessSteps, the
 * flattened step list and the view model agree again. View-model delegates and PropertyChanged
 * carry user actions in, while command-container, selection, render and animation-engine events
 * keep the tab in step with the rest of the application. Flags such as ignoringOtherPcEvents,
 * isLoadingPlanFromDataTable and isUpdatingAnimationProblems silence handlers while this code
 * itself changes observed state, and a per-view cache of shown occurrences speeds up
 * animation-problem checks.
 */
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Workstation;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Workstation.LegacyCommands;
using DevExpress.Data.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using ICommand = Selmevex.Core.Framework.CommandSets.ICommand;
using DocUpdateType = Selmevex.Core.Framework.Utility.CustomEventArgs.DocUpdateType;

namespace Selmevex.Core.Workstation.Controllers {
    /// <summary>
    /// Members used here but not declared, such as appController, commandContainer, Product,
    /// CurrentSelection and Selection, come from the base tab controller. All work runs through the
    /// script document and command container it holds.
    /// </summary>
    public class ProcessPlanningTabController : TransformationInspectorTabController {
        /// <summary>
        /// The single view model for the tab; the constructor hands it to the inspector view, and
        /// every UI flag, list and command the tab exposes lives on it.
        /// </summary>
        private readonly ProcessPlanningViewModel viewModel = new ProcessPlanningViewModel();

        /// <summary>
        /// These strings are both the labels listed in ViewFilters and the case keys in
        /// UpdateFilter, so a label added to the list without a matching case there makes
        /// UpdateFilter throw NotImplementedException.
        /// </summary>
        public const string FilterDoNothing = "No Filter";
        public const string FilterShowAvailable = "Available";
        public const string FilterShowInUse = "In Use";
        public const string FilterShowSelectedStep = "Selected Step";
        public const string FilterShowSelectedStepPlusAvailable = "Selected Step + Available";
        public const string FilterShowPreview = "Preview";

        private readonly ISelmevexTreeControlObsolete treeControlObsolete;
        private readonly ISelmevexTreeControl treeControl;
        private readonly IUserInputService userInputService;
        private readonly RenderController renderController;
        private readonly ICoreRenderer renderView;

        /// <summary>
        /// Rebuilt on every LoadPlanFromDataTable and passed to buildout and effective-scene-info
        /// queries, so those queries reflect the plan as of the last load rather than the live
        /// table.
        /// </summary>
        private LateBoundProcessPlanInformation lateBoundProcessPlanInformation;
        /// <summary>
        /// Step lookup by name, filled during each load; when several table rows share a name only
        /// the first becomes a step, and the unbound-animations pseudo-step is stored under its own
        /// Process name.
        /// </summary>
        private readonly Dictionary<LinkingText, ProcessStep> allProcessSteps = new Dictionary<LinkingText, ProcessStep>();
        /// <summary>
        /// All steps in table order, depth-first as rows appear, with the pseudo-step first when
        /// present; a step's Index is its position here, which CorrespondingDataRow and the
        /// down-arrow check rely on. ListChanged on this list pushes inline edits back to the data
        /// table.
        /// </summary>
        private readonly BindingList<ProcessStep> flattenedListOfAllProcessSteps = new BindingList<ProcessStep>();
        private readonly ITreeObjectProvider treeObjectProvider;
        /// <summary>
        /// Reentrancy guard: while set, LoadPlanFromDataTable and
        /// HandleProcessPlanDataSourceChanged return at once, so data-source and selection changes
        /// made during a load are not treated as user edits.
        /// </summary>
        private bool isLoadingPlanFromDataTable;
        /// <summary>
        /// Deepest stack depth reached while building the tree in the last load (1 for a flat plan,
        /// 0 for an empty one); HandleExpandedLevelChanged clamps ExpandedLevel to one below it.
        /// </summary>
        private int maxLevelFound;
        /// <summary>
        /// Cache of the occurrences each frame's view shows, keyed by frame view id; an entry is
        /// reused only while its VisibilityUpdateCount matches the view's, and the whole cache is
        /// cleared on scene regeneration and project-level commands.
        /// </summary>
        private readonly Dictionary<ViewId, AnimationFrameVisibilityData> pendingAnimationFrameVisibilityData =
            new Dictionary<ViewId, AnimationFrameVisibilityData>();
        private readonly ViewFactory viewFactory = new ViewFactory();
        /// <summary>
        /// Set when the engine starts playing and cleared when it finishes; while non-null,
        /// frame-selection changes from the view model are ignored so playback does not re-drive
        /// the camera.
        /// </summary>
        private IAnimationSequence playingSequence;
        private readonly ICommand updateAnimationFrameCommand;
        /// <summary>
        /// While true, HandleSelectedProcessStepChanged returns at once; it is raised around
        /// code-driven changes to the step list and selection.
        /// </summary>
        private bool ignoringOtherPcEvents;
        /// <summary>
        /// True from the start of an open-project command until a project-level command has
        /// completed; RefreshAnimationSequences does nothing meanwhile.
        /// </summary>
        private bool isOpeningProject;
        private readonly IAnimationEngine animationEngine;
        /// <summary>
        /// Set when placements become dirty or the selected view or frame changes;
        /// ClearFramesToOrigin consumes it by resetting all placement, but only under the Preview
        /// filter.
        /// </summary>
        private bool forceNewAnimationFrameVisibilityData;
        /// <summary>
        /// Raised while frame problem flags are being written, so the SequenceChanged events those
        /// writes may raise do not re-enter AnimationSequenceChanged and persist the sequence.
        /// </summary>
        private bool isUpdatingAnimationProblems;

        public ProcessPlanningTabController(IBasicSelection selection,
                                            ICadBaseController appController,
                                            IScriptDocument commandContainer,
                                            ITransformationInspectorView transformationInspectorView,
                                            ISelmevexTreeControlObsolete treeControlObsolete,
                                            ISelmevexTreeControl treeControl,
                                            IUserInputService userInputService,
                                            ICoreRenderer renderView,
                                            RenderController renderController,
                                            IAnimationEngine animationEngine)
            : base(selection, appController, commandContainer) {
            this.animationEngine = animationEngine;
            this.treeControlObsolete = treeControlObsolete;
            this.treeControl = treeControl;
            this.userInputService = userInputService;
            this.renderController = renderController;
            this.renderView = renderView;

            // The tree object provider is shared through the command container rather than
            // injected; later visibility and capture queries all go through it.
            treeObjectProvider = (ITreeObjectProvider)commandContainer.GetVariable("TreeObjectProvider");
            // The update command is registered once under a fixed name so that
            // AnimationFrameUpdateAndPersist can run it by name; its CanExecute changes drive the
            // frame dirty flags.
            updateAnimationFrameCommand = commandContainer.AddCommand("Trans_UpdateAnimationFrame", new UpdateAnimationFrameCommand());
            updateAnimationFrameCommand.PropertyChanged += UpdateCommand_PropertyChanged;

            viewModel.VisibilityLabelText = "";
            viewModel.AssignToSelectedStepAdditive = AddOccurrencesToStep;
            viewModel.AssignToSelectedStepSubtractive = RemoveOccurrencesFromStep;
            viewModel.AssignCurrentPartVisibilityToSelectedStep = AssignVisibilityToSelectedStep;
            viewModel.ExpandMoreCommand = new DumbCommand(ExpandMore);
            viewModel.ExpandLessCommand = new DumbCommand(ExpandLess);
            viewModel.ToggleEditing = ToggleEditing;
            viewModel.SelectOrphanedAssignmentCommand = new DumbCommandWithParameter(SelectOrphanedAssignment);
            viewModel.SelectOccurrencesAddedCommand = new DumbCommandWithParameter(SelectOccurrencesAdded);
            viewModel.SelectOccurrencesRemovedCommand = new DumbCommandWithParameter(SelectOccurrencesRemoved);
            // Renaming is only offered while the plan comes from the user-defined table, because
            // RenameProcessStep rewrites that table's text.
            viewModel.RenameStepCommand = new SmartCommand<ProcessPlanningViewModel>(viewModel, IsUserDefinedDataSource,
                                                                                     RenameProcessStep);
            viewModel.RefreshFilterCommand = new DumbCommand(UpdateFilter);
            viewModel.FixAssignmentsCommand = new DumbCommandWithParameter(FixAssignments);
            viewModel.HighlightStepsWhereOccurrencesAreAddedOrRemovedCommand =
                new DumbCommand(HighlightStepsWhereOccurrencesAreAddedOrRemoved);

            // The order of these additions is the order in which the filters are listed for the
            // user.
            viewModel.ViewFilters.Add(FilterDoNothing);
            viewModel.ViewFilters.Add(FilterShowAvailable);
            viewModel.ViewFilters.Add(FilterShowInUse);
            viewModel.ViewFilters.Add(FilterShowSelectedStep);
            viewModel.ViewFilters.Add(FilterShowSelectedStepPlusAvailable);
            viewModel.ViewFilters.Add(FilterShowPreview);

            // The tab starts unfiltered so the full tree and view are shown until the user picks
            // another filter.
            viewModel.SelectedViewFilter = FilterDoNothing;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            viewModel.CommandContainer = commandContainer;
            // The controller is built on the UI thread; its wrappers raise CanExecuteChanged there.
            var uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var insertDuplicateAnimationFrameCommand = commandContainer.AddCommand("Trans_InsertDuplicateAnimationFrame",
                                                                                   new InsertDuplicateAnimationFrameCommand());
            viewModel.InsertDuplicateAnimationFrameCommand = new CoreCommandWrapper(commandContainer, insertDuplicateAnimationFrameCommand, uiDispatcher);
            var goToCameraCommand = commandContainer.AddCommand("Trans_GoToAnimationFrameCamera", new GoToAnimationFrameCameraCommand());
            viewModel.GotoCameraCommand = new CoreCommandWrapper(commandContainer, goToCameraCommand, uiDispatcher);
            var selectMoversCommand = commandContainer.AddCommand("Trans_SelectAnimationFrameMovers", new SelectAnimationFrameMoversCommand());
            viewModel.SelectMoversCommand = new CoreCommandWrapper(commandContainer, selectMoversCommand, uiDispatcher);
            var selectShowersCommand = commandContainer.AddCommand("Trans_SelectAnimationFrameShowers", new SelectAnimationFrameShowersCommand());
            viewModel.SelectShowersCommand = new CoreCommandWrapper(commandContainer, selectShowersCommand, uiDispatcher);
            var selectHidersCommand = commandContainer.AddCommand("Trans_SelectAnimationFrameHiders", new SelectAnimationFrameHidersCommand());
            viewModel.SelectHidersCommand = new CoreCommandWrapper(commandContainer, selectHidersCommand, uiDispatcher);
            var resetViewCommand = commandContainer.AddCommand("Trans_ResetAnimationFrameView", new ResetViewCommand());
            viewModel.ResetViewCommand = new CoreCommandWrapper(commandContainer, resetViewCommand, uiDispatcher);
            var makeVisibleInSequenceCommand = commandContainer.AddCommand("MakeVisibleInAnimationSequence", new MakeVisibleInAnimationSequence());
            viewModel.MakeVisibleInSequenceCommand = new CoreCommandWrapper(commandContainer, makeVisibleInSequenceCommand, uiDispatcher);
            var makeHiddenInSequenceCommand = commandContainer.AddCommand("Trans_MakeHiddenInAnimationSequence", new MakeHiddenInAnimationSequence());
            viewModel.MakeHiddenInSequenceCommand = new CoreCommandWrapper(commandContainer, makeHiddenInSequenceCommand, uiDispatcher);

            viewModel.SelectOccurrencesNotInBuildoutCommand =
                new DumbCommand(SelectOccurrencesNotInBuildout);
            viewModel.MoveAnimationDownCommand = new DumbCommand(MoveAnimationDown);
            viewModel.MoveAnimationUpCommand = new DumbCommand(MoveAnimationUp);
            viewModel.SetPlacementToEndCommand = new DumbCommand(SetAnimationFrameOccurrences);
            viewModel.NullItemPressed = AddAnimationFrame;
            viewModel.RemoveFrame = RemoveFrame;
            viewModel.PlayButtonPressed = PlayAnimation;
            viewModel.StopButtonPressed = StopAnimation;
            viewModel.RemoveSequencePressed = RemoveSequence;
            viewModel.WorkInstructionBrowsePressed = BrowseForWorkInstruction;
            viewModel.AddSequencePressed = AddAnimationSequence;
            viewModel.AnimationFrameClicked = HandleAnimationFrameClicked;
            viewModel.AnimationFrameDoubleClicked = ExecuteAnimationFrameUpdateCommand;
            viewModel.AnimationFrameUpdatePressed = AnimationFrameUpdateAndPersist;
            viewModel.AnimationContextItemSet = ExecuteSetAnimationFrameContextItem;
            viewModel.IsOkToMoveSelectionWithDownArrow = IsOkToMoveSelectionWithDownArrow;
            // Animations stay disabled until a project-level command finishes with a product that
            // has parts; CommandExecuted sets the real value.
            viewModel.CanAddAnimations = false;
            // Subscribed after the list exists but before any load, so every inline edit of a
            // step's Process, Description or UseThisCamera is written back.
            flattenedListOfAllProcessSteps.ListChanged += ProcessSteps_ListChanged;
            commandContainer.CommandExecuting += CommandExecuting;
            commandContainer.CommandExecuted += CommandExecuted;

            // The context frame starts invalid; ExecuteSetAnimationFrameContextItem replaces it
            // with the view id of the frame the user targets, and frame-relative commands read it
            // back through GetContextFrameId.
            commandContainer.SetVariable("ContextAnimationFrame", ViewId.InvalidId);

            selection.SelectionChanged += PartsSelectionChanged;

            transformationInspectorView.ProcessPlanningViewModel = viewModel;

            ViewSelection.PropertyChanged += ViewSelection_PropertyChanged;

            animationEngine.StartedPlaying += AnimationEngine_StartedPlaying;
            animationEngine.FinishedPlaying += AnimationEngine_FinishedPlaying;
            animationEngine.PlayingFrame += AnimationEngine_PlayingFrame;

            renderView.PlacementDirty += RenderView_PlacementDirty;
            appController.BrokeredEvent += AppController_BrokeredEvent;
        }

        /// <summary>
        /// Scene regeneration can change which occurrences a frame's entities resolve to, so the
        /// shown-occurrence cache is dropped rather than checked against update counts.
        /// </summary>
        private void AppController_BrokeredEvent(object sender, BrokeredEventArgs e) {
            switch (e.EventType) {
            case BrokeredEventType.UpdateRegenMode:
            case BrokeredEventType.CommitSceneRegen:
                pendingAnimationFrameVisibilityData.Clear();
                break;
            }
        }

        /// <summary>
        /// Only records that placements changed; the reset to origin happens the next time
        /// ClearFramesToOrigin runs under the Preview filter.
        /// </summary>
        private void RenderView_PlacementDirty(object sender, EventArgs e) {
            forceNewAnimationFrameVisibilityData = true;
        }

        /// <summary>
        /// Renames a step by rewriting the user-defined table's text with every occurrence of the
        /// old name swapped for the new one, then reparsing it. Sequence bindings, occurrence
        /// assignments and scene info stored under the old name are then moved across. Nothing
        /// moves if the reparsed table is rejected.
        /// </summary>
        private void RenameProcessStep(object parameter) {
            var step = (ProcessStep)parameter;
            if (parameter is UnboundAnimationsProcessStep) return;

            var oldName = step.Process;
            var product = Product;
            var hasAnimation = step.HasAnimation;
            // The assignments and animation flag are captured before the table is rewritten,
            // because after the reload the old name no longer resolves to a step.
            var assignments = product.ProcessPlanning.GetStepAssignments(oldName).ToArray();
            // The dialog's validator rejects any name that already names a step, so the rename
            // cannot merge two steps; a null result means the user cancelled and the rename ends
            // with no change.
            var newName = LinkingText.From(userInputService.GetNewName("Rename Process Step", "Name:", oldName.ToString(),
                                                                       name => allProcessSteps.ContainsKey(LinkingText.From(name))
                                                                                   ? "Duplicate name"
                                                                                   : null));
            if (newName == null) return;

            // The mapping passes every cell value through and swaps only values equal to the old
            // name.
            var text = ProcessPlanningTableTextConverter.ConvertToText(WorkInstructionDataTable,
                                                                       x => x == oldName ? newName : x);
            // PopulateDataTableFromEditedText reports duplicate names itself and returns false; in
            // that case no binding, assignment or scene info is moved.
            if (PopulateDataTableFromEditedText(text)) {
                if (hasAnimation) {
                    // Only sequences whose key equals the old name are rebound; the binding's
                    // column name is kept.
                    foreach (var sequence in CadScriptDocument.Animations) {
                        var binding = sequence.WorkInstructionBinding;
                        if (object.Equals(binding.KeyValue, oldName)) {
                            sequence.WorkInstructionBinding = new KeyCellBinding(binding.ColumnName, newName);
                        }
                    }
                }

                // Each assignment is removed under the old name and recreated under the new one
                // with the same added-or-removed flag in Item2.
                foreach (var assignment in assignments) {
                    CadScriptDocument.UnassignFromProcessStep(oldName, assignment.Item1, product);
                    CadScriptDocument.AssignToProcessStep(newName, assignment.Item1, assignment.Item2);
                }

                var sceneInfo = product.ProcessPlanning.GetAdditionalSceneInfo(oldName);
                if (sceneInfo != null) {
                    CadScriptDocument.ChangeProcessStepSceneInfo(newName, sceneInfo);
                }

                // The changes are committed before the reload so that LoadPlanFromDataTable reads
                // the renamed plan and assignments; sequences are refreshed only when the step had
                // animations to rebind.
                CadScriptDocument.ExecuteProcessPlanningCommand();
                LoadPlanFromDataTable();
                if (hasAnimation) {
                    RefreshAnimationSequences();
                }

                MakeScriptDirty();
            }
        }

        /// <summary>
        /// Item2 of a step assignment is the added flag given to AssignToProcessStep, so this
        /// selects the occurrences the step adds.
        /// </summary>
        private void SelectOccurrencesAdded(object parameter) {
            var step = (ProcessStep)parameter;
            if (parameter is UnboundAnimationsProcessStep) return;

            CurrentSelection.MakeCurrentSelection(Product.ProcessPlanning.GetStepAssignments(step.Process)
                                                         .Where(x => x.Item2).Select(x => x.Item1));
        }

        /// <summary>
        /// The mirror of SelectOccurrencesAdded: it selects the occurrences whose assignment to
        /// this step is a removal.
        /// </summary>
        private void SelectOccurrencesRemoved(object parameter) {
            var step = (ProcessStep)parameter;
            if (parameter is UnboundAnimationsProcessStep) return;

            CurrentSelection.MakeCurrentSelection(Product.ProcessPlanning.GetStepAssignments(step.Process)
                                                         .Where(x => !x.Item2).Select(x => x.Item1));
        }

        /// <summary>
        /// Offered for parent steps that carry assignments (HasBadAssignment). After the user
        /// confirms, every assignment of the step is removed, committed and the plan reloaded;
        /// answering no leaves everything unchanged.
        /// </summary>
        private void FixAssignments(object parameter) {
            var step = (ProcessStep)parameter;
            if (parameter is UnboundAnimationsProcessStep) return;

            if (userInputService.AskYesNoQuestion("The process step contains sub-steps, and is not recommended to make assignments " +
                                                  "to parent steps. Choose yes to clear these assignments.",
                                                  "Remove Assignments from '" + step.Process + "'?")) {
                foreach (var assignment in Product.ProcessPlanning.GetStepAssignments(step.Process)) {
                    CadScriptDocument.UnassignFromProcessStep(step.Process, assignment.Item1, Product);
                }

                CadScriptDocument.ExecuteProcessPlanningCommand();
                LoadPlanFromDataTable();
                MakeScriptDirty();
            }
        }

        /// <summary>
        /// Marks every step that adds or removes any occurrence in the current selection. For
        /// example, with occurrences 7 and 9 selected, a step whose assignments include 9 is
        /// highlighted whether 9 is added or removed there. The marks stay until the next
        /// step-selection change clears them.
        /// </summary>
        private void HighlightStepsWhereOccurrencesAreAddedOrRemoved() {
            var desiredIds = new HashSet<int>(CurrentSelection.GetEntityIds(EntityType.Occurrence));
            var pp = Product.ProcessPlanning;
            foreach (var step in flattenedListOfAllProcessSteps) {
                var assignments = pp.GetStepAssignments(step.Process);
                step.IsHighlighted = assignments.Any(x => desiredIds.Contains(x.Item1.Id));
            }
        }

        public ProcessPlanningViewModel ViewModel {
            get { return viewModel; }
        }

        /// <summary>
        /// Writes the current placements of the selected occurrences into the context frame and
        /// every later real frame of its sequence. It stops before the trailing placeholder slot,
        /// then regenerates the script synchronously so the change takes effect at once.
        /// </summary>
        private void SetAnimationFrameOccurrences() {
            var error = viewFactory.CheckIfCurrentViewCanBeCaptured(renderController.MvcView, treeObjectProvider,
                                                                    appController.CadDocument, CadScriptDocument);
            if (error == ViewFactory.Error.CannotTargetEntitiesUnderCollapsedAssembly) {
                userInputService.ShowErrorMessage("Entities under collapsed assemblies cannot be used in views or animations. " +
                                                  "If you un-collapse the assembly, you will be able to target those entities " +
                                                  "individually.", "Cannot use entities under collapsed assemblies");
                return;
            }

            var occurrences = CurrentSelection.GetComponentOccurrences();
            var placementInfo = ViewFactory.GetPlacementInfo(Product, renderView, occurrences, true);

            var contextFrameId = GetContextFrameId();
            var sequence = CadScriptDocument.GetAnimationByStepId(contextFrameId);
            if (sequence == null) {
                userInputService.ShowErrorMessage("No animation frame selected.");
                return;
            }

            // Example: the context frame is at index 1 and Frames.Count is 4 (three frames plus
            // the trailing placeholder), so frames 1 and 2 are updated and the placeholder at
            // index 3 is never touched.
            for (var index = sequence.GetFrameIndex(contextFrameId); index < sequence.Frames.Count - 1; index++) {
                var frame = sequence.Frames[index];
                foreach (var pair in placementInfo) {
                    var fingerprint = pair.Key.Fingerprint;
                    frame.ContainedView.RemovePlacedOccurrenceAndCoordinateSystem(fingerprint);
                    // An old entry is always removed first; a new one is added only when placement
                    // or coordinate system differs from identity, so an occurrence at its default
                    // pose simply loses its override in those frames.
                    if (!pair.Value.Placement.IsIdentity() || !pair.Value.CoordinateSystem.IsIdentity()) {
                        frame.ContainedView.AddPlacement(fingerprint, pair.Value);
                    }
                }
            }

            // Bumping the counter marks the sequence as changed so the regeneration that follows
            // picks up the edited views.
            sequence.IncrementUpdateCounter();
            CadScriptDocument.RegenerateScript(ECadCommandType.Synchronous, ECadCommandType.Synchronous, new ProgressTracker());
        }

        /// <summary>
        /// Reads the view id stored by ExecuteSetAnimationFrameContextItem; it is invalid until the
        /// user has targeted a frame.
        /// </summary>
        private ViewId GetContextFrameId() {
            return (ViewId)commandContainer.GetVariable("ContextAnimationFrame");
        }

        /// <summary>
        /// Used for step names that have assignments but no row in the plan: it selects those
        /// occurrences and zooms so the user can find them.
        /// </summary>
        private void SelectOrphanedAssignment(object s) {
            var id = LinkingText.From(s);
            CurrentSelection.MakeCurrentSelection(Product.ProcessPlanning.GetStepAssignments(id).Select(x => x.Item1));
            renderView.ZoomToSelectionExtents();
        }

        /// <summary>
        /// After a frame is dropped, problem flags for the selected step's frames are recomputed
        /// with a fresh assignment cache.
        /// </summary>
        private void RemoveFrame(IAnimationSequence sequence, IAnimationFrame frame) {
            sequence.Frames.Remove(frame);
            UpdateFrameVisibilityForStep(viewModel.SelectedProcessStep, new Dictionary<int, ICadOccurrence[]>());
        }

        /// <summary>
        /// Toggles between the text editor and the step tree. Leaving edit mode reparses the text;
        /// if names are duplicated the parse fails and edit mode stays on, so the user keeps the
        /// text. Entering edit mode serialises the current table.
        /// </summary>
        private void ToggleEditing() {
            if (viewModel.IsEditMode) {
                if (PopulateDataTableFromEditedText(viewModel.TableText)) {
                    CadScriptDocument.ExecuteProcessPlanningCommand();
                    LoadPlanFromDataTable();
                    MakeScriptDirty();
                }
            } else {
                viewModel.TableText = ProcessPlanningTableTextConverter.ConvertToText(WorkInstructionDataTable, null);
                viewModel.IsEditMode = true;
            }

            // Description editing depends on edit mode, so it is re-evaluated after every toggle.
            AdjustAvailabilityOfProcessDescription();
        }

        /// <summary>
        /// Replaces the rows of the work-instruction table with those parsed from text, copying
        /// only the Step, Level and Description columns. A row the table's constraints reject is
        /// skipped and reported. The table is cleared before parsing, so on failure it holds only
        /// the rows that were accepted; the caller must not commit in that case.
        /// </summary>
        private bool PopulateDataTableFromEditedText(string text) {
            WorkInstructionDataTable.Rows.Clear();
            var table = ProcessPlanningTableTextConverter.ConvertToTable(text);
            var errors = "";
            foreach (DataRow row in table.Rows) {
                var newRow = WorkInstructionDataTable.NewRow();
                newRow["Step"] = row["Step"];
                newRow["Level"] = row["Level"];
                newRow["Description"] = row["Description"];
                try {
                    WorkInstructionDataTable.Rows.Add(newRow);
                }
                catch (ConstraintException) {
                    var duplicateNameIndices = new List<int>();
                    for (var i = 0; i < table.Rows.Count; i++) {
                        if (LinkingText.From(table.Rows[i]["Step"]).Equals(LinkingText.From(row["Step"]))) {
                            duplicateNameIndices.Add(i);
                        }
                    }

                    var duplicateNameText = "";
                    for (var i = 0; i < duplicateNameIndices.Count; i++) {
                        var duplicateNameIndex = duplicateNameIndices[i];
                        // Example: a name found at parsed indices 1 and 4 gives "row 2 and row 5";
                        // each rejected repeat adds its own line, so three rows sharing a name
                        // produce two lines.
                        duplicateNameText += "row " + (duplicateNameIndex + 1);
                        if (i + 1 < duplicateNameIndices.Count) {
                            duplicateNameText += " and ";
                        }
                    }

                    errors += "Process step '" + row["Step"] + "' occurs at " + duplicateNameText + ".\r\n";
                }
            }

            if (errors.Length > 0) {
                userInputService.ShowErrorMessage(errors + "Please make the process step names unique.", "Process step names must be unique.");
                return false;
            }

            // Edit mode is left only on success; after errors, the text stays open for correction.
            ClearPlanText();
            return true;
        }

        private void ClearPlanText() {
            viewModel.IsEditMode = false;
            viewModel.TableText = "";
        }

        /// <summary>
        /// Tells the view whether Down can move the selection. A collapsed step skips its hidden
        /// descendants. Example: a collapsed step at index 3 with two children, each having one
        /// child, has 4 descendants, so the next visible step is at index 8; with 8 steps in the
        /// list there is none, and the answer is false.
        /// </summary>
        private bool IsOkToMoveSelectionWithDownArrow() {
            var step = viewModel.SelectedProcessStep;
            if (step == null) {
                return true;
            }

            var nextStepIndex = step.IsExpanded ? step.Index + 1 : step.Index + GetTotalChildrenCount(step) + 1;
            if (nextStepIndex >= flattenedListOfAllProcessSteps.Count) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Counts every descendant, not just direct children: direct children plus, recursively,
        /// each child's own descendant count.
        /// </summary>
        private static int GetTotalChildrenCount(ProcessStep step) {
            return step.Children.Count + step.Children.Sum(GetTotalChildrenCount);
        }

        /// <summary>
        /// Maps a step to its table row by position. The pseudo-step at index 0 has no row, so
        /// indices shift down by one when it is present; the other steps' Index values match table
        /// row order.
        /// </summary>
        private DataRow CorrespondingDataRow(ProcessStep step) {
            var idx = step.Index;
            if (flattenedListOfAllProcessSteps[0] is UnboundAnimationsProcessStep) idx--;
            return WorkInstructionDataTable.Rows[idx];
        }

        /// <summary>
        /// Pushes inline edits of a step's name, description or camera flag back into the table or
        /// scene info, then commits and marks the project unsaved. Other list changes and other
        /// properties are ignored, as is the pseudo-step, which has no row.
        /// </summary>
        private void ProcessSteps_ListChanged(object sender, ListChangedEventArgs e) {
            if (e.ListChangedType == ListChangedType.ItemChanged) {
                var isProcessChanged = e.PropertyDescriptor.Name == "Process";
                var isDescriptionChanged = e.PropertyDescriptor.Name == "Description";
                var isCameraChanged = e.PropertyDescriptor.Name == "UseThisCamera";
                if (isProcessChanged || isDescriptionChanged || isCameraChanged) {
                    var step = flattenedListOfAllProcessSteps[e.NewIndex];
                    if (step is UnboundAnimationsProcessStep) return;
                    var dataRow = CorrespondingDataRow(step);
                    if (isProcessChanged) {
                        // The table rejects a name that duplicates another step with
                        // ConstraintException; the step is flagged as bad rather than failing, and
                        // the row keeps its previous value.
                        try {
                            dataRow["Step"] = step.Process;
                            step.IsBadName = false;
                        }
                        catch (ConstraintException) {
                            step.IsBadName = true;
                        }
                    }
                    else if (isDescriptionChanged) {
                        dataRow["Description"] = step.Description;
                    }
                    else {
                        // Checking UseThisCamera captures the current camera, visible child
                        // occurrences and placements of all occurrences as the step's scene info.
                        // Unchecking it, or a failed capture, stores null, which clears the scene
                        // info.
                        ProcessStepEvaluatedAdditionalSceneInfo info = null;
                        if (step.UseThisCamera) {
                            var cameraSettings = renderView.CameraSettings;
                            var visibleChildren = treeObjectProvider.GetVisibleChildOccurrences().ToArray();
                            var transientOccurrenceColors = new KeyValuePair<ICadPartOccurrence, Color4f>[0];
                            try {
                                var pair = ViewFactory.GetPlacementInfo(Product, renderView, Product.Occurrences, false);
                                info = new ProcessStepEvaluatedAdditionalSceneInfo(cameraSettings, visibleChildren, pair,
                                                                                   transientOccurrenceColors);
                            }
                            catch (CannotTargetEntitiesUnderCollapsedAssemblyException) {
                                // When placements cannot be captured, the error is shown and info
                                // stays null, so the scene info is cleared rather than saved in
                                // part.
                                userInputService.ShowErrorMessage("Cannot capture current placement. " +
                                                                  "Parts under collapsed assemblies cannot be placed independently of the collapsed assembly. " +
                                                                  "The current placement will not be captured as part of the process step " +
                                                                  "(you can correct the placement and re-capture).");
                            }
                        }

                        CadScriptDocument.ChangeProcessStepSceneInfo(step.Process, info);
                    }

                    CadScriptDocument.ExecuteProcessPlanningCommand();
                    MakeScriptDirty();
                }
            }
        }

        private ICadScriptDocument CadScriptDocument {
            get { return appController.CadScriptDocument; }
        }

        /// <summary>
        /// Records the current visibility of all parts as assignments for the selected step.
        /// Visible parts that are available become additions, and hidden parts the step's buildout
        /// uses become removals. Parts under a collapsed assembly are treated as that assembly,
        /// which is why mixed visibility inside one is refused.
        /// </summary>
        private void AssignVisibilityToSelectedStep() {
            var step = viewModel.SelectedProcessStep;
            if (step == null || step is UnboundAnimationsProcessStep) return;

            var idx = step.Index;
            var processInfo = step.Process;
            var areUnassignedStepsInProcessPlan = viewModel.OrphanedStepAssignments.Count > 0;

            // Each part under a collapsed assembly is swapped for its nearest qualifying collapsed
            // ancestor while its own visibility flag is kept, so several parts can map to the same
            // assembly.
            var partArray = treeObjectProvider.GetPartOccurrenceVisibility()
                                              .Select(x => new {Visibility = x, Occurrence = x.Item1})
                                              .Select(x => x.Occurrence.IsCoveredByCollapseAssembly
                                                               ? new Tuple<ICadComponentOccurrence, EHideFlag>(
                                                                   FindClosestCollapsedAssemblyAncestor(x.Occurrence), x.Visibility.Item2)
                                                               : x.Visibility)
                                              .ToArray();
            // Only assembly occurrences can appear here through that swap, and each must have one
            // uniform, defined visibility across its subtree for the capture to be meaningful.
            if (partArray.Select(x => x.Item1).OfType<ICadAssemblyOccurrence>().Any(IsExactAssemblyVisibilityInvalid)) {
                userInputService.ShowErrorMessage("The visibility state that you are trying to capture is not valid due to " +
                                                  "one or more collapsed assemblies. " +
                                                  "When an assembly is collapsed, the visibility of the parts under that assembly " +
                                                  "cannot be independently controlled.");
                return;
            }

            var visibleCadOccurrenceIds = GetIdsAvailableForStep(step);
            var hiddenCadOccurrenceIds = new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(step, true));
            var product = Product;
            foreach (var pair in partArray) {
                var cadOccurrence = pair.Item1;
                var isPartVisible = pair.Item2 != EHideFlag.Hidden;
                // Visible parts are checked against the available set and hidden ones against the
                // set in use; parts outside their set are left alone because
                // MaybeChangeCadAssignment returns false for them.
                var idsFoundInStep = isPartVisible ? visibleCadOccurrenceIds : hiddenCadOccurrenceIds;
                MaybeChangeCadAssignment(isPartVisible, idsFoundInStep, cadOccurrence, processInfo,
                                         idx, areUnassignedStepsInProcessPlan, product);
            }

            SaveChangesToProcessPlanAndRefreshGui();

            MakeScriptDirty();
        }

        /// <summary>
        /// An assembly's visibility is invalid when its subtree mixes visibility values or has an
        /// undefined one. Example: Visible, Visible, Hidden is invalid at the third part. An
        /// assembly with no sub-occurrences counts as valid.
        /// </summary>
        private bool IsExactAssemblyVisibilityInvalid(ICadAssemblyOccurrence cadAssamblyOccurrence) {
            var assemblyVisibilityFound = EHideFlag.Undefined;
            foreach (var cadPartInCollapsedAssembly in cadAssamblyOccurrence.GetSubtreeComponentOccurrences()) {
                var visibility = treeObjectProvider.GetTreeObject(cadPartInCollapsedAssembly.Id).Visibility;
                if (assemblyVisibilityFound == EHideFlag.Undefined) assemblyVisibilityFound = visibility;
                else if (assemblyVisibilityFound != visibility) return true;
                if (visibility == EHideFlag.Undefined) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks up from an occurrence's parent, skipping ancestors until it meets one marked
        /// CollapseOnExport whose own parent is not covered by a collapsed assembly. It returns
        /// null when the walk reaches an occurrence with no parent.
        /// </summary>
        private ICadAssemblyOccurrence FindClosestCollapsedAssemblyAncestor(ICadComponentOccurrence cadOccurrence) {
            var assemblyOccurrence = (ICadAssemblyOccurrence)cadOccurrence.Parent;
            if (assemblyOccurrence == null) return null;

            var parentOccurrence = assemblyOccurrence.Parent;
            if (!parentOccurrence.IsCoveredByCollapseAssembly && assemblyOccurrence.ReferencedAssembly.CollapseOnExport) return assemblyOccurrence;
            return FindClosestCollapsedAssemblyAncestor(assemblyOccurrence);
        }

        private void AddOccurrencesToStep() {
            ChangeOccurrencesInStep(true);
        }

        private void RemoveOccurrencesFromStep() {
            ChangeOccurrencesInStep(false);
        }

        /// <summary>
        /// Shared body of the add and remove buttons. Assignments may only go to leaf steps. When
        /// an assignment would undo what the step already records relative to the previous step,
        /// the existing assignment is deleted instead of layering an opposite one on top.
        /// Occurrences not eligible for the change are collected and reported together.
        /// </summary>
        private void ChangeOccurrencesInStep(bool added) {
            var selectedStep = viewModel.SelectedProcessStep;
            if (selectedStep == null || selectedStep is UnboundAnimationsProcessStep) return;

            var selectedStepIndex = selectedStep.Index;

            if (selectedStep.Children.Count > 0) {
                userInputService.ShowErrorMessage("Cannot assign to a parent step.");
                return;
            }

            var cadOccurrenceIdsToChange = new List<int>();

            // Candidates for adding are the occurrences available at this step; candidates for
            // removal are those in the step's buildout.
            var visibleCadOccurrenceIds = added
                                              ? GetIdsAvailableForStep(selectedStep)
                                              : new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(selectedStep, true));

            var errors = "";

            var info = selectedStep.Process;
            var areUnassignedStepsInProcessPlan = viewModel.OrphanedStepAssignments.Count > 0;
            var usedObjectsFromPreviousStep = new HashSet<int>();
            var product = Product;
            // The previous step is the one just above in the flattened list, which for the first
            // real step may be the pseudo-step; GetSubtreeOccurrenceIdsActuallyUsedInBuildout
            // returns nothing for it.
            var previousStepIndex = selectedStepIndex - 1;
            if (previousStepIndex >= 0) {
                usedObjectsFromPreviousStep =
                    new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(flattenedListOfAllProcessSteps[previousStepIndex], false));
            }
            var wasAssignedToDifferentStep = false;
            foreach (var cadOccurrence in GetSelectedObjects()) {
                // If we are removing occurrences, and they weren't used in the previous step, then they were moved to
                // this step since the last evaluation, so we can simply remove it.
                if (((!added && !usedObjectsFromPreviousStep.Contains(cadOccurrence.Id)) ||
                     (added && usedObjectsFromPreviousStep.Contains(cadOccurrence.Id))) &&
                    product.ProcessPlanning.GetProcessStepAssignment(info, cadOccurrence, ref wasAssignedToDifferentStep)) {
                    // Example: occurrence 42 is not in the previous step's buildout and this step
                    // adds it; pressing remove deletes that add rather than recording a removal,
                    // and later assignments with the same polarity are pruned as usual.
                    CadScriptDocument.UnassignFromProcessStep(info, cadOccurrence, product);
                    MaybeRemoveAllOtherAssignmentsForOccurrence(added, cadOccurrence, selectedStepIndex, product);
                }
                else if (!MaybeChangeCadAssignment(added, visibleCadOccurrenceIds, cadOccurrence, info, selectedStepIndex,
                                                   areUnassignedStepsInProcessPlan, product)) {
                    errors += cadOccurrence.DagComponent.PublishedName + Environment.NewLine;
                }

                // Every selected occurrence is remembered when removing, whether or not the
                // removal succeeded, so the Available filter hides them all below.
                if (!added) cadOccurrenceIdsToChange.Add(cadOccurrence.Id);
            }

            if (errors != "") {
                var againstWhat = added ? "they were not available for use" : "they were not in use";
                var whatHappened = added ? "additions" : "removals";
                errors = "The following " + whatHappened + " could not be made because " + againstWhat + ":\r\n" + errors;
                var caption = added ? "Unable to add all selected occurrences" : "Unable to remove all selected occurrences";
                userInputService.ShowErrorMessage(errors, caption);
            }

            // The plan is committed and reloaded before the view is updated, so the filter and the
            // assign-button state reflect the new assignments.
            SaveChangesToProcessPlanAndRefreshGui();

            // Under the Available filter, removed occurrences are no longer part of the step's
            // buildout, so they are hidden in the view right away.
            var isFilteringByAvailable = viewModel.SelectedViewFilter == FilterShowAvailable;
            if (!added && isFilteringByAvailable) {
                renderView.ShowOrHideObjects(cadOccurrenceIdsToChange, EHideShowMode.EntityAndChildren, false);
            }

            HandleOccurrenceSelectionChange();

            MakeScriptDirty();
        }

        // Returns the list of occurrences selected by the user. If they select an
        // assembly that is not collapsed, it just returns the sub-parts of that assembly.
        private List<ICadComponentOccurrence> GetSelectedObjects() {
            // Collapsed assemblies and parts are kept as they are; only assemblies that are not
            // collapsed are replaced by all part occurrences beneath them.
            var cadOccurrences = CurrentSelection.GetComponentOccurrences();
            var selectedObjects = new List<ICadComponentOccurrence>();
            foreach (var cadOccurrence in cadOccurrences) {
                var cadAssemblyOccurrence = cadOccurrence as ICadAssemblyOccurrence;
                if (cadAssemblyOccurrence != null && !cadAssemblyOccurrence.ReferencedAssembly.CollapseOnExport) {
                    // Expand this occurrence
                    selectedObjects.AddRange(cadAssemblyOccurrence.GetSubtreeComponentOccurrences().OfType<ICadPartOccurrence>());
                }
                else {
                    selectedObjects.Add(cadOccurrence);
                }
            }

            return selectedObjects;
        }

        /// <summary>
        /// Changes the assignments on the cad document, if necessary.
        /// </summary>
        /// <returns>False if the occurrence is not among the desired ids.</returns>
        private bool MaybeChangeCadAssignment(bool added, HashSet<int> desiredIds,
                                              ICadComponentOccurrence cadOccurrence, LinkingText info,
                                              int currentStepIndex, bool areUnassignedStepsInProcessPlan,
                                              ICadProduct product) {
            if (!desiredIds.Contains(cadOccurrence.Id)) return false;

            // Records the assignment with the added flag, then drops later assignments with the
            // same polarity that it makes redundant.
            CadScriptDocument.AssignToProcessStep(info, cadOccurrence, added);
            MaybeRemoveAllOtherAssignmentsForOccurrence(added, cadOccurrence, currentStepIndex, product);

            // When the plan has assignments to step names that no longer exist, any of those held
            // by this occurrence are cleared as part of the same change.
            if (areUnassignedStepsInProcessPlan) {
                ClearAssignmentsForOccurrence(cadOccurrence);
            }

            return true;
        }

        /// <summary>
        /// Walks this occurrence's assignments to steps after the current one in plan order. It
        /// removes those with the same added flag and stops at the first with the opposite flag.
        /// Names missing from allProcessSteps get index -1, so they are never touched. Example:
        /// adding at index 3 with later assignments add@5, remove@7, add@9 removes add@5 and keeps
        /// the other two.
        /// </summary>
        private void MaybeRemoveAllOtherAssignmentsForOccurrence(bool added, ICadComponentOccurrence cadOccurrence, int currentStepIndex,
                                                                 ICadProduct product) {
            // ToArray takes a snapshot first, because the unassign calls in the loop change the
            // occurrence's assignments.
            foreach (var other in product.ProcessPlanning.GetProcessStepAssignments(cadOccurrence).ToArray().
                                          Select(s => new {Assignment = s, Index = allProcessSteps.ContainsKey(s.Item1) ? allProcessSteps[s.Item1].Index : -1}).
                                          Where(x => x.Index > currentStepIndex).OrderBy(x => x.Index).Select(x => x.Assignment)) {
                var stepName = other.Item1;
                if (other.Item2 != added) return;
                CadScriptDocument.UnassignFromProcessStep(stepName, cadOccurrence, product);
            }
        }

        /// <summary>
        /// The usual order after an assignment change: commit to the script document, rebuild the
        /// tree from it, then reapply the filter and the assign-button state against the rebuilt
        /// steps.
        /// </summary>
        private void SaveChangesToProcessPlanAndRefreshGui() {
            CadScriptDocument.ExecuteProcessPlanningCommand();
            LoadPlanFromDataTable();
            UpdateFilter();
            HandleOccurrenceSelectionChange();
        }

        /// <summary>
        /// Removes only this occurrence's assignments to names in the orphaned list, leaving those
        /// to existing steps.
        /// </summary>
        private void ClearAssignmentsForOccurrence(ICadComponentOccurrence occurrence) {
            foreach (var other in Product.ProcessPlanning.GetProcessStepAssignments(occurrence).Where(IsOrphanedStepAssignment)) {
                var processInfo = other.Item1;
                CadScriptDocument.UnassignFromProcessStep(processInfo, occurrence, Product);
            }
        }

        public override ECadCommandType TabCommandType {
            get { return ECadCommandType.Asynchronous; }
        }

        private LinkingText CurrentSelectedStepName() {
            return viewModel.SelectedProcessStep?.Process;
        }

        /// <summary>
        /// Routes view-model changes by property name; properties not listed are ignored. A filter
        /// change also re-evaluates the assign buttons, because which filter is active decides
        /// whether visibility capture is offered.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            switch (e.PropertyName) {
            case "SelectedViewFilter":
                UpdateFilter();
                HandleOccurrenceSelectionChange();
                break;
            case "SelectedProcessStep":
                HandleSelectedProcessStepChanged();
                break;
            case "ExpandedLevel":
                HandleExpandedLevelChanged();
                break;
            case "SelectedAnimationFrameInfo":
                HandleSelectedAnimationFrameInfoChanged();
                break;
            case "ProcessPlanDataSource":
                HandleProcessPlanDataSourceChanged();
                break;
            case "SelectedOccurrenceColor":
                HandleSelectedOccurrenceColorChanged();
                break;
            }
        }

        /// <summary>
        /// Converts the picker's 0 to 255 channels to the 0 to 1 range, so 128 becomes about 0.502.
        /// The result is applied as an override colour to each selected part occurrence, and
        /// observers are notified of the change; assemblies in the selection are skipped.
        /// </summary>
        private void HandleSelectedOccurrenceColorChanged() {
            var color = new Color4f(viewModel.SelectedOccurrenceColor.R / 255.0,
                                    viewModel.SelectedOccurrenceColor.G / 255.0,
                                    viewModel.SelectedOccurrenceColor.B / 255.0,
                                    viewModel.SelectedOccurrenceColor.A / 255.0);
            foreach (var part in CurrentSelection.GetComponentOccurrences().OfType<ICadPartOccurrence>()) {
                part.ViewOverrideColor = color;
                part.NotifyObservers(null, DocUpdateType.ColorChanged);
            }
        }

        /// <summary>
        /// Handles the user picking a different plan source. The new table id is stored and the
        /// step selection cleared, then the tree is reloaded from the chosen source. Choosing the
        /// user-defined source while its table is empty opens the text editor straight away;
        /// choosing any other source discards pending edit text.
        /// </summary>
        private void HandleProcessPlanDataSourceChanged() {
            if (isLoadingPlanFromDataTable) return;

            var attributeId = GetUserSpecifiedProcessPlanAttributeId();
            CadScriptDocument.SetProcessPlanTableId(attributeId, true);
            MakeScriptDirty();

            viewModel.SelectedProcessStep = null;

            if (attributeId == ProcessPlanningInfo.UserDefinedProcessPlanId) {
                if (!viewModel.IsEditMode && CadScriptDocument.ProcessPlanningUserDefinedTable.Rows.Count == 0) ToggleEditing();
            }
            else {
                if (viewModel.IsEditMode) {
                    ClearPlanText();
                }
            }

            LoadPlanFromDataTable();
        }

        /// <summary>
        /// Unsaved state lives in the shared IsProjectSaved variable, so marking it here is enough
        /// for the rest of the application to see the project as changed.
        /// </summary>
        private void MakeScriptDirty() {
            commandContainer.SetVariable("IsProjectSaved", false);
        }

        /// <summary>
        /// Reacts to a new selected step. It resets placements if needed and clears the frame
        /// selection, then refilters. Unless Shift is held, the step's assigned occurrences are
        /// selected. Finally it refreshes the assign buttons and the sequence list, and clears
        /// highlights. Code-driven selection changes set ignoringOtherPcEvents so this does not run
        /// during reloads.
        /// </summary>
        private void HandleSelectedProcessStepChanged() {
            if (ignoringOtherPcEvents) return;

            ClearFramesToOrigin();

            ViewSelection.SetSelectedAnimationFrame(AnimationSequenceId.InvalidId, ViewId.InvalidId);
            UpdateFilter();

            var step = viewModel.SelectedProcessStep;

            // Holding Shift keeps the user's current part selection instead of replacing it with
            // the step's assignments; the pseudo-step has no assignments to select.
            if (step != null && (!(step is UnboundAnimationsProcessStep)) &&
                (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift) {
                CurrentSelection.MakeCurrentSelection(Product.ProcessPlanning.GetStepAssignments(step.Process).
                                                               Select(x => x.Item1).ToList());
            }

            HandleOccurrenceSelectionChange();

            RefreshAnimationSequences();
            if (viewModel.SelectedViewFilter != FilterShowPreview) UpdateFrameVisibilityForStep(step);

            AdjustAvailabilityOfProcessDescription();

            ClearProcessStepHighlighting();
        }

        private void ClearProcessStepHighlighting() {
            foreach (var step in flattenedListOfAllProcessSteps) step.IsHighlighted = false;
        }

        /// <summary>
        /// Resets all placements to their origin only when the Preview filter is active and
        /// something marked placements dirty since the last reset, so a preview never starts from a
        /// stale pose.
        /// </summary>
        private void ClearFramesToOrigin() {
            if (forceNewAnimationFrameVisibilityData && viewModel.SelectedViewFilter == FilterShowPreview) {
                commandContainer.ExecuteCommand("Trans_ResetAllPlacement", null);
                forceNewAnimationFrameVisibilityData = false;
            }
        }

        /// <summary>
        /// Preview only: applies a step's effective scene info to the render view. That means its
        /// camera, shown child occurrences, the four placement matrices of each placed occurrence,
        /// and colour overrides. It returns the shown child occurrences so UpdateFilter can include
        /// them in the tree filter. With no step, another filter, or no scene info, it returns an
        /// empty array and changes nothing.
        /// </summary>
        private ICadChildOccurrence[] UpdateFrameVisibilityForStep(ProcessStep step) {
            if (step is UnboundAnimationsProcessStep) return new ICadChildOccurrence[0];

            var allVisibility = new ICadChildOccurrence[0];
            if (step == null || viewModel.SelectedViewFilter != FilterShowPreview) return allVisibility;
            var additionalSceneInfo = Product.ProcessPlanning.GetEffectiveAdditionalSceneInfo(lateBoundProcessPlanInformation, step.Process);
            if (additionalSceneInfo != null) {
                renderView.CameraSettings = additionalSceneInfo.CameraSettings;
                allVisibility = additionalSceneInfo.VisibleChildOccurrences;
                if (allVisibility.Length > 0) {
                    renderView.ShowOrHideObjects(allVisibility.Select(x => x.Id).ToList(), EHideShowMode.EntityOnly,
                                                 false);
                }

                // The four lists are filled in the same order as idList, so index i in each list
                // belongs to the same occurrence when the render view applies them.
                var idList = new List<int>();
                var placements = new List<Matrix4x4>();
                var coordinateSystems = new List<Matrix4x4>();
                var animationPlacements = new List<Matrix4x4>();
                var animationCoordinateSystems = new List<Matrix4x4>();
                foreach (var pair in additionalSceneInfo.PlacementInfo) {
                    idList.Add(pair.Key.Id);
                    placements.Add(pair.Value.Placement);
                    coordinateSystems.Add(pair.Value.CoordinateSystem);
                    animationPlacements.Add(pair.Value.AnimationPlacement);
                    animationCoordinateSystems.Add(pair.Value.AnimationCoordinateSystem);
                }

                renderView.SetPlacements(idList, placements);
                renderView.SetCoordinateSystems(idList, coordinateSystems);
                renderView.SetAnimationPlacements(idList, animationPlacements);
                renderView.SetAnimationCoordinateSystems(idList, animationCoordinateSystems);

                foreach (var pair in additionalSceneInfo.ColorInfo) {
                    pair.Key.ViewOverrideColor = pair.Value;
                    pair.Key.NotifyObservers(null, DocUpdateType.ColorChanged);
                }
            }

            return allVisibility;
        }

        private void PartsSelectionChanged(object sender, SelectionChangedEventArgs<ISelectedItem> e) {
            HandleOccurrenceSelectionChange();
        }

        /// <summary>
        /// Recomputes which assignment buttons are enabled for the selected step and current
        /// selection. All are off with no step or a parent step. Visibility capture is allowed only
        /// unfiltered or in Preview. Add needs an available occurrence and remove needs one in use.
        /// Any selected occurrence under a collapsed ancestor, or under an ancestor already
        /// assigned to an existing step, disables both add and remove.
        /// </summary>
        private void HandleOccurrenceSelectionChange() {
            var selectedStep = viewModel.SelectedProcessStep;
            if (selectedStep == null) {
                viewModel.CanAssignAdditive = false;
                viewModel.CanAssignSubtractive = false;
                viewModel.CanAssignCurrentPartVisibility = false;
                return;
            }

            if (selectedStep.Children.Count > 0) {
                // Cannot assign to parent process steps. Only assign to steps at the lowest level of granularity.
                viewModel.CanAssignAdditive = false;
                viewModel.CanAssignSubtractive = false;
                viewModel.CanAssignCurrentPartVisibility = false;
                return;
            }

            var info = selectedStep.Process;

            viewModel.CanAssignCurrentPartVisibility = viewModel.SelectedViewFilter == FilterDoNothing ||
                                                       viewModel.SelectedViewFilter == FilterShowPreview;

            var processPlanning = Product.ProcessPlanning;
            var selectedObjects = GetSelectedObjects();
            var selectionContainsParts = false;
            var selectionContainsAssemblies = false;
            var selectionContainsAvailable = false;
            var selectionContainsInUse = false;
            var inUseIds = new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(selectedStep, true));
            var availableIds = GetIdsAvailableForStep(selectedStep);
            foreach (var cadObject in selectedObjects) {
                if (inUseIds.Contains(cadObject.Id)) {
                    selectionContainsInUse = true;
                }

                if (availableIds.Contains(cadObject.Id)) {
                    selectionContainsAvailable = true;
                }

                var dagObject = cadObject.DagComponent;
                var asAssembly = dagObject as ICadAssembly;
                if (asAssembly != null) {
                    selectionContainsAssemblies = true;
                    // A selected assembly that is not collapsed disables add and remove outright,
                    // because only collapsed assemblies are assigned as a unit.
                    if (!asAssembly.CollapseOnExport) {
                        viewModel.CanAssignAdditive = false;
                        viewModel.CanAssignSubtractive = false;
                        return;
                    }
                }
                else if (cadObject is ICadPartOccurrence) {
                    selectionContainsParts = true;
                }

                var parent = cadObject.Parent;
                // Every ancestor is checked, not only the direct parent, so a collapsed or
                // assigned assembly anywhere above blocks the assignment.
                while (parent != null) {
                    var cadAssembly = parent.DagComponent as ICadAssembly;
                    if (cadAssembly != null && cadAssembly.CollapseOnExport) {
                        // Cannot make assignments to an occurrence that has an ancestor assembly that is collapsed.
                        viewModel.CanAssignAdditive = false;
                        viewModel.CanAssignSubtractive = false;
                        return;
                    }

                    var cadAssignments = processPlanning.GetProcessStepAssignments(parent);
                    if (cadAssignments != null && cadAssignments.Any(DoesStepExist)) {
                        // Cannot assign to children of objects that are assigned to existing steps
                        viewModel.CanAssignAdditive = false;
                        viewModel.CanAssignSubtractive = false;
                        return;
                    }

                    parent = parent.Parent;
                }
            }

            viewModel.CanAssignAdditive = selectionContainsAvailable && (selectionContainsParts || selectionContainsAssemblies);
            viewModel.CanAssignSubtractive = selectionContainsInUse && (selectionContainsParts || selectionContainsAssemblies);

            // When the selection matches the step's assignments exactly, the button that would
            // change nothing is turned off. Example: the step adds occurrences 3 and 5 and exactly
            // 3 and 5 are selected, so Add is disabled; if both were removals instead, Remove is
            // disabled.
            if (viewModel.CanAssignAdditive || viewModel.CanAssignSubtractive) {
                var assignmentDictionary = processPlanning.GetStepAssignments(info).
                                                           ToDictionary(x => x.Item1, x => x.Item2);
                if (assignmentDictionary.Count == selectedObjects.Count &&
                    selectedObjects.All(assignmentDictionary.ContainsKey)) {
                    if (assignmentDictionary.Values.All(x => x)) {
                        viewModel.CanAssignAdditive = false;
                        return;
                    }
                    if (assignmentDictionary.Values.All(x => !x)) viewModel.CanAssignSubtractive = false;
                }
            }
        }

        /// <summary>
        /// Applies the selected filter to both the 3D view and the tree. Each filter computes a set
        /// of occurrence ids, shows exactly those in the view, then limits the tree to them and
        /// their ancestors. No Filter passes null, which removes the tree filter and leaves the
        /// view as it is. Tree updates are paused around the whole change.
        /// </summary>
        private void UpdateFilter() {
            var viewFilter = viewModel.SelectedViewFilter;

            treeControlObsolete.PauseUpdates();
            HashSet<int> occurrenceIds;
            var stepName = CurrentSelectedStepName();
            switch (viewFilter) {
            case FilterDoNothing:
                occurrenceIds = null;
                break;
            case FilterShowInUse:
                occurrenceIds = new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(
                                                     viewModel.SelectedProcessStep, true));
                HighlightTreeThenHideRest(occurrenceIds);
                break;
            // Preview first resets placements if needed and removes clipping planes, then shows
            // the step's buildout. It then applies the step's stored scene, whose extra shown
            // children are added to the tree set.
            case FilterShowPreview:
                ClearFramesToOrigin();
                renderView.SetClippingPlanes(new List<Plane3d>());
                var subtreeOccurrenceIds =
                    GetSubtreeOccurrenceIdsActuallyUsedInBuildout(viewModel.SelectedProcessStep, true).ToArray();
                HighlightTreeThenHideRest(subtreeOccurrenceIds);
                var frames = UpdateFrameVisibilityForStep(viewModel.SelectedProcessStep);
                occurrenceIds =
                    new HashSet<int>(subtreeOccurrenceIds.Concat(frames.Select(x => x.Id)));
                break;
            case FilterShowAvailable:
                occurrenceIds = GetIdsAvailableForStep(viewModel.SelectedProcessStep);
                HighlightTreeThenHideRest(occurrenceIds);
                break;
            case FilterShowSelectedStep:
                occurrenceIds = GetIdsInGivenStep(stepName);
                HighlightTreeThenHideRest(occurrenceIds);
                break;
            // GetIdsAvailableForStep returns a new set, so adding the step's own occurrences to it
            // here changes no shared state.
            case FilterShowSelectedStepPlusAvailable:
                occurrenceIds = GetIdsAvailableForStep(viewModel.SelectedProcessStep);
                occurrenceIds.UnionWith(GetIdsInGivenStep(stepName));
                HighlightTreeThenHideRest(occurrenceIds);
                break;
            default:
                throw new NotImplementedException("Filter " + viewFilter + " not supported.");
            }

            FilterTreeView(occurrenceIds);

            treeControlObsolete.ResumeUpdates();
        }

        /// <summary>
        /// Available means every part occurrence and every collapsed-assembly occurrence in the
        /// product, minus those already in the step's buildout. With no step the buildout is empty,
        /// so everything assignable is available; with no product the result is empty.
        /// </summary>
        private HashSet<int> GetIdsAvailableForStep(ProcessStep step) {
            var illegalIds = new HashSet<int>(GetSubtreeOccurrenceIdsActuallyUsedInBuildout(step, true));
            var allIds = Product != null
                             ? Product.Occurrences.Where(o => o is ICadPartOccurrence ||
                                                              ((ICadAssemblyOccurrence)o).ReferencedAssembly.CollapseOnExport)
                                      .Select(o => o.Id)
                             : new int[0];
            var stepIds = new HashSet<int>(allIds);
            stepIds.ExceptWith(illegalIds);
            return stepIds;
        }

        /// <summary>
        /// Null clears the tree filter. Otherwise each id's ancestors are added so matching items
        /// keep their path in the tree, and the passed set itself is widened with them. Items whose
        /// CadEntityType has any bit of the fixed mask pass regardless of id.
        /// </summary>
        private void FilterTreeView(HashSet<int> occurrenceIds) {
            if (occurrenceIds == null) {
                treeControl.TreeVisibilityFilter = null;
            }
            else {
                var highlighted = new HashSet<int>();
                foreach (var id in occurrenceIds) {
                    var first = (ICadOccurrence)Product.OccurrenceById(id) ?? Product.ChildOccurrenceById(id);
                    for (ICadOccurrence ancestor = first.Parent; ancestor != null; ancestor = ancestor.Parent) {
                        highlighted.Add(ancestor.Id);
                    }
                }

                occurrenceIds.UnionWith(highlighted);
                treeControl.TreeVisibilityFilter = x => x != null && (occurrenceIds.Contains(x.EntityId) ||
                                                                      ((int)x.CadEntityType & 201384960) != 0);
            }

            treeControl.RefreshTreeFilter();
        }

        /// <summary>
        /// Keeps ExpandedLevel between 0 and one below maxLevelFound, then expands every step whose
        /// ActualLevel is at most that value. Example: with maxLevelFound 3, a request for 5 is set
        /// back to 2; with 2, steps at depths 1 and 2 are expanded and depth-3 leaves have nothing
        /// to expand. A pass that clamps the value does not change expansion itself.
        /// </summary>
        private void HandleExpandedLevelChanged() {
            if (viewModel.ExpandedLevel < 0 || maxLevelFound == 0) {
                viewModel.ExpandedLevel = 0;
            }
            else if (viewModel.ExpandedLevel > maxLevelFound - 1) {
                viewModel.ExpandedLevel = maxLevelFound - 1;
            } else {
                foreach (var step in flattenedListOfAllProcessSteps) {
                    step.IsExpanded = step.ActualLevel <= viewModel.ExpandedLevel;
                }
            }
        }

        private void ExpandLess() {
            viewModel.ExpandedLevel--;
        }

        private void ExpandMore() {
            viewModel.ExpandedLevel++;
        }

        /// <summary>
        /// Makes the view show exactly the requested occurrences by diffing them against what is
        /// visible now. Example: visible {1,2,3} and requested {2,4} hides 1 and 3 and shows 4,
        /// leaving 2 untouched. Nothing happens without a root assembly.
        /// </summary>
        private void HighlightTreeThenHideRest(IEnumerable<int> visibleCadOccurrenceIds) {
            if (Product?.RootAssembly == null) return;
            var visibleIds = new HashSet<int>(treeObjectProvider.GetVisibleOrPartiallyVisiblePartOccurrenceIdsOrGdtOccurrenceIdsOrSupplementalGeometryOccurrenceIds());
            var rightIds = new HashSet<int>(visibleCadOccurrenceIds);
            var notVisibleIds = rightIds.Where(id => !visibleIds.Contains(id));
            var notInTreeIds = visibleIds.Where(id => !rightIds.Contains(id));
            renderView.HideThenShowObjects(notInTreeIds.ToList(), notVisibleIds.ToList(), false,
                                           EHideShowMode.EntityAndChildren);
        }

        /// <summary>
        /// Finds part occurrences that belong to a step, directly or through an ancestor. For each
        /// non-assembly occurrence it climbs parents until it meets assignments naming a known
        /// step, then includes it if any of those names is this step. An occurrence assigned
        /// directly to a known step is never attributed to an ancestor's step.
        /// </summary>
        private HashSet<int> GetIdsInGivenStep(LinkingText stepName) {
            var retVal = new HashSet<int>();
            var product = Product;
            if (product == null) return new HashSet<int>();
            var ppi = product.ProcessPlanning;
            foreach (var occurrence in product.Occurrences) {
                if (occurrence.DagComponent is ICadAssembly) continue;
                var steps = ppi.GetProcessStepAssignments(occurrence).ToArray();
                var parent = occurrence.Parent;
                while (parent != null && (steps.Length == 0 || steps.All(a => !allProcessSteps.ContainsKey(a.Item1)))) {
                    steps = ppi.GetProcessStepAssignments(parent).ToArray();
                    parent = parent.Parent;
                }

                if (steps.Any(a => a.Item1 == stepName)) {
                    retVal.Add(occurrence.Id);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The null and pseudo-step guards give an empty list, so callers can pass the current
        /// selection without checking it; the plan is queried using the late-bound information from
        /// the last load.
        /// </summary>
        private IEnumerable<int> GetSubtreeOccurrenceIdsActuallyUsedInBuildout(ProcessStep step, bool visible = true) {
            if (step == null || (step is UnboundAnimationsProcessStep)) return new int[0];
            return Product.ProcessPlanning.GetOccurrenceIdsInBuildout(lateBoundProcessPlanInformation, step.Process, step.UserSpecifiedLevel, visible);
        }

        /// <summary>
        /// Returns the ids of the occurrences the step removes, those whose assignment has Item2
        /// false; it is used to widen the visibility map for frames other than the step's final
        /// one.
        /// </summary>
        private IEnumerable<int> GetSubtreeVisibilityAndVisibilityState(ProcessStep step) {
            if (step == null || (step is UnboundAnimationsProcessStep)) return new int[0];
            return Product.ProcessPlanning.GetStepAssignments(step.Process).
                           Where(x => !x.Item2).
                           Select(x => x.Item1.Id);
        }

        /// <summary>
        /// Brings the view model's sequence list in line with the sequences bound to the selected
        /// step. It removes and unsubscribes stale ones, then adds and subscribes new ones, and
        /// puts them in document order. Nothing happens while a project is opening.
        /// </summary>
        private void RefreshAnimationSequences() {
            if (isOpeningProject) return;

            var currentSequences = viewModel.AnimationSequences;
            var cadScriptDocument = CadScriptDocument;
            if (cadScriptDocument != null) {
                var seqs = GetSequencesForSelectedStep(viewModel.SelectedProcessStep);
                // The loop runs over a copy so entries can be removed from the live collection
                // while it goes.
                foreach (var sequence in new ObservableCollection<IAnimationSequence>(currentSequences)) {
                    if (seqs.All(s => s.Id != sequence.Id)) RemoveAndUnsubscribeFromSequence(currentSequences, sequence);
                }

                foreach (var addedSeq in seqs.Where(s => !currentSequences.Contains(s))) {
                    currentSequences.Add(addedSeq);
                    addedSeq.SequenceChanged += AnimationSequenceChanged;
                }

                var sortedSeqs = new List<IAnimationSequence>(currentSequences);
                sortedSeqs.Sort((s, t) => cadScriptDocument.Animations.IndexOf(s) - cadScriptDocument.Animations.IndexOf(t));
                // The list is rebuilt only when some position differs from document order, so an
                // unchanged order leaves the bound collection untouched.
                if (sortedSeqs.Where((s, i) => s != currentSequences[i]).Any()) {
                    currentSequences.Clear();
                    foreach (var sortedSequence in sortedSeqs) {
                        currentSequences.Add(sortedSequence);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the sequences to show for a step. The pseudo-step gets every sequence whose
        /// binding is not valid for the current table. A real step gets those whose key equals the
        /// step name and whose column equals the step's source column.
        /// </summary>
        private IAnimationSequence[] GetSequencesForSelectedStep(ProcessStep step) {
            var isUnboundStep = step is UnboundAnimationsProcessStep;
            var stepName = step == null ? null : step.Process;
            var sourceColumnName = step == null ? null : step.SourceColumnName;
            var table = WorkInstructionDataTable;
            return CadScriptDocument.Animations.Select(x => new {Sequence = x, Binding = x.WorkInstructionBinding})
                                    .Where(
                                        x =>
                                        isUnboundStep && !x.Binding.IsValid(table) ||
                                        (!isUnboundStep && object.Equals(LinkingText.From(x.Binding.KeyValue), stepName) &&
                                         object.Equals(
                                             x.Binding.ColumnName, sourceColumnName))).Select(x => x.Sequence).ToArray();
        }

        /// <summary>
        /// At the start of an open-project command, all sequences are detached and unsubscribed so
        /// the old project's sequences raise no events into this tab. Refreshing is blocked until
        /// the command completes.
        /// </summary>
        private void CommandExecuting(object sender, CommandExecuteEventArgs e) {
            if (e.CommandInstanceName == "Trans_OpenProject") {
                isOpeningProject = true;
                var currentSequences = viewModel.AnimationSequences;
                if (currentSequences != null) {
                    // Iterate through over copy so that we can modify the original collection
                    foreach (var animationSequence in new ObservableCollection<IAnimationSequence>(currentSequences)) {
                        RemoveAndUnsubscribeFromSequence(currentSequences, animationSequence);
                    }
                }
            }
        }

        /// <summary>
        /// Re-syncs the tab after commands run elsewhere. Project-level commands drop the
        /// visibility cache, reload the plan and clear the opening flag, then refresh sequences and
        /// clear the frame selection. Attribute commands only reload. Reorganise commands re-check
        /// collapsed-assembly assignments. Frame and visibility commands recompute animation
        /// problems.
        /// </summary>
        private void CommandExecuted(object sender, CommandExecuteEventArgs e) {
            var name = e.CommandName;
            switch (name) {
            case "NewProject":
            case "RefreshAll":
            case "ImportFile":
            case "OpenProject":
            case "RefreshImport":
            case "AddUpdateAttributesInRecipe":
                pendingAnimationFrameVisibilityData.Clear();

                viewModel.CanAddAnimations = Product != null && Product.PartCount > 0;

                ClearPlanText();
                LoadPlanFromDataTable();
                HandleOccurrenceSelectionChange();
                // The flag is cleared only after LoadPlanFromDataTable, whose own refresh was
                // skipped while opening, so the explicit refresh that follows is the one that
                // fills the sequence list.
                isOpeningProject = false;
                RefreshAnimationSequences();

                viewModel.SelectedAnimationFrameInfo = new AnimationSequenceFrameInfo(null, null);
                UpdateFrameDirtyFlags(null);
                break;
            case "ClearChangeAttributesAction":
            case "RemoveAttributes":
            case "ChangeAttributes":
                LoadPlanFromDataTable();
                break;
            case "ApplyReorganizeAction":
            case "ClearReorganizeAction":
                EnforceAssemblyCollapsedAssignmentPolicy();
                HandleOccurrenceSelectionChange();
                break;
            case "UpdateAnimationFrame":
            case "InsertDuplicateAnimationFrame":
                UpdateFrameVisibilityForStep(viewModel.SelectedProcessStep, new Dictionary<int, ICadOccurrence[]>());
                break;
            case "MakeHiddenInAnimationSequence":
            case "Trans_MakeHiddenInAllAnimationSequences":
            case "MakeVisibleInAnimationSequence":
            case "Trans_MakeVisibleInAllAnimationSequences":
                // Visibility changes in any sequence can affect any step, so problem flags are
                // recomputed for every step, each with a fresh cache.
                foreach (ProcessStep step in flattenedListOfAllProcessSteps) {
                    UpdateFrameVisibilityForStep(step, new Dictionary<int, ICadOccurrence[]>());
                }

                break;
            }

            // The flag silences only the step-change handler while the selection is cleared; the
            // filter reset still runs UpdateFilter through the view-model handler.
            if (e.CommandName == "NewProject" || e.CommandName == "OpenProject") {
                ignoringOtherPcEvents = true;
                viewModel.SelectedProcessStep = null;
                viewModel.SelectedViewFilter = FilterDoNothing;
                ignoringOtherPcEvents = false;
            }
        }

        /// <summary>
        /// Assignments are only allowed on collapsed assemblies, so after a reorganise each
        /// occurrence of an assembly that is no longer collapsed loses its assignments to existing
        /// steps. The user is told which were removed. Nothing is committed or shown when nothing
        /// changed.
        /// </summary>
        private void EnforceAssemblyCollapsedAssignmentPolicy() {
            if (Product == null) return;

            var unassignments = new Dictionary<string, LinkingText>();

            var processPlanningInformation = Product.ProcessPlanning;
            foreach (var assembly in Product.Assemblies.Where(x => !x.CollapseOnExport)) {
                foreach (var occurrence in Product.GetOccurrencesForEntity(assembly.Id)) {
                    foreach (var stepName in processPlanningInformation.GetProcessStepAssignments(occurrence).Select(x => x.Item1)) {
                        if (!allProcessSteps.ContainsKey(stepName)) continue;
                        if (CadScriptDocument.UnassignFromProcessStep(stepName, occurrence, Product)) {
                            // The report is keyed by occurrence name; a missing name becomes an
                            // empty string, and when one name loses several steps only the last
                            // step is listed.
                            var occurrenceName = ((string)occurrence.GetAttributeValue(StandardAttributeIds.OccurrenceName)) ?? "";
                            unassignments[occurrenceName] = stepName;
                        }
                    }
                }
            }

            if (unassignments.Count == 0) return;

            CadScriptDocument.ExecuteProcessPlanningCommand();

            var errorMessage = unassignments.Aggregate(
                "The following unassignment has been made because the assembly is no longer collapsed:\r\n",
                (msg, kvp) => msg + "Occurrence '" + kvp.Key + "', Process Step '" + kvp.Value + "'\r\n");
            LoadPlanFromDataTable();
            userInputService.HandlePostToolApply(CoreScriptOutputArgs.SucceededArgs, true);
            userInputService.ShowErrorMessage(errorMessage);
        }

        /// <summary>
        /// Rebuilds the step tree, lookup and list from the current table. It restores the
        /// previously selected step by name, or clears the selection if the name is gone. It then
        /// flags parent steps that carry assignments and expands to the deepest parent level. Scene
        /// info stored for step names no longer in the plan is dropped.
        /// </summary>
        private void LoadPlanFromDataTable() {
            if (isLoadingPlanFromDataTable) return;
            isLoadingPlanFromDataTable = true;

            maxLevelFound = 0;
            var currentStepName = CurrentSelectedStepName();
            var planItems = viewModel.ProcessPlan;
            // Clearing the bound list may reset the selected step; the flag keeps
            // HandleSelectedProcessStepChanged from reacting to it.
            ignoringOtherPcEvents = true;
            planItems.Clear();
            ignoringOtherPcEvents = false;

            allProcessSteps.Clear();
            flattenedListOfAllProcessSteps.Clear();
            var stack = new Stack<ProcessStep>();
            lateBoundProcessPlanInformation = Product == null
                                                  ? new LateBoundProcessPlanInformation(null, null, null)
                                                  : Product.ProcessPlanning.
                                                            GetLateBoundProcessPlanInformation(Product
                                                                                              );
            EnsureCadScriptDocumentIsInitializedWithProcessPlanSources(out var id);
            // The plan is read-only, through IsReadOnly, whenever its source is anything other
            // than the user-defined table.
            var isUserDefined = id != ProcessPlanningInfo.UserDefinedProcessPlanId;
            viewModel.IsReadOnly = isUserDefined;

            AdjustAvailabilityOfProcessDescription();

            PopulatePlanItemsAndBindings(lateBoundProcessPlanInformation.Table, stack, planItems);

            if (currentStepName != null) {
                allProcessSteps.TryGetValue(currentStepName, out var processStep);
                ignoringOtherPcEvents = true;
                viewModel.SelectedProcessStep = processStep;
                ignoringOtherPcEvents = false;
            }
            else {
                ignoringOtherPcEvents = true;
                viewModel.SelectedProcessStep = null;
                ignoringOtherPcEvents = false;
            }

            RefreshAnimationSequences();

            // A step with both children and assignments is marked bad, because assignments belong
            // only on leaf steps.
            foreach (var step in flattenedListOfAllProcessSteps) {
                step.HasBadAssignment = step.Children.Count > 0 && step.HasAssignments;
            }

            viewModel.ExpandedLevel = maxLevelFound - 1;

            var foundAdditionalSceneInfo = false;
            if (Product?.ProcessPlanning != null && Product.ProcessPlanning.AdditionalSceneInfoCollection != null) {
                foreach (var camDetail in Product.ProcessPlanning.AdditionalSceneInfoCollection) {
                    // Any scene-info key that names no step in the rebuilt list is cleared, so
                    // renamed or deleted steps do not keep orphaned cameras and placements.
                    if (flattenedListOfAllProcessSteps.FindIndex(x => camDetail.Key.Equals(x.Process)) < 0) {
                        CadScriptDocument.ChangeProcessStepSceneInfo(camDetail.Key, null);
                        foundAdditionalSceneInfo = true;
                    }
                }
            }

            // The guard is released before committing, so a reload that follows from the commit is
            // not skipped.
            isLoadingPlanFromDataTable = false;

            if (foundAdditionalSceneInfo) {
                CadScriptDocument.ExecuteProcessPlanningCommand();
                MakeScriptDirty();
            }
        }

        /// <summary>
        /// Descriptions can be edited only for a selected step of a user-defined plan, and not
        /// while the text editor is open.
        /// </summary>
        private void AdjustAvailabilityOfProcessDescription() {
            viewModel.IsDescriptionReadOnly = viewModel.IsReadOnly || viewModel.SelectedProcessStep == null || viewModel.IsEditMode;
        }

        /// <summary>
        /// Rebuilds the data-source choices and selects the one matching the product's plan id. The
        /// list holds an empty entry, the user-defined entry, then the display name of each
        /// workspace attribute of DataTable type. It reports the matching id, or InvalidId when
        /// there is no product or the stored attribute is unknown.
        /// </summary>
        private void EnsureCadScriptDocumentIsInitializedWithProcessPlanSources(
            out DynamicAttributeId processPlanAttributeId) {
            if (Product?.RootAssembly == null || CadScriptDocument == null) {
                processPlanAttributeId = DynamicAttributeId.InvalidId;
                viewModel.ProcessPlanDataSources.Clear();
                viewModel.ProcessPlanDataSource = null;
                return;
            }

            viewModel.ProcessPlanDataSource = null;
            viewModel.ProcessPlanDataSources.Clear();
            viewModel.ProcessPlanDataSources.Add("");
            viewModel.ProcessPlanDataSources.Add("Create Process Steps Here");
            foreach (var attributeType in
                     StandardDynamicObjectTypes.WorkspaceType.Attributes.
                                                Where(x => x.DataType == typeof(DataTable))) {
                viewModel.ProcessPlanDataSources.Add(attributeType.DisplayName);
            }

            if (Product.ProcessPlanning.ProcessPlanAttributeId == ProcessPlanningInfo.UserDefinedProcessPlanId) {
                viewModel.ProcessPlanDataSource = "Create Process Steps Here";
                processPlanAttributeId = ProcessPlanningInfo.UserDefinedProcessPlanId;
            }
            else {
                var attributeType =
                    StandardDynamicObjectTypes.WorkspaceType.GetAttribute(Product.ProcessPlanning.ProcessPlanAttributeId);
                if (attributeType != null) {
                    viewModel.ProcessPlanDataSource = attributeType.DisplayName;
                    processPlanAttributeId = attributeType.Id;
                }
                else {
                    viewModel.ProcessPlanDataSource = "";
                    processPlanAttributeId = DynamicAttributeId.InvalidId;
                }
            }
        }

        /// <summary>
        /// Turns table rows into steps, numbering them with j in list order, and rebuilds the
        /// orphaned-assignment list. When any sequence's binding is invalid for this table, the
        /// pseudo-step is added first to hold those sequences, and it counts toward
        /// ProcessPlanItemsCount.
        /// </summary>
        private void PopulatePlanItemsAndBindings(DataTable table, Stack<ProcessStep> stack,
                                                  BindingList<ProcessStep> candidateWhereAllProcessStepsAreRoots) {
            var j = 0;
            var workInstructionToSequenceMap =
                new Dictionary<KeyCellBinding, bool>();

            if (CadScriptDocument.Animations.Any(x => !x.WorkInstructionBinding.IsValid(table))) {
                // If there exists a sequence that is not valid for this data table, then graft in an UnboundAnimationsProcessStep.
                var unboundAnimationsProcessStep = new UnboundAnimationsProcessStep(viewModel);
                candidateWhereAllProcessStepsAreRoots.Add(unboundAnimationsProcessStep);
                allProcessSteps.Add(unboundAnimationsProcessStep.Process, unboundAnimationsProcessStep);
                flattenedListOfAllProcessSteps.Add(unboundAnimationsProcessStep);
                j++;
            }
            viewModel.OrphanedStepAssignments.Clear();

            // A single cache is shared by all rows in this load, so occurrences already resolved
            // for one step's animations are reused for the next.
            var pendingSequenceAssignments = new Dictionary<int, ICadOccurrence[]>();
            if (table != null) {
                foreach (var sequence in CadScriptDocument.Animations) {
                    workInstructionToSequenceMap[sequence.WorkInstructionBinding] = true;
                }

                // A Level column is used only if it exists with one of these types; otherwise
                // every step gets level 1 and the plan is flat.
                var foundLevelColumn = table.Columns.Contains("Level") &&
                                      (table.Columns["Level"].DataType == typeof(int) ||
                                       table.Columns["Level"].DataType == typeof(double) ||
                                       table.Columns["Level"].DataType == typeof(string) ||
                                       table.Columns["Level"].DataType == typeof(LinkingText));
                var firstColumnName = table.Columns.Count > 0 ? table.Columns[0].ColumnName : null;
                if (firstColumnName != null) {
                    var processPlanningInformation = Product.ProcessPlanning;
                    
                    for (var i = 0; i < table.Rows.Count; i++) {
                        var dataRow = table.Rows[i];
                        var processStepName = LinkingText.From(dataRow[0]);
                        // A repeated step name is skipped without using a j value, so only the
                        // first row with a name becomes a step.
                        if (allProcessSteps.ContainsKey(processStepName)) continue;

                        var hasAssignments = processPlanningInformation.HasAssignments(processStepName);
                        var newProcessStep = CreateProcessStepForRow(table, stack, candidateWhereAllProcessStepsAreRoots, foundLevelColumn, dataRow,
                                                                     processStepName, j, firstColumnName,
                                                                     workInstructionToSequenceMap, hasAssignments);
                        j++;

                        allProcessSteps.Add(processStepName, newProcessStep);
                        flattenedListOfAllProcessSteps.Add(newProcessStep);
                        UpdateFrameVisibilityForStep(newProcessStep, pendingSequenceAssignments);
                    }
                }

                // Step names that hold assignments but have no row in the table are orphaned; the
                // user can select their occurrences or have them cleared.
                foreach (var processStepName in Product.ProcessPlanning.AssignedSteps) {
                    if (!allProcessSteps.ContainsKey(processStepName)) viewModel.OrphanedStepAssignments.Add(processStepName);
                }
            }

            viewModel.IsOrphanedStepAssignmentsEnabled = viewModel.OrphanedStepAssignments.Count > 0;
            viewModel.ProcessPlanItemsCount = j;
        }

        /// <summary>
        /// Builds one step from a row and places it in the tree. Without a Description column, the
        /// description joins columns 1 onward with ", "; columns Step, A, B give "a, b". In a
        /// one-column table it falls back to the step name.
        /// </summary>
        private ProcessStep CreateProcessStepForRow(DataTable table, Stack<ProcessStep> stack,
                                                    BindingList<ProcessStep> candidateWhereAllProcessStepsAreRoots, bool foundLevelColumn, DataRow dataRow,
                                                    LinkingText processStepName, int j, string firstColumnName,
                                                    Dictionary<KeyCellBinding, bool> workInstructionToSequenceMap,
                                                    bool hasAssignments) {
            var level = GetLevelForCurrentRow(foundLevelColumn, dataRow);

            LinkingText description = null;
            if (table.Columns.Contains("Description")) {
                description = LinkingText.From(dataRow["Description"]);
            }
            else {
                description = new LinkingText();
                for (var columnIndex = 1; columnIndex < table.Columns.Count - 1; columnIndex++) {
                    description.Add(dataRow[columnIndex] + ", ");
                }

                description.Add(dataRow[table.Columns.Count - 1].ToString());
            }

            var hasAdditionalSceneInfo =
                Product.ProcessPlanning.GetAdditionalSceneInfo(processStepName) != null;
            var newProcessStep = new ProcessStep(viewModel, processStepName, level, j,
                                                 hasAssignments, firstColumnName, description,
                                                 hasAdditionalSceneInfo);

            var levelBeingInvestigated =
                AddProcessStepAndFigureOutThisLevelsPosition(stack,
                                                             candidateWhereAllProcessStepsAreRoots,
                                                             newProcessStep, level);
            newProcessStep.ActualLevel = levelBeingInvestigated;
            // The map is used as a set of bindings; the step has animation when some sequence is
            // bound to its first-column name.
            newProcessStep.HasAnimation = workInstructionToSequenceMap.ContainsKey(
                new KeyCellBinding(firstColumnName, processStepName));
            return newProcessStep;
        }

        /// <summary>
        /// A value that does not parse as a whole number falls back to level 1. A double 2.0 prints
        /// as "2" and gives 2, while 2.5 prints as "2.5", fails and gives 1; the same fallback
        /// applies when there is no Level column.
        /// </summary>
        private static int GetLevelForCurrentRow(bool foundLevelColumn, DataRow dataRow) {
            if (foundLevelColumn) {
                try {
                    return Convert.ToInt32(dataRow["Level"].ToString());
                }
                catch (Exception) {
                    Console.WriteLine("could not get level");
                }
            }

            return 1;
        }

        /// <summary>
        /// Builds the tree from row levels with a stack of open ancestors. A deeper level nests
        /// under the top of the stack; otherwise the stack pops until a shallower ancestor remains.
        /// Levels 1,2,2,1,3 make A a root with children B and C, D a root, and E a child of D. The
        /// returned stack depth becomes ActualLevel, so E gets 2 although its row says 3.
        /// </summary>
        private int AddProcessStepAndFigureOutThisLevelsPosition(Stack<ProcessStep> stack, BindingList<ProcessStep> listOfAllProcessSteps, ProcessStep newProcessStep, int level) {
            if (stack.Count == 0) {
                listOfAllProcessSteps.Add(newProcessStep);
                stack.Push(newProcessStep);
            }
            else {
                if (level > stack.Peek().UserSpecifiedLevel) {
                    stack.Peek().AddChild(newProcessStep);
                    stack.Push(newProcessStep);
                }
                else {
                    do {
                        stack.Pop();
                    }
                    while (stack.Count > 0 && level <= stack.Peek().UserSpecifiedLevel);

                    if (stack.Count == 0) {
                        listOfAllProcessSteps.Add(newProcessStep);
                    }
                    else {
                        stack.Peek().AddChild(newProcessStep);
                    }

                    stack.Push(newProcessStep);
                }
            }

            return FigureOutThisLevelsPosition(stack);
        }

        /// <summary>
        /// The stack depth after placing a step is its nesting depth; the largest depth seen in the
        /// load is recorded in maxLevelFound.
        /// </summary>
        private int FigureOutThisLevelsPosition(Stack<ProcessStep> stack) {
            var stackCount = stack.Count;
            if (stackCount > maxLevelFound) maxLevelFound = stackCount;
            return stackCount;
        }

        /// <summary>
        /// When the update command's CanExecute changes, the selected frame's dirty state follows
        /// it. The per-frame flags are then recomputed so only that frame shows as dirty.
        /// </summary>
        private void UpdateCommand_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "CanExecute") {
                ViewSelection.IsAnimationFrameDirty = updateAnimationFrameCommand.CanExecute;
                UpdateFrameDirtyFlags(null);
            }
        }

        /// <summary>
        /// Restores a missing frame selection from the stored ids and puts the frame's camera back.
        /// It then runs the registered update command by name, which writes the current view into
        /// the selected frame.
        /// </summary>
        private void AnimationFrameUpdateAndPersist(AnimationSequenceFrameInfo sequenceFrameInfo) {
            if (ViewSelection.LatestSelectionType == ViewSelection.SelectionType.None) {
                ViewSelection.SetSelectedAnimationFrame(ViewSelection.AnimationSequenceId, ViewSelection.AnimationFrameContainedViewId);
            }

            ApplyFrameCamera(ViewSelection.AnimationSequenceId, ViewSelection.AnimationFrameContainedViewId);
            commandContainer.ExecuteCommand("Trans_UpdateAnimationFrame", null);
        }

        /// <summary>
        /// Stores the targeted frame's view id in the shared context variable read by frame
        /// commands; a null frame stores InvalidId so those commands find no context.
        /// </summary>
        private void ExecuteSetAnimationFrameContextItem(AnimationSequenceFrameInfo sequenceFrameInfo) {
            var contextViewId = ViewId.InvalidId;
            if (sequenceFrameInfo.Frame != null) {
                contextViewId = sequenceFrameInfo.Frame.ContainedView.ViewId;
            }

            commandContainer.SetVariable("ContextAnimationFrame", contextViewId);
        }

        /// <summary>
        /// Ignored during playback, when no frame is selected, or with no product; otherwise it
        /// selects the frame without clearing first.
        /// </summary>
        private void HandleSelectedAnimationFrameInfoChanged() {
            if (playingSequence != null || viewModel.SelectedAnimationFrameInfo.Frame == null || Product == null) return;

            UpdateAnimationSelection(false, viewModel.SelectedAnimationFrameInfo.Sequence,
                                     viewModel.SelectedAnimationFrameInfo.Frame);
        }

        private void ExecuteAnimationFrameUpdateCommand(AnimationSequenceFrameInfo sequenceFrameInfo) {
            if (sequenceFrameInfo.Frame == null) return;

            UpdateAnimationSelection(true, sequenceFrameInfo.Sequence, sequenceFrameInfo.Frame);
        }

        /// <summary>
        /// Clicking a frame other than the selected one selects it and applies its camera. Clicking
        /// the selected frame again only restores its camera, and only when it has unsaved view
        /// changes.
        /// </summary>
        private void HandleAnimationFrameClicked(AnimationSequenceFrameInfo sequenceFrameInfo) {
            if (sequenceFrameInfo.Frame != null) {
                if (ViewSelection.LatestSelectionType == ViewSelection.SelectionType.None ||
                    sequenceFrameInfo.Frame.ContainedView.ViewId != ViewSelection.AnimationFrameContainedViewId) {
                    UpdateAnimationSelection(true, sequenceFrameInfo.Sequence, sequenceFrameInfo.Frame);
                }
                else {
                    if (ViewSelection.IsAnimationFrameDirty) {
                        GoToFrameCamera(sequenceFrameInfo.Sequence, sequenceFrameInfo.Frame);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a sequence for the selected step, named like "Step A Sequence 2" and unique
        /// among that step's sequences. It is bound to the table's first column and the step name,
        /// or is unnamed and unbound with no step. Its frame list starts with the single
        /// placeholder slot that new frames are inserted before.
        /// </summary>
        private void AddAnimationSequence() {
            var targetStep = viewModel.SelectedProcessStep;

            string dataSourceName = null;
            var wiTable = WorkInstructionDataTable;
            if (wiTable != null) {
                dataSourceName = wiTable.Columns[0].ColumnName;
            }

            var sequencesForTarget = GetSequencesForSelectedStep(targetStep);
            string name = "";
            if (targetStep != null) {
                name = NameHelpers.GenerateNextName(sequencesForTarget.Select(s => s.Name),
                                                    string.Format("{0} Sequence {1}", targetStep.Process,
                                                                  sequencesForTarget.Length + 1), false);
            }

            var animationSequence = new AnimationSequence(AnimationSequenceId.NewId(), name,
                                                          new ObservableCollection<IAnimationFrame> { null },
                                                          new KeyCellBinding(dataSourceName, targetStep?.Process));

            CadScriptDocument.AddAnimationSequence(animationSequence, Product);

            commandContainer.SetVariable("IsProjectSaved", false);
            LoadPlanFromDataTable();
            RefreshAnimationSequences();
        }

        /// <summary>
        /// Maps the chosen display name back to an attribute id, taking the first match; the
        /// user-defined label maps to its own id and no match gives InvalidId.
        /// </summary>
        private DynamicAttributeId GetUserSpecifiedProcessPlanAttributeId() {
            if (viewModel.ProcessPlanDataSource == "Create Process Steps Here") {
                return ProcessPlanningInfo.UserDefinedProcessPlanId;
            }

            return StandardDynamicObjectTypes.WorkspaceType.Attributes.FirstOrDefault(IsAttributeNameSameAsDataSource)
                                             ?.Id ?? DynamicAttributeId.InvalidId;
        }

        /// <summary>
        /// Resolves the active plan table: the script document's table for the user-defined id,
        /// otherwise the workspace attribute value. It is null when there is no document, no valid
        /// id, no product, or the attribute is missing or is not a DataTable.
        /// </summary>
        private DataTable WorkInstructionDataTable {
            get {
                var scriptDocument = CadScriptDocument;
                if (scriptDocument == null) return null;
                var dynamicAttributeId = scriptDocument.ProcessPlanAttributeId;
                if (dynamicAttributeId == DynamicAttributeId.InvalidId) return null;
                if (dynamicAttributeId == ProcessPlanningInfo.UserDefinedProcessPlanId)
                    return scriptDocument.ProcessPlanningUserDefinedTable;
                if (Product == null) return null;
                if (!Product.Workspace.HasAttribute(dynamicAttributeId)) return null;
                return Product.Workspace.GetAttributeValue(dynamicAttributeId) as DataTable;
            }
        }

        /// <summary>
        /// Removal and unsubscription go together so a sequence left out of the list raises no more
        /// change events into this tab.
        /// </summary>
        private void RemoveAndUnsubscribeFromSequence(ICollection<IAnimationSequence> sequences, IAnimationSequence sequence) {
            sequences.Remove(sequence);
            sequence.SequenceChanged -= AnimationSequenceChanged;
        }

        /// <summary>
        /// Sequences with only the placeholder slot are deleted without asking; any real frame
        /// triggers a confirmation, and declining changes nothing.
        /// </summary>
        private void RemoveSequence(IAnimationSequence seqBeingDeleted) {
            var doRemoval = true;

            if (seqBeingDeleted.Frames.Count > 1) {
                doRemoval = userInputService.AskYesNoQuestion(
                    "Are you sure you want to delete this animation sequence?", "Delete?");
            }

            if (doRemoval) {
                CadScriptDocument.RemoveAnimationSequence(seqBeingDeleted.Id, Product);
                commandContainer.SetVariable("IsProjectSaved", false);
                LoadPlanFromDataTable();
                RefreshAnimationSequences();
            }
        }

        /// <summary>
        /// Lets the user rebind a sequence to a table row. Remove clears both binding parts, and a
        /// cancelled dialog leaves the binding unchanged. A commit binds to the first column's name
        /// and the chosen row's first cell, or to a null key when no row was chosen.
        /// </summary>
        private void BrowseForWorkInstruction(IAnimationSequence sequence) {
            var dataTable = WorkInstructionDataTable;
            var dialog = new DataTableAndRowPicker();
            dialog.InitializeData(sequence.WorkInstructionBinding, dataTable);
            dialog.ShowDialog();

            if (dialog.Remove) {
                sequence.WorkInstructionBinding = new KeyCellBinding(null, null);
                LoadPlanFromDataTable();
                RefreshAnimationSequences();
                return;
            }

            if (!dialog.CommitChanges) return;
            string dataSourceName = null;
            object processStepName = null;
            if (dataTable != null && dataTable.Columns.Count > 0) {
                dataSourceName = dataTable.Columns[0].ColumnName;
                var row = dialog.SelectedRow;
                if (row != null) {
                    processStepName = row[0];
                }
            }

            sequence.WorkInstructionBinding = new KeyCellBinding(dataSourceName, LinkingText.From(processStepName));
            LoadPlanFromDataTable();
            RefreshAnimationSequences();
        }

        /// <summary>
        /// Nothing plays for a product without parts; a sequence with real frames has its first
        /// frame switched to use its own camera before playback starts.
        /// </summary>
        private void PlayAnimation(IAnimationSequence sequence) {
            if (Product.PartCount == 0) return;
            if (sequence.Frames.Count > 1 && !sequence.Frames[0].UseThisCamera) sequence.Frames[0].UseThisCamera = true;
            animationEngine.Play(Product.GetAnimation(sequence.Id));
        }

        private void StopAnimation() {
            if (animationEngine.IsPlaying) animationEngine.Pause();
        }

        /// <summary>
        /// Captures the current view as a new frame and inserts it just before the trailing
        /// placeholder, so it becomes the last real frame. The capture is refused when it would
        /// target entities under a collapsed assembly. The new frame is selected with
        /// view-selection updates suspended, and problem flags are recomputed afterwards.
        /// </summary>
        private void AddAnimationFrame(IAnimationSequence sequence) {
            var error = viewFactory.CheckIfCurrentViewCanBeCaptured(renderController.MvcView, treeObjectProvider,
                                                                    appController.CadDocument, CadScriptDocument);
            if (error == ViewFactory.Error.CannotTargetEntitiesUnderCollapsedAssembly) {
                userInputService.ShowErrorMessage("Entities under collapsed assemblies cannot be used in views or animations. " +
                                                  "If you un-collapse the assembly, you will be able to target those entities " +
                                                  "individually.", "Cannot use entities under collapsed assemblies");
                return;
            }

            var frameName = CadScriptDocument.GenerateNextAnimationFrameName();
            IAnimationFrame frame = new AnimationFrame(viewFactory.CreateNewView(frameName, appController.CadDocument,
                                                                                 renderController.MvcView, treeObjectProvider,
                                                                                 true, Selection, true, false, false, true,
                                                                                 CadScriptDocument)) {
                UseThisCamera = true
            };
            var insertIndex = sequence.Frames.Count - 1;
            sequence.Frames.Insert(insertIndex, frame);
            renderController.DisableViewSelectionUpdate();
            UpdateAnimationSelection(false, sequence, frame);
            renderController.EnableViewSelectionUpdate();
            UpdateFrameVisibilityForStep(viewModel.SelectedProcessStep, new Dictionary<int, ICadOccurrence[]>());
            renderController.MvcView.ChangingView = false;
        }

        /// <summary>
        /// Any selection change recomputes dirty flags; a change of the selected view or frame also
        /// requests a placement reset before the next preview.
        /// </summary>
        private void ViewSelection_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            UpdateFrameDirtyFlags(null);
            if (e.PropertyName == "ViewId" || e.PropertyName == "AnimationFrameContainedViewId") {
                forceNewAnimationFrameVisibilityData = true;
            }
        }

        /// <summary>
        /// Marks the playing sequence as Playing and disables the others, clears every dirty flag
        /// and pauses tree updates until FinishedPlaying resumes them.
        /// </summary>
        private void AnimationEngine_StartedPlaying(object sender, AnimationSequenceEventArgs e) {
            if (playingSequence == null) {
                playingSequence = CadScriptDocument.GetAnimationById(e.AnimationSequence.Id);
            }

            foreach (var sequence in viewModel.AnimationSequences) {
                sequence.PlayState = sequence == playingSequence ? PlayState.Playing : PlayState.Disabled;
            }

            UpdateFrameDirtyFlags(false);
            viewModel.IsPlaying = true;
            treeControlObsolete.PauseUpdates();
        }

        /// <summary>
        /// The engine's frame index points into playingSequence; setting the selected frame info
        /// updates the UI only, because HandleSelectedAnimationFrameInfoChanged ignores it during
        /// playback.
        /// </summary>
        private void AnimationEngine_PlayingFrame(object sender, AnimationFrameEventArgs e) {
            var frame = playingSequence.Frames[e.FrameIndex];
            viewModel.SelectedAnimationFrameInfo = new AnimationSequenceFrameInfo(playingSequence, frame);
        }

        /// <summary>
        /// A completed run selects the last real frame, at Count - 2 before the placeholder, or no
        /// frame for a sequence holding only the placeholder. An interrupted run re-selects the
        /// frame shown when it stopped. Play states and dirty flags are then reset, and the
        /// sequence is released last.
        /// </summary>
        private void AnimationEngine_FinishedPlaying(object sender, AnimationSequenceFinishedEventArgs e) {
            treeControlObsolete.ResumeUpdates();
            if (e.Completed) {
                IAnimationFrame lastFrame = null;
                if (playingSequence.Frames.Count > 1) {
                    var lastFrameIndex = playingSequence.Frames.Count - 2;
                    lastFrame = playingSequence.Frames[lastFrameIndex];
                }

                UpdateAnimationSelection(true, playingSequence, lastFrame);
            }
            else {
                var selectedFrame = viewModel.SelectedAnimationFrameInfo.Frame;
                if (selectedFrame != null) {
                    UpdateAnimationSelection(true, playingSequence, selectedFrame);
                }
            }

            viewModel.IsPlaying = false;
            foreach (var sequence in viewModel.AnimationSequences) {
                sequence.PlayState = PlayState.Stopped;
            }

            UpdateFrameDirtyFlags(null);
            playingSequence = null;
        }

        /// <summary>
        /// Persists every sequence change to the script document. A UseThisCamera toggle on a frame
        /// also selects that frame if needed. Turning the flag off jumps the view to the frame's
        /// stored camera; turning it on copies the current camera into the frame and saves again.
        /// </summary>
        private void AnimationSequenceChanged(object sender, AnimationSequenceChangedEventArgs e) {
            if (isUpdatingAnimationProblems) return;

            var sequence = (IAnimationSequence)sender;
            var changedFrame = e.ChangedFrame;
            UpdateSequence(sequence);
            if (changedFrame != null && e.ChangedPropertyName == "UseThisCamera") {
                if (ViewSelection.AnimationFrameContainedViewId != changedFrame.ContainedView.ViewId) {
                    UpdateAnimationSelection(false, sequence, changedFrame);
                }

                if (!changedFrame.UseThisCamera) {
                    SetCameraToFrameCamera(changedFrame, sequence);
                }
                else {
                    changedFrame.ContainedView.CopySettingsFrom(renderController.MvcView.CameraSettings);
                    UpdateSequence(sequence);
                }
            }
        }

        /// <summary>
        /// Selects a frame in the shared view selection and the view model, then applies its camera
        /// and marks it clean. Clearing first sends the selection through an invalid state, so
        /// re-selecting the current frame still changes it twice. A null frame selects the sequence
        /// with an invalid view id.
        /// </summary>
        private void UpdateAnimationSelection(bool clearSelectionFirst, IAnimationSequence sequence, IAnimationFrame frame) {
            var viewId = frame != null ? frame.ContainedView.ViewId : ViewId.InvalidId;
            if (clearSelectionFirst) {
                ViewSelection.SetSelectedAnimationFrame(AnimationSequenceId.InvalidId, ViewId.InvalidId);
            }

            ViewSelection.SetSelectedAnimationFrame(sequence.Id, viewId);
            viewModel.SelectedAnimationFrameInfo = new AnimationSequenceFrameInfo(sequence, frame);
            ApplyFrameCamera(ViewSelection.AnimationSequenceId, ViewSelection.AnimationFrameContainedViewId);
            ViewSelection.IsAnimationFrameDirty = false;
            UpdateFrameDirtyFlags(null);
        }

        /// <summary>
        /// Moves the view camera only for frames that do not use their own captured camera; for
        /// those, GoToFrameCamera takes the product's evaluated camera for the frame.
        /// </summary>
        private void ApplyFrameCamera(AnimationSequenceId sequenceId, ViewId viewId) {
            var sequence = CadScriptDocument.GetAnimationById(sequenceId);
            var frame = sequence.GetFrame(viewId);
            if (frame != null && !frame.UseThisCamera) {
                GoToFrameCamera(sequence, frame);
            }
        }

        /// <summary>
        /// For a frame using its own camera, the contained view's settings are applied directly;
        /// otherwise the camera comes from the product's evaluated frame.
        /// </summary>
        private void GoToFrameCamera(IAnimationSequence sequence, IAnimationFrame frame) {
            if (!frame.UseThisCamera) {
                SetCameraToFrameCamera(frame, sequence);
                return;
            }

            renderController.MvcView.CameraSettings = frame.ContainedView;
        }

        private void SetCameraToFrameCamera(IAnimationFrame frame, IAnimationSequence sequence) {
            var cameraSettings = Product.GetAnimationFrameById(sequence.Id, frame.ContainedView.ViewId).CameraSettings;
            renderController.MvcView.CameraSettings = cameraSettings;
        }

        /// <summary>
        /// With a value, every real frame is forced to it, as during playback. With null, only the
        /// selected frame is dirty, and only while the update command can run. Placeholder slots
        /// are skipped.
        /// </summary>
        private void UpdateFrameDirtyFlags(bool? isDirty) {
            var sequences = viewModel.AnimationSequences;
            if (sequences == null) return;

            foreach (var sequence in sequences) {
                foreach (var frame in sequence.Frames) {
                    if (frame == null) continue;
                    if (isDirty.HasValue) {
                        frame.IsDirty = isDirty.Value;
                    }
                    else {
                        frame.IsDirty = frame.ContainedView.ViewId == ViewSelection.AnimationFrameContainedViewId &&
                                        updateAnimationFrameCommand.CanExecute;
                    }
                }
            }
        }

        /// <summary>
        /// Sets HasAnimationProblem on each real frame of the step's sequences, and on the step
        /// when any frame has one. A frame has a problem when it shows an occurrence the step's
        /// buildout hides. The final real frame is checked against the buildout alone; earlier
        /// frames also count occurrences the step removes. The work stops after five minutes,
        /// leaving flags already set and the step flag unchanged.
        /// </summary>
        private void UpdateFrameVisibilityForStep(ProcessStep step,
                                                  Dictionary<int, ICadOccurrence[]> cachedAssignmentForNonSelectedSequences) {
            if (step == null || step is UnboundAnimationsProcessStep) return;

            var associatedSequences = GetSequencesForSelectedStep(step);
            var sequenceCount = associatedSequences.Length;
            if (sequenceCount == 0) {
                step.HasAnimationProblem = false;
                return;
            }

            var runTime = new TimeSpan(0, 5, 0);
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var occurrenceIds = GetSubtreeOccurrenceIdsActuallyUsedInBuildout(step).ToArray();
            var visibleCollection = new EntityVisibilityMap(occurrenceIds, appController.CadDocument,
                                                            cachedAssignmentForNonSelectedSequences);
            var occurrenceIdsRemovedInStep = GetSubtreeVisibilityAndVisibilityState(step);
            var visibleCollectionIncludingRemovedOccurrences = new EntityVisibilityMap(occurrenceIds.Concat(occurrenceIdsRemovedInStep),
                                                                                       appController.CadDocument,
                                                                                       cachedAssignmentForNonSelectedSequences);
            // Without any assignments in this step or anywhere in the plan there is nothing to
            // compare against, so all frames are marked free of problems.
            var stepHasAssignments = occurrenceIds.Length > 0 || Product.ProcessPlanning.IsAnyOccurrenceAssociatedWithAProcessStep;

            var stepHasAnyFrameWithAnimationProblem = false;
            // Suffix sums of real-frame counts, each sequence's Count minus its placeholder.
            // Counts 3, 1, 2 give real frames 2, 0, 1 and the array [3, 1, 1]. Entry j being 0
            // means sequences j onward have no real frames.
            var frameCountsStartingWithLastSequence = new int[sequenceCount];
            var currentTotalFrameCount = 0;
            for (var j = sequenceCount - 1; j >= 0; j--) {
                currentTotalFrameCount += associatedSequences[j].Frames.Count - 1;
                frameCountsStartingWithLastSequence[j] = currentTotalFrameCount;
            }

            for (var sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++) {
                var sequence = associatedSequences[sequenceIndex];
                var lastFrameIndex = sequence.Frames.Count - 1;
                var secondToLastFrame = lastFrameIndex - 1;
                var onLastSequence = sequenceIndex == sequenceCount - 1;
                for (var frameIndex = 0; frameIndex < lastFrameIndex; frameIndex++) {
                    var frame = sequence.Frames[frameIndex];
                    if (stopwatch.Elapsed > runTime) {
                        Console.WriteLine("Abandoning animation warning update because it is taking too long.");
                        LoggingDocument.LogError("Abandoning animation warning update because it is taking too long.");
                        return;
                    }

                    if (stepHasAssignments) {
                        // True only for the last real frame of the last sequence that has real
                        // frames. In the example, sequence 0's second frame is not it because
                        // entry 1 is 1, while sequence 2's only frame is.
                        var useUnboundOccurrences = frameIndex == secondToLastFrame &&
                                                    (onLastSequence || frameCountsStartingWithLastSequence[sequenceIndex + 1] == 0);
                        // The flag suppresses AnimationSequenceChanged while the problem flag is
                        // written, so flag updates are not persisted as sequence edits.
                        isUpdatingAnimationProblems = true;
                        frame.HasAnimationProblem = FindIfVisibilityIsMissingInView(frame.ContainedView,
                                                                                    useUnboundOccurrences
                                                                                        ? visibleCollection
                                                                                        : visibleCollectionIncludingRemovedOccurrences,
                                                                                    cachedAssignmentForNonSelectedSequences);
                        isUpdatingAnimationProblems = false;
                        if (frame.HasAnimationProblem) stepHasAnyFrameWithAnimationProblem = true;
                    }
                    else {
                        frame.HasAnimationProblem = false;
                    }
                }
            }

            step.HasAnimationProblem = stepHasAnyFrameWithAnimationProblem;
        }

        /// <summary>
        /// Reports whether a view shows occurrences that the given map has hidden. A view showing
        /// nothing has no problem. The occurrences a view shows are computed once and cached until
        /// the view's VisibilityUpdateCount changes.
        /// </summary>
        private bool FindIfVisibilityIsMissingInView(INamedView view, EntityVisibilityMap visibilityMap, Dictionary<int, ICadOccurrence[]> cachedAssignment) {
            if (view.EntitiesToShowCount == 0) return false;

            AnimationFrameVisibilityData pendingResult;
            pendingAnimationFrameVisibilityData.TryGetValue(view.ViewId, out pendingResult);
            if (pendingResult != null && pendingResult.VisibilityUpdateCount != view.VisibilityUpdateCount) {
                pendingResult = null;
            }

            if (pendingResult == null) {
                var showEntities = new Dictionary<ICoreFingerprint, bool>();
                view.CollectAllShowEntities(showEntities);
                var occurrenceEntities = showEntities.Keys;
                pendingResult = new AnimationFrameVisibilityData(
                    new EntityVisibilityMap(occurrenceEntities, appController.CadDocument, cachedAssignment, null).
                        AllVisibleOccurrences.OfType<ICadComponentOccurrence>().ToArray(),
                    view.VisibilityUpdateCount,
                    occurrenceEntities.Count);
                pendingAnimationFrameVisibilityData[view.ViewId] = pendingResult;
            }

            return ArePartsMissing(pendingResult.ShownCollectionCount, pendingResult.Shown, visibilityMap);
        }

        /// <summary>
        /// A part is missing when the view shows it but the step's map both does not count it
        /// visible and explicitly marks it Hidden; occurrences the map has no hidden state for do
        /// not count.
        /// </summary>
        private bool ArePartsMissing(int shownCollectionCount, IEnumerable<ICadComponentOccurrence> showEntities, EntityVisibilityMap visibilityMap) {
            if (shownCollectionCount == 0) return false;

            return showEntities.Any(cadPartOccurrence => !visibilityMap.IsOccurrenceVisible(cadPartOccurrence) &&
                                                         visibilityMap.GetVisibility(cadPartOccurrence) == EHideFlag.Hidden);
        }

        private void MoveAnimationDown() {
            MoveAnimation(1);
        }

        private void MoveAnimationUp() {
            MoveAnimation(-1);
        }

        /// <summary>
        /// Swaps the context frame's sequence with its neighbour in the shown list by reordering
        /// their arguments in the first AnimationCmd command. Every sequence is then marked changed
        /// and the script regenerated. A move past either end of the list does nothing.
        /// </summary>
        private void MoveAnimation(int directionFromCurrentPosition) {
            var relevantAnimationSequence = CadScriptDocument.GetAnimationByStepId(GetContextFrameId());
            var index = viewModel.AnimationSequences.IndexOf(relevantAnimationSequence);
            var newIndex = index + directionFromCurrentPosition;
            if (newIndex < 0 || newIndex >= viewModel.AnimationSequences.Count) return;

            var command = CadScriptDocument.FindFirstCommandWithName("AnimationCmd");
            var animCadCommandArgs = command.CommandArgsList.Cast<IAnimationCmdArgs>().ToList();
            var firstAnimation = animCadCommandArgs.First(x => x.Sequence.Id == relevantAnimationSequence.Id);
            var secondAnimation = animCadCommandArgs.First(x => x.Sequence.Id == viewModel.AnimationSequences[newIndex].Id);
            command.ReorderCommandArgs(firstAnimation.ActionId, secondAnimation.ActionId);
            foreach (var animation in CadScriptDocument.Animations) {
                animation.IncrementUpdateCounter();
            }

            CadScriptDocument.RegenerateScript(ECadCommandType.Synchronous, ECadCommandType.Synchronous, new ProgressTracker());
            RefreshAnimationSequences();
        }

        /// <summary>
        /// Selects the occurrences that the context frame's view shows but the selected step's
        /// buildout hides, using the same test as ArePartsMissing. Nothing happens without a
        /// selected step or a resolvable context frame.
        /// </summary>
        private void SelectOccurrencesNotInBuildout() {
            var selectedStep = viewModel.SelectedProcessStep;
            if (selectedStep == null) return;
            var contextFrameId = GetContextFrameId();
            var contextFrame = CadScriptDocument.GetAnimationFrameById(contextFrameId);
            if (contextFrame == null) return;
            var pendingResults = new Dictionary<int, ICadOccurrence[]>();
            var subtree = GetSubtreeOccurrenceIdsActuallyUsedInBuildout(selectedStep);
            var hiddenSet = new EntityVisibilityMap(subtree, appController.CadDocument, pendingResults);
            var cameraShowEntities = new Dictionary<ICoreFingerprint, bool>();
            contextFrame.ContainedView.CollectAllShowEntities(cameraShowEntities);
            var occurrencesFromEntities = new EntityVisibilityMap(cameraShowEntities.Keys, appController.CadDocument, pendingResults, null).
                                          AllVisibleOccurrences.Where(x => !hiddenSet.IsOccurrenceVisible(x) &&
                                                                           hiddenSet.GetVisibility((ICadOccurrence)x) == EHideFlag.Hidden);
            var options = occurrencesFromEntities.Select(x => (ICadOccurrence)x);
            CurrentSelection.MakeCurrentSelection(options);
        }

        /// <summary>
        /// Writes a sequence back to the script document, updating it if known and adding it
        /// otherwise, and marks the project unsaved; nothing happens without a product.
        /// </summary>
        private void UpdateSequence(IAnimationSequence animation) {
            var globalSequence = CadScriptDocument;
            var product = Product;
            var cadDocument = appController.CadDocument;
            if (product == null) return;

            if (globalSequence.GetAnimationById(animation.Id) != null) {
                globalSequence.UpdateAnimationSequence(animation, cadDocument);
            }
            else {
                globalSequence.AddAnimationSequence(animation, product);
            }

            commandContainer.SetVariable("IsProjectSaved", false);
        }

        /// <summary>
        /// Looked up from the command container on every access, so each use sees the instance
        /// currently stored there.
        /// </summary>
        private ViewSelection ViewSelection {
            get { return (ViewSelection)appController.CommandContainer.GetVariable("ViewSelection"); }
        }

        /// <summary>
        /// The parameter is ignored; renaming is allowed purely on whether the current source is
        /// user-defined.
        /// </summary>
        private bool IsUserDefinedDataSource(string s) {
            return viewModel.IsUserDefinedDataSource;
        }

        /// <summary>
        /// An assignment is orphaned when its step name is in the orphaned list rebuilt on the last
        /// load.
        /// </summary>
        private bool IsOrphanedStepAssignment(Tuple<LinkingText, bool> x) {
            return viewModel.OrphanedStepAssignments.Contains(x.Item1);
        }

        /// <summary>
        /// Checks a step name against the steps of the last load only; orphaned names return false.
        /// </summary>
        private bool DoesStepExist(Tuple<LinkingText, bool> keyValuePair) {
            return allProcessSteps.ContainsKey(keyValuePair.Item1);
        }

        private bool IsAttributeNameSameAsDataSource(IDynamicAttributeType x) {
            return x.DisplayName == viewModel.ProcessPlanDataSource;
        }

        /// <summary>
        /// Cache entry for one frame view: the component occurrences it shows, the view's
        /// VisibilityUpdateCount when computed, which decides if the entry is still current, and
        /// how many fingerprints the view listed, where zero means no parts can be missing.
        /// </summary>
        [Obfuscation(Exclude = true)]
        private class AnimationFrameVisibilityData {
            private readonly ICadComponentOccurrence[] shown;
            public AnimationFrameVisibilityData(ICadComponentOccurrence[] shown, int visibilityUpdateCount, int shownCollectionCount) {
                this.shown = shown;
                VisibilityUpdateCount = visibilityUpdateCount;
                ShownCollectionCount = shownCollectionCount;
            }

            public IEnumerable<ICadComponentOccurrence> Shown {
                get { return shown; }
            }

            public int VisibilityUpdateCount { get; }

            public int ShownCollectionCount { get; }
        }
    }
}
