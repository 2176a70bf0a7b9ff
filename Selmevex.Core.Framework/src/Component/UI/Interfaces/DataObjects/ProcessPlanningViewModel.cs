/*
 * Holds the state a process planning panel binds to, plus the commands and callback delegates
 * through which the panel hands user actions back to the code that fills them in. Every scalar
 * setter stores its value and then raises PropertyChanged under its own name through
 * OnPropertyChanged, with no equality check, so assigning an unchanged value still notifies and
 * any listener, such as a SmartCommand built on this model, re-evaluates on each assignment. The
 * collections are created once and exposed read-only, so owners change their contents in place
 * rather than replacing them. Assigning a command or callback raises no notification.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Animation;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation;

namespace Selmevex.Core.Component.UI.Interfaces.DataObjects
{
    /// <summary>
    /// The process planning tab: process steps, animation sequences and frames, filters, assignment switches, and the actions and commands its controller plugs in.
    /// </summary>
    public class ProcessPlanningViewModel : INotifyPropertyChanged
    {
        private ProcessStep selectedProcessStep;

        /// <summary>
        /// Starts null, meaning no step is selected; nothing here checks that an assigned step is
        /// one of the entries in ProcessPlan.
        /// </summary>
        public ProcessStep SelectedProcessStep
        {
            get { return selectedProcessStep; }
            set
            {
                selectedProcessStep = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Names offered as filters; SelectedViewFilter is a separate string that is never checked
        /// against this list, so it can stay null or name an entry that is not present.
        /// </summary>
        public ObservableCollection<string> ViewFilters { get; } = new ObservableCollection<string>();

        private int expandedLevel;

        /// <summary>
        /// No range is enforced: any int, including zero or a negative, is stored and announced as
        /// given, and nothing in this class ties it to ExpandMoreCommand or ExpandLessCommand.
        /// </summary>
        public int ExpandedLevel
        {
            get { return expandedLevel; }
            set
            {
                expandedLevel = value;
                OnPropertyChanged();
            }
        }

        private string selectedViewFilter;

        public string SelectedViewFilter
        {
            get { return selectedViewFilter; }
            set
            {
                selectedViewFilter = value;
                OnPropertyChanged();
            }
        }

        private IScriptDocument commandContainer;

        /// <summary>
        /// Starts null until a container is assigned; readers must allow for that, since no default
        /// is created here.
        /// </summary>
        public IScriptDocument CommandContainer
        {
            get { return commandContainer; }
            set
            {
                commandContainer = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This and every other command property is a plain auto-property: assigning one raises no
        /// PropertyChanged, so a binding that already read the old value keeps using it. Assign
        /// commands before the panel binds.
        /// </summary>
        public System.Windows.Input.ICommand InsertDuplicateAnimationFrameCommand { get; set; }

        /// <summary>
        /// Being an ObservableCollection, it announces sequences added, removed or moved, but not
        /// changes made inside an existing sequence.
        /// </summary>
        public ObservableCollection<IAnimationSequence> AnimationSequences { get; } = new ObservableCollection<IAnimationSequence>();

        public System.Windows.Input.ICommand GotoCameraCommand { get; set; }

        public System.Windows.Input.ICommand SelectMoversCommand { get; set; }

        public System.Windows.Input.ICommand SelectShowersCommand { get; set; }

        private bool canAddAnimations;

        public bool CanAddAnimations
        {
            get { return canAddAnimations; }
            set
            {
                canAddAnimations = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand SelectHidersCommand { get; set; }

        private AnimationSequenceFrameInfo selectedAnimationFrameInfo;

        public AnimationSequenceFrameInfo SelectedAnimationFrameInfo
        {
            get { return selectedAnimationFrameInfo; }
            set
            {
                selectedAnimationFrameInfo = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand ResetViewCommand { get; set; }

        public System.Windows.Input.ICommand MakeVisibleInSequenceCommand { get; set; }

        public System.Windows.Input.ICommand MakeHiddenInSequenceCommand { get; set; }

        public System.Windows.Input.ICommand SelectOccurrencesNotInBuildoutCommand { get; set; }

        /// <summary>
        /// A BindingList rather than an ObservableCollection, so it reports changes through
        /// ListChanged instead of CollectionChanged, including per-item changes when ProcessStep
        /// raises PropertyChanged.
        /// </summary>
        public BindingList<ProcessStep> ProcessPlan { get; } = new BindingList<ProcessStep>();

        public System.Windows.Input.ICommand MoveAnimationDownCommand { get; set; }

        /// <summary>
        /// IsReadOnly, IsEditMode and IsDescriptionReadOnly are stored independently; no setter
        /// updates another, so the code that assigns them must keep them consistent.
        /// </summary>
        private bool isReadOnly;

        public bool IsReadOnly
        {
            get { return isReadOnly; }
            set
            {
                isReadOnly = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand MoveAnimationUpCommand { get; set; }

        public System.Windows.Input.ICommand SetPlacementToEndCommand { get; set; }

        /// <summary>
        /// Callback slots the panel invokes; each starts null and stays null until assigned, so
        /// every invocation needs a null check such as ?.Invoke.
        /// </summary>
        public Action<IAnimationSequence> NullItemPressed { get; set; }

        public Action<IAnimationSequence, IAnimationFrame> RemoveFrame { get; set; }

        public Action<IAnimationSequence> PlayButtonPressed { get; set; }

        private bool isEditMode;

        public bool IsEditMode
        {
            get { return isEditMode; }
            set
            {
                isEditMode = value;
                OnPropertyChanged();
            }
        }

        private bool isDescriptionReadOnly;

        public bool IsDescriptionReadOnly
        {
            get { return isDescriptionReadOnly; }
            set
            {
                isDescriptionReadOnly = value;
                OnPropertyChanged();
            }
        }

        public Action StopButtonPressed { get; set; }

        public ObservableCollection<string> ProcessPlanDataSources { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Not validated against ProcessPlanDataSources, and IsUserDefinedDataSource is not derived
        /// from it; each changes only when assigned.
        /// </summary>
        private string processPlanDataSource;

        public string ProcessPlanDataSource
        {
            get { return processPlanDataSource; }
            set
            {
                processPlanDataSource = value;
                OnPropertyChanged();
            }
        }

        public Action<IAnimationSequence> RemoveSequencePressed { get; set; }

        public Action<IAnimationSequence> WorkInstructionBrowsePressed { get; set; }

        public Action AddSequencePressed { get; set; }

        public Action<AnimationSequenceFrameInfo> AnimationFrameClicked { get; set; }

        public Action<AnimationSequenceFrameInfo> AnimationFrameDoubleClicked { get; set; }

        public ObservableCollection<LinkingText> OrphanedStepAssignments { get; } = new ObservableCollection<LinkingText>();

        public Action<AnimationSequenceFrameInfo> AnimationFrameUpdatePressed { get; set; }

        public Action<AnimationSequenceFrameInfo> AnimationContextItemSet { get; set; }

        /// <summary>
        /// Asks the owner for a yes or no answer instead of performing an action; while unassigned
        /// it is null, so the caller has to choose the answer for that case itself.
        /// </summary>
        public Func<bool> IsOkToMoveSelectionWithDownArrow { get; set; }

        private bool isOrphanedStepAssignmentsEnabled;

        public bool IsOrphanedStepAssignmentsEnabled
        {
            get { return isOrphanedStepAssignmentsEnabled; }
            set
            {
                isOrphanedStepAssignmentsEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Stored, not computed from ProcessPlan.Count, so adding or removing steps leaves it
        /// unchanged until something assigns a new value.
        /// </summary>
        private int processPlanItemsCount;

        public int ProcessPlanItemsCount
        {
            get { return processPlanItemsCount; }
            set
            {
                processPlanItemsCount = value;
                OnPropertyChanged();
            }
        }

        private bool isPlaying;

        public bool IsPlaying
        {
            get { return isPlaying; }
            set
            {
                isPlaying = value;
                OnPropertyChanged();
            }
        }

        private bool isUserDefinedDataSource;

        public bool IsUserDefinedDataSource
        {
            get { return isUserDefinedDataSource; }
            set
            {
                isUserDefinedDataSource = value;
                OnPropertyChanged();
            }
        }

        private string tableText;

        public string TableText
        {
            get { return tableText; }
            set
            {
                tableText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// A value type, so until assigned it holds the default Color rather than null.
        /// </summary>
        private System.Windows.Media.Color selectedOccurrenceColor;

        public System.Windows.Media.Color SelectedOccurrenceColor
        {
            get { return selectedOccurrenceColor; }
            set
            {
                selectedOccurrenceColor = value;
                OnPropertyChanged();
            }
        }

        private string visibilityLabelText;

        public string VisibilityLabelText
        {
            get { return visibilityLabelText; }
            set
            {
                visibilityLabelText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Each of these three actions has a matching CanAssign flag below, but nothing here checks
        /// that flag before an action runs; the flags only feed bindings.
        /// </summary>
        public Action AssignToSelectedStepAdditive { get; set; }

        public Action AssignToSelectedStepSubtractive { get; set; }

        public Action AssignCurrentPartVisibilityToSelectedStep { get; set; }

        public System.Windows.Input.ICommand ExpandMoreCommand { get; set; }

        private bool canAssignAdditive;

        public bool CanAssignAdditive
        {
            get { return canAssignAdditive; }
            set
            {
                canAssignAdditive = value;
                OnPropertyChanged();
            }
        }

        private bool canAssignSubtractive;

        public bool CanAssignSubtractive
        {
            get { return canAssignSubtractive; }
            set
            {
                canAssignSubtractive = value;
                OnPropertyChanged();
            }
        }

        private bool canAssignCurrentPartVisibility;

        public bool CanAssignCurrentPartVisibility
        {
            get { return canAssignCurrentPartVisibility; }
            set
            {
                canAssignCurrentPartVisibility = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Input.ICommand ExpandLessCommand { get; set; }

        public Action ToggleEditing { get; set; }

        public System.Windows.Input.ICommand SelectOrphanedAssignmentCommand { get; set; }

        public System.Windows.Input.ICommand SelectOccurrencesAddedCommand { get; set; }

        public System.Windows.Input.ICommand SelectOccurrencesRemovedCommand { get; set; }

        public System.Windows.Input.ICommand RenameStepCommand { get; set; }

        public System.Windows.Input.ICommand RefreshFilterCommand { get; set; }

        public System.Windows.Input.ICommand FixAssignmentsCommand { get; set; }

        public System.Windows.Input.ICommand HighlightStepsWhereOccurrencesAreAddedOrRemovedCommand { get; set; }


        /// <summary>
        /// Raised synchronously on whichever thread runs a setter, so handlers that touch UI
        /// elements depend on setters being called on the UI thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters pass no argument;
        /// protected so subclasses can announce names of their own, and with no subscribers the
        /// call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
