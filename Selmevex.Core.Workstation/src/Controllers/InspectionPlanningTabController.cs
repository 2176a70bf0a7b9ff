/*
 * Keeps an inspection-planning view model in step with the product's inspection plan and the 3D
 * selection, and writes user edits back to the script document. Product and command events rebuild
 * the characteristic list from evaluated records: existing objects are kept, new ones are added,
 * stale ones are dropped, and the list is then reordered to match. Edits to a characteristic's
 * fields recompute the dependent limits or allowances and are saved as details. Selecting a
 * characteristic selects its geometry and balloon and moves the view, and clicking a balloon
 * selects the characteristic back. Several updating flags stop these two-way updates from feeding
 * back into each other.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Applications;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Workstation.LegacyCommands;

namespace Selmevex.Core.Workstation.Controllers
{
    public class InspectionPlanningTabController : TransformationInspectorTabController
    {
        /// <summary>
        /// True while the characteristic list is being rebuilt. Both property-changed handlers
        /// return early, so values copied from the product are neither saved back nor treated as a
        /// user's selection.
        /// </summary>
        private bool updatingCharacteristics;
        /// <summary>
        /// True while this controller adds a balloon to the selection, so onCurrentSelectionChanged
        /// does not read that balloon back as a user click.
        /// </summary>
        private bool updatingCurrentSelection;
        /// <summary>
        /// True while the geometry associated with a characteristic is being made the current
        /// selection. It guards onCurrentSelectionChanged in the same way as the flag above.
        /// </summary>
        private bool updatingRenderSelection;
        /// <summary>
        /// True while limits or allowances are being derived from each other. It makes
        /// onCharacteristicPropertyChanged ignore the resulting change events, so the two
        /// derivations do not trigger one another.
        /// </summary>
        private bool updatingCurrentCharacteristic;
        /// <summary>
        /// Set around adding a characteristic, so the newly created one is selected without moving
        /// the camera or the view.
        /// </summary>
        private bool doNotChangeCurrentCharacteristic;
        /// <summary>
        /// Set when a selection comes from a balloon click. The characteristic is then selected
        /// without changing the view or camera the user is already looking at.
        /// </summary>
        private bool updatingSelectedCharacteristic;
        private readonly InspectionPlanningViewModel viewModel = new InspectionPlanningViewModel ();
        /// <summary>
        /// These classes always stay in the class list. Any other class is dropped once no
        /// characteristic uses it.
        /// </summary>
        private readonly string[] basicInspectionClasses = new[]
                                                           {
                                                               "Minor", "Major", "Critical"
                                                           };

        /// <summary>
        /// Registers the script variables and commands this tab depends on, wires the view model
        /// commands, and subscribes to command, product and selection events. The variables are
        /// registered here first so that later GetVariable and SetVariable calls find them.
        /// </summary>
        public InspectionPlanningTabController (
            IBasicSelection selection,
            ICadBaseController appController,
            IScriptDocument commandContainer,
            ITransformationInspectorView transformationInspectorView,
            IUserInputService userInputService,
            Dispatcher dispatcher)
            : base (selection, appController, commandContainer)
        {
            // Starts as null, meaning no generation settings. updateInspectionQueryActionArguments
            // later replaces it with arguments or null.
            commandContainer.SetVariable<IGenerateInspectionCharacteristicCmdArgs> (
                "InspectionPlanSettings",
            null);
            commandContainer.SetVariable<Guid> ("CreatedInspectionCharacteristicId", Guid.Empty);
            commandContainer.SetVariable<Guid> ("SelectedInspectionCharacteristicId", Guid.Empty);
            // These command names must match the ExecuteCommand calls in the add, split and delete
            // helpers below.
            commandContainer.AddCommand ("Trans_AddInspectionCharacteristic", new AddInspectionCharacteristicCommand ());
            commandContainer.AddCommand ("Trans_SplitInspectionCharacteristic", new SplitInspectionCharacteristicCommand ());
            commandContainer.AddCommand ("Trans_DeleteInspectionCharacteristic", new DeleteInspectionCharacteristicCommand ());
            commandContainer.CommandExecuted += onCommandExecuted;
            
            appController.BrokeredEvent += onProductUpdated;
            

            // Adding is allowed whenever the view model is enabled; onCommandExecuted sets that to
            // whether a product is loaded.
            this.viewModel.AddCharacteristicCommand = new SmartCommand<InspectionPlanningViewModel> (
                this.viewModel,
                IsInspectionCharacteristicCommandSelectionValid,
                AddInspectionCharacteristicExecute);

            // Splitting is allowed only for a selected top-level characteristic, which is one that
            // has no parent.
            this.viewModel.SplitCharacteristicCommand = new SmartCommand<InspectionPlanningViewModel> (
                this.viewModel,
                IsEditSelectionValid,
                SplitInspectionCharacteristicCommandExecute);

            // Deleting can always execute; the characteristic to delete arrives as the command
            // parameter.
            this.viewModel.DeleteCharacteristicCommand = new SmartCommand<InspectionPlanningViewModel> (
                this.viewModel,
                x => true,
                DeleteInspectionCharacteristicCommandExecute);

            // Assign and Apply are registered inline, and their returned commands are handed to a
            // wrapper together with the dispatcher.
            this.viewModel.AssignToCharacteristicCommand = new CoreCommandWrapper (
                commandContainer,
                commandContainer.AddCommand ("Trans_AssignToInspectionCharacteristic", new AssignToInspectionCharacteristicCommand ()),
                dispatcher,
                null);

            this.viewModel.ApplyCommand = new CoreCommandWrapper (
                commandContainer,
                commandContainer.AddCommand ("Trans_ApplyInspectionPlanGenerationToQuery", new ApplyInspectionPlanGenerationToQueryCommand ()),
                dispatcher,
                null);

            this.viewModel.PropertyChanged += onInspectionPlanningViewModelPropertyChanged;

            foreach (var inspectionClass in this.basicInspectionClasses)
            {
                this.viewModel.AvailableInspectionClasses.Add (inspectionClass);
            }

            // The view model calls this when the user reorders two rows; the document does the
            // reordering itself.
            this.viewModel.Reorder = InspectionPlanReorder;
            selection.SelectionChanged += onCurrentSelectionChanged;

            transformationInspectorView.InspectionPlanningViewModel = this.viewModel;
        }

        private void InspectionPlanReorder (InspectionCharacteristic left, InspectionCharacteristic right)
        {
            ScriptDocument.ReorderInspectionCharacteristics (left.Id, right.Id, this.Product, new ProgressTracker ());
        }

        /// <summary>
        /// Executes the split command for the selected characteristic. The command's can-execute
        /// check guarantees that a top-level one is selected.
        /// </summary>
        private void splitInspectionCharacteristicCommand ()
        {
            this.commandContainer.ExecuteCommand ("Trans_SplitInspectionCharacteristic", this.viewModel.SelectedCharacteristic.Id);
        }

        private void deleteInspectionCharacteristicCommand (InspectionCharacteristic characteristic)
        {
            this.commandContainer.ExecuteCommand ("Trans_DeleteInspectionCharacteristic", characteristic.Id);
        }

        /// <summary>
        /// Runs the add command, then selects the characteristic whose id is read from
        /// CreatedInspectionCharacteristicId. If that id is not yet in the list, the lookup finds
        /// nothing and the selection becomes null. The flag keeps the camera and view where they
        /// are.
        /// </summary>
        private void addInspectionCharacteristicCommand ()
        {
            this.doNotChangeCurrentCharacteristic = true;
            this.commandContainer.ExecuteCommand ("Trans_AddInspectionCharacteristic", null);
            this.selectInspectionCharacteristic ((Guid) this.commandContainer.GetVariable ("CreatedInspectionCharacteristicId"));
            this.doNotChangeCurrentCharacteristic = false;
        }

        /// <summary>
        /// Reconciles the view model list with the product's evaluated records. Known ids keep
        /// their objects and are refreshed only when their number or update counters changed,
        /// unknown ids get new objects, ids missing from the records are removed, and the list is
        /// finally reordered to the record order. With no product or no planning, the record set is
        /// empty and every characteristic is removed.
        /// </summary>
        private void updateInspectionCharacteristics ()
        {
            this.updatingCharacteristics = true;
            // The selected id is saved before the list changes and re-selected at the end. If that
            // characteristic was removed, the selection ends up null.
            var oldCurrentCharacteristic = this.getCurrentInspectionCharacteristicId ();
            Dictionary<Guid, InspectionCharacteristic> oldCharacteristics = getInspectionCharacteristics ();
            var newCharacteristics = this.Product != null && this.Product.InspectionPlanning != null
                                         ? this.Product.InspectionPlanning.InspectionPlan.ToArray ()
                                         : new EvaluatedInspectionPlanningRecord[0];
            foreach (var newCharacteristic in newCharacteristics)
            {
                var characteristicFound = oldCharacteristics.ContainsKey (newCharacteristic.Id);
                if (characteristicFound)
                {
                    var oldCharacteristic = oldCharacteristics[newCharacteristic.Id];
                    // For child records the stored Number carries the four-space prefix added in
                    // setInspectionCharacteristic, so this comparison differs for every child and
                    // children are refreshed on each pass.
                    var namesDiffer = oldCharacteristic.Number != newCharacteristic.Number;
                    var updateCountersDiffer = oldCharacteristic.LightweightUpdateCounter != newCharacteristic.LightweightUpdateCounter ||
                                               oldCharacteristic.HeavyweightUpdateCounter != newCharacteristic.HeavyweightUpdateCounter;
                    if (namesDiffer || updateCountersDiffer)
                    {
                        setInspectionCharacteristic (oldCharacteristic, newCharacteristic);
                    }
                }
                else
                {
                    // The parent is looked up in the list as it stands at this point, so a child
                    // is linked only if its parent is already present or was added earlier in this
                    // loop. Otherwise it gets a null parent.
                    var parentCharacteristic = newCharacteristic.ParentId == Guid.Empty
                                                   ? null
                                                   : this.viewModel.InspectionPlan.FirstOrDefault (c => c.Id == newCharacteristic.ParentId);
                    var charData = new InspectionCharacteristic (newCharacteristic.Id, viewModel, parentCharacteristic);
                    // New objects are hooked to the edit handler so that user edits are saved.
                    // Removed objects are unhooked below.
                    charData.PropertyChanged += onCharacteristicPropertyChanged;
                    setInspectionCharacteristic (charData, newCharacteristic);
                    this.viewModel.InspectionPlan.Add (charData);
                }

                // Whatever is left in the dictionary after this loop was not in the records and is
                // removed next.
                oldCharacteristics.Remove (newCharacteristic.Id);
            }

            foreach (var char_ in oldCharacteristics.Values)
            {
                this.viewModel.InspectionPlan.Remove (char_);
                char_.PropertyChanged -= onCharacteristicPropertyChanged;
            }

            // The dictionary is rebuilt because the add and remove steps changed the contents.
            oldCharacteristics = getInspectionCharacteristics ();
            rearrangeInspectionCharacteristics (newCharacteristics, oldCharacteristics);

            // A copy is taken because classes are removed from the collection while it is being
            // looped over.
            var inspectionClasses = this.viewModel.AvailableInspectionClasses.ToArray ();
            foreach (var inspectionClass in inspectionClasses)
            {
                if (!this.basicInspectionClasses.Contains (inspectionClass) &&
                    this.viewModel.InspectionPlan.All (c => c.InspectionClass != inspectionClass))
                {
                    this.viewModel.AvailableInspectionClasses.Remove (inspectionClass);
                }
            }

            selectInspectionCharacteristic (oldCurrentCharacteristic);
            this.updatingCharacteristics = false;
        }

        /// <summary>
        /// Moves items one at a time until the list order matches the record order. Change events
        /// are muted during each move and one reset is raised at the end. Every record id must be
        /// in the list, which the preceding add and remove steps ensure, or the dictionary lookups
        /// throw.
        /// </summary>
        private void rearrangeInspectionCharacteristics (
            EvaluatedInspectionPlanningRecord [] newCharacteristics, Dictionary<Guid, InspectionCharacteristic> characteristics)
        {
            var oldIndexByCharacteristicId = new Dictionary<Guid, int> ();
            var oldIndexByNewIndex = new Dictionary<int, int> ();
            var newIndexByCharacteristicId = new Dictionary<Guid, int> ();
            getIndicesFromCollection (oldIndexByCharacteristicId, oldIndexByNewIndex, newIndexByCharacteristicId);

            var different = false;
            // Example: the list is [A, B] and the records are [B, A]. At index 0, B is found at
            // position 1, so it is removed from 1 and inserted at 0, giving [B, A]. At index 1, A
            // is already at 1, so nothing moves.
            for (var newIndex = 0; newIndex < newCharacteristics.Length; newIndex++)
            {
                var newChar = newCharacteristics[newIndex];
                if (oldIndexByCharacteristicId[newChar.Id] != newIndex)
                {
                    different = true;
                    this.viewModel.InspectionPlan.RaiseListChangedEvents = false;
                    var oldIndex = newIndexByCharacteristicId[newChar.Id];
                    var oldIndex_ = oldIndexByNewIndex[newIndex];
                    this.viewModel.InspectionPlan.RemoveAt (oldIndex);
                    this.viewModel.InspectionPlan.Insert (oldIndex_, characteristics[newChar.Id]);
                    // Positions are recomputed after every move because the remove and insert
                    // shift the other items.
                    getIndicesFromCollection (oldIndexByCharacteristicId, oldIndexByNewIndex, newIndexByCharacteristicId);
                    this.viewModel.InspectionPlan.RaiseListChangedEvents = true;
                }
            }

            if (different)
            {
                // A single reset makes bound views redraw once for all the moves.
                this.viewModel.InspectionPlan.ResetBindings ();
            }
        }

        /// <summary>
        /// Fills the three maps from the list as it stands now: id to position, position to the
        /// item's IndexOf result, and id to that IndexOf result. The maps are cleared first, so
        /// repeated calls do not add duplicate keys.
        /// </summary>
        private void getIndicesFromCollection (
            Dictionary<Guid, int> oldIndexByCharacteristicId,
            Dictionary<int, int> oldIndexByNewIndex,
            Dictionary<Guid, int> newIndexByCharacteristicId)
        {
            oldIndexByCharacteristicId.Clear ();
            oldIndexByNewIndex.Clear ();
            newIndexByCharacteristicId.Clear ();

            forEachCharacteristic ((newIndex, characteristic) =>
                                   {
                                       oldIndexByCharacteristicId.Add (characteristic.Id, newIndex);
                                       var oldIndex = this.viewModel.InspectionPlan.IndexOf (characteristic);
                                       oldIndexByNewIndex.Add (newIndex, oldIndex);
                                       newIndexByCharacteristicId.Add (characteristic.Id, oldIndex);
                                   });
        }

        /// <summary>
        /// Keyed by id, so a duplicate id in the list would make Add throw.
        /// </summary>
        private Dictionary<Guid, InspectionCharacteristic> getInspectionCharacteristics ()
        {
            var characteristics = new Dictionary<Guid, InspectionCharacteristic> (100);
            forEachCharacteristic ((i, characteristic) => characteristics.Add (characteristic.Id, characteristic));
            return characteristics;
        }

        /// <summary>
        /// Calls the action with each item's position, in list order.
        /// </summary>
        private void forEachCharacteristic (Action<int, InspectionCharacteristic> action)
        {
            var newIndex = 0;
            for (var i = 0; i < this.viewModel.InspectionPlan.Count; i++)
            {
                var char_ = this.viewModel.InspectionPlan[i];
                action (newIndex, char_);
                newIndex++;
            }
        }

        /// <summary>
        /// Copies one evaluated record into a view object. It runs only inside the rebuild, where
        /// the updating flag keeps these assignments from being saved back.
        /// </summary>
        private void setInspectionCharacteristic (InspectionCharacteristic characteristic, EvaluatedInspectionPlanningRecord record)
        {
            characteristic.LightweightUpdateCounter = record.LightweightUpdateCounter;
            characteristic.HeavyweightUpdateCounter = record.HeavyweightUpdateCounter;
            // Child characteristics are shown indented by four spaces in front of their number.
            characteristic.Number = record.ParentId == Guid.Empty ? record.Number : "    " + record.Number;

            characteristic.InspectionClass = record.Details.InspectionClass;
            // Makes sure a class coming from the product is offered in the class list.
            addAvailableInspectionClass (record.Details.InspectionClass);
            characteristic.LowerAllowance = record.Details.LowerAllowance;
            characteristic.LowerSpecificationLimit = record.Details.LowerSpecificationLimit;
            characteristic.NominalValue = record.Details.NominalValue;
            characteristic.Type = record.Details.Type;
            characteristic.UnitDescription = record.Details.UnitDescription;
            characteristic.UpperAllowance = record.Details.UpperAllowance;
            characteristic.UpperSpecificationLimit = record.Details.UpperSpecificationLimit;
            characteristic.IsKeyCharacteristic = record.Details.IsKeyCharacteristic;
            characteristic.SpecialNote = record.Details.SpecialNote;
            characteristic.RequirementText = record.Details.RequirementText;
            characteristic.Warning = record.Warning;
            // Records without a bitmap get no image.
            characteristic.ProcessedImage = record.OriginalBitmap == null
                                                ? null
                                                : ImageHelpers.ConvertImageToBitmapImage (record.OriginalBitmap, ImageHelpers.DefaultFormat);
            characteristic.CameraSettings = record.CameraSettings;
        }

        /// <summary>
        /// Returns Guid.Empty when nothing is selected. That value is also published as
        /// SelectedInspectionCharacteristicId.
        /// </summary>
        private Guid getCurrentInspectionCharacteristicId ()
        {
            var currentCharacteristic = this.viewModel.SelectedCharacteristic;
            if (currentCharacteristic == null)
            {
                return Guid.Empty;
            }

            return currentCharacteristic.Id;
        }

        private void selectInspectionCharacteristic (Guid id)
        {
            // An unknown id, including Guid.Empty, leaves the value null and so clears the
            // selection.
            getInspectionCharacteristics ().TryGetValue (id, out var characteristic);
            this.viewModel.SelectedCharacteristic = characteristic;
        }

        public InspectionPlanningViewModel ViewModel
        {
            get { return this.viewModel; }
        }

        public override ECadCommandType TabCommandType
        {
            get { return ECadCommandType.InspectionQcs; }
        }

        /// <summary>
        /// Changes raised while the list is rebuilt are ignored. Otherwise a selection change
        /// drives the viewport, and changes to automation settings are republished as generation
        /// arguments.
        /// </summary>
        private void onInspectionPlanningViewModelPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            if (this.updatingCharacteristics)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "SelectedCharacteristic":
                    updateCurrentCharacteristic ();
                    break;

                case "GenerateCharacteristics":
                case "InspectionClassAutomation":
                case "IsKeyCharacteristicAutomation":
                case "SplitCharacteristicAutomation":
                    updateInspectionQueryActionArguments ();
                    break;

                case "RequirementTextAutomation":
                case "IsRequirementTextAutomationEnabled":
                    // The script is validated before the arguments are stored, so the warning
                    // matches what gets published.
                    checkMagicJsRequirementTextAutomation ();
                    updateInspectionQueryActionArguments ();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Parses the requirement-text script only when automation is enabled and the text is
        /// wrapped in triple braces. Otherwise the warning is cleared. A parse failure becomes a
        /// warning made of the message plus the formatted error position; a successful parse clears
        /// it.
        /// </summary>
        private void checkMagicJsRequirementTextAutomation ()
        {
            var magicJs = this.viewModel.RequirementTextAutomation;
            if (!this.viewModel.IsRequirementTextAutomationEnabled ||
                !magicJs.StartsWith ("{{{") ||
                !magicJs.EndsWith ("}}}"))
            {
                this.viewModel.HasRequirementTextAutomationWarning = false;
                this.viewModel.RequirementTextAutomationWarning = null;
                return;
            }

            var parser = new QueryJsParser (null);
            string error = null;
            try
            {
                parser.Parse (magicJs);
            }
            catch (QueryJsException e)
            {
                error = e.Message;
                error = error + ":\n" + QueryJsParser.FormatErrorAtSourceIndex (magicJs, e.SourceIndex);
            }

            this.viewModel.HasRequirementTextAutomationWarning = error != null;
            this.viewModel.RequirementTextAutomationWarning = error;
        }

        /// <summary>
        /// Publishes the current automation settings as generation arguments, or null when
        /// generation is off, through the variable registered in the constructor.
        /// </summary>
        private void updateInspectionQueryActionArguments ()
        {
            var currentQueryAction = this.viewModel.GenerateCharacteristics
                                        ? new GenerateInspectionCharacteristicCmdArgs ("GenerateInspectionCharacteristicCmd")
                                          {
                                              InspectionClass = this.viewModel.InspectionClassAutomation,
                                              IsKeyCharacteristic = this.viewModel.IsKeyCharacteristicAutomation,
                                              SplitIntoChildCharacteristics = this.viewModel.SplitCharacteristicAutomation,
                                              IsRequirementTextEnabled = this.viewModel.IsRequirementTextAutomationEnabled,
                                              RequirementText = this.viewModel.RequirementTextAutomation
                                          }
                                        : null;
            this.commandContainer.SetVariable ("InspectionPlanSettings", currentQueryAction);
        }

        /// <summary>
        /// Order matters here. The associated geometry is selected first, any selected balloons are
        /// then removed, and finally the current characteristic's balloon is added. The view is
        /// moved only for a characteristic the user picked in the list: to its associated view if
        /// there is one, otherwise to its stored camera.
        /// </summary>
        private void updateCurrentCharacteristic ()
        {
            updateRenderView ();
            deselectBalloons ();
            updateCurrentSelection ();
            if (!this.updatingSelectedCharacteristic && !this.doNotChangeCurrentCharacteristic && this.viewModel.SelectedCharacteristic != null)
            {
                // GetCharacteristicById is relied on to return a value for a characteristic that
                // is in the list; the result is not checked for null.
                var view = this.Product.InspectionPlanning.GetCharacteristicById (this.viewModel.SelectedCharacteristic.Id).AssociatedView;
                if (view != null)
                {
                    (( ViewSelection) this.commandContainer.GetVariable ("ViewSelection")).ViewId = view.ViewId;
                }
                else
                {
                    getRenderer ().CameraSettings = this.viewModel.SelectedCharacteristic.CameraSettings;
                }
            }

            this.commandContainer.SetVariable ("SelectedInspectionCharacteristicId", this.getCurrentInspectionCharacteristicId ());
        }

        /// <summary>
        /// Finds the balloon whose Name is the selected id as text, and selects its first child
        /// occurrence. First throws if no such balloon or occurrence exists.
        /// </summary>
        private void updateCurrentSelection ()
        {
            if (this.viewModel.SelectedCharacteristic == null)
            {
                return;
            }

            var balloonId = this.getCurrentInspectionCharacteristicId ().ToString ();
            var balloon = this.Product.GdtAnnotations.First (g => g.IsBalloon && g.Name == balloonId);
            var balloonOcc = this.Product.GetChildOccurrencesForEntity (balloon.Id).First ();
            this.updatingCurrentSelection = true;
            // The balloon is shown if hidden before it is added to the selection. The flag keeps
            // the selection handler from treating this as a click.
            showObjectsIfHidden (new[] { balloonOcc.Id });
            this.Selection.Add (RichSelection.MakeSelectedItemFromOccurrence (balloonOcc));
            this.updatingCurrentSelection = false;
        }

        private void deselectBalloons ()
        {
            // The ids are copied to an array so the selection can be changed while looping.
            foreach (var item in this.CurrentSelection.GetGdtOccurrences ().Where (g => g.IsBalloon).Select (g => g.Id).ToArray ())
            {
                Selection.RemoveItemsWithEntityId (item);
            }
        }

        /// <summary>
        /// Handles user edits to a characteristic. Changes to a nominal value or an allowance
        /// recompute the specification limits, and changes to a limit recompute the allowances.
        /// Then the details are saved and the project is marked unsaved. Changes made by the
        /// rebuild or by those derivations are ignored.
        /// </summary>
        private void onCharacteristicPropertyChanged (object sender, PropertyChangedEventArgs e)
        {
            if (this.updatingCharacteristics || this.updatingCurrentCharacteristic)
            {
                return;
            }

            var currentCharacteristic = (InspectionCharacteristic) sender;
            switch (e.PropertyName)
            {
                case "InspectionClass":
                    // A typed-in class that is not yet known is added to the list offered to the
                    // user.
                    addAvailableInspectionClass (currentCharacteristic.InspectionClass);
                    saveInspectionCharacteristic (currentCharacteristic);
                    break;

                case "UnitDescription":
                case "Type":
                case "IsKeyCharacteristic":
                case "SpecialNote":
                    saveInspectionCharacteristic (currentCharacteristic);
                    break;

                case "NominalValue":
                    updateCurrentValues (currentCharacteristic);
                    saveInspectionCharacteristic (currentCharacteristic);
                    break;

                case "UpperSpecificationLimit":
                case "LowerSpecificationLimit":
                    updateCurrentAllowances (currentCharacteristic);
                    saveInspectionCharacteristic (currentCharacteristic);
                    break;

                case "UpperAllowance":
                case "LowerAllowance":
                    updateCurrentValues (currentCharacteristic);
                    saveInspectionCharacteristic (currentCharacteristic);
                    break;

                default:
                    break;
            }
        }

        private void addAvailableInspectionClass (string inspectionClass)
        {
            if (!this.viewModel.AvailableInspectionClasses.Contains (inspectionClass))
            {
                this.viewModel.AvailableInspectionClasses.Add (inspectionClass);
            }
        }

        /// <summary>
        /// Example: nominal 10, lower allowance 0.1 and upper allowance 0.2 give a lower limit of
        /// 9.9 and an upper limit of 10.2. The flag stops the limit changes from recomputing the
        /// allowances.
        /// </summary>
        private void updateCurrentValues (InspectionCharacteristic currentCharacteristic)
        {
            this.updatingCurrentCharacteristic = true;
            currentCharacteristic.LowerSpecificationLimit =
                (PreciseValue.Parse (currentCharacteristic.NominalValue) - PreciseValue.Parse (currentCharacteristic.LowerAllowance))
                .ToStringWithBadValueBackup ("");
            currentCharacteristic.UpperSpecificationLimit =
                (PreciseValue.Parse (currentCharacteristic.NominalValue) + PreciseValue.Parse (currentCharacteristic.UpperAllowance))
                .ToStringWithBadValueBackup ("");
            this.updatingCurrentCharacteristic = false;
        }

        /// <summary>
        /// Reverse of updateCurrentValues. Example: nominal 10, lower limit 9.9 and upper limit
        /// 10.2 give a lower allowance of 0.1 and an upper allowance of 0.2. Both subtractions are
        /// arranged so that limits on the outer side of the nominal give positive allowances.
        /// </summary>
        private void updateCurrentAllowances (InspectionCharacteristic currentCharacteristic)
        {
            this.updatingCurrentCharacteristic = true;
            currentCharacteristic.LowerAllowance =
                (PreciseValue.Parse (currentCharacteristic.NominalValue) - PreciseValue.Parse (currentCharacteristic.LowerSpecificationLimit))
                .ToStringWithBadValueBackup ("");
            currentCharacteristic.UpperAllowance =
                (PreciseValue.Parse (currentCharacteristic.UpperSpecificationLimit) - PreciseValue.Parse (currentCharacteristic.NominalValue))
                .ToStringWithBadValueBackup ("");
            this.updatingCurrentCharacteristic = false;
        }

        private void saveInspectionCharacteristic (InspectionCharacteristic currentCharacteristic)
        {
            // The argument order has to follow the constructor's parameter order, since most of
            // the values are strings and a swap would still compile.
            var details = new InspectionPlanningDetails (
                currentCharacteristic.Type,
                currentCharacteristic.InspectionClass,
                currentCharacteristic.NominalValue,
                currentCharacteristic.UpperSpecificationLimit,
                currentCharacteristic.LowerSpecificationLimit,
                currentCharacteristic.UpperAllowance,
                currentCharacteristic.LowerAllowance,
                currentCharacteristic.UnitDescription,
                currentCharacteristic.IsKeyCharacteristic,
                currentCharacteristic.SpecialNote,
                currentCharacteristic.RequirementText);
            ScriptDocument.UpdateCharacteristicDetails (currentCharacteristic.Id, details);
            documentChanged ();
        }

        /// <summary>
        /// Makes the faces and annotations associated with the selected characteristic the current
        /// selection, showing them first if hidden. Nothing changes when no characteristic is
        /// selected.
        /// </summary>
        private void updateRenderView ()
        {
            var currentCharacteristic = this.viewModel.SelectedCharacteristic;

            if (currentCharacteristic != null)
            {
                var associations = this.Product.InspectionPlanning.GetCharacteristicById (currentCharacteristic.Id)
                                       .Associations.Select (FingerprintableToSelection)
                                       .ToArray ();
                showObjectsIfHidden (associations.Select (a => a.EntityId));

                this.updatingRenderSelection = true;
                this.CurrentSelection.MakeCurrentSelection (associations);
                this.updatingRenderSelection = false;
            }
        }

        private void documentChanged ()
        {
            this.commandContainer.SetVariable ("IsProjectSaved", false);
        }

        /// <summary>
        /// Reacts only to selections it did not make itself, and only when at most one item was
        /// added. A balloon's Name is parsed as the characteristic id, so Guid.Parse throws if a
        /// balloon's name is not a Guid. The command state is refreshed for every selection change.
        /// </summary>
        private void onCurrentSelectionChanged (object sender, SelectionChangedEventArgs<ISelectedItem> e)
        {
            if (!this.updatingCurrentSelection && !this.updatingRenderSelection && e.AddedItems.Count <= 1)
            {
                var addedBalloon = RichSelection.ConvertSelectedItemsToEntities<ICadGdtAnnotation> (
                                                    e.AddedItems.Where (i => i.TypeOfEntity == EntityType.Balloon),
                                                    EntityType.GdtAnnotation,
                                                    this.Product)
                                                .FirstOrDefault (a => a.IsBalloon);
                if (addedBalloon != null)
                {
                    var id = Guid.Parse (addedBalloon.Name);
                    this.updatingSelectedCharacteristic = true;
                    // Clicking the balloon of the characteristic that is already selected first
                    // clears the selection, so selecting it again counts as a change.
                    if (getCurrentInspectionCharacteristicId () == id)
                    {
                        this.viewModel.SelectedCharacteristic = null;
                    }

                    selectInspectionCharacteristic (id);
                    this.updatingSelectedCharacteristic = false;
                }
            }

            updateCommandState ();
        }

        /// <summary>
        /// Mirrors the first automation action of the selected recipe query into the view model, or
        /// resets the fields when there is none. Automation mode is on when a query is selected or
        /// any query has an automation action, but it can be edited only when a query is selected.
        /// These writes pass through onInspectionPlanningViewModelPropertyChanged, which
        /// republishes the settings.
        /// </summary>
        private void updateCommandState ()
        {
            var query = this.CurrentSelection.SelectedRecipeQuery;

            var generateInspectionCharacteristic =
                (IGenerateInspectionCharacteristicCmdArgs) (query?.GetActions (ECadCommandType.InspectionAutomation).FirstOrDefault ());
            this.viewModel.IsAutomationMode = query != null || this.ScriptDocument.Queries.Any (q => q.HasAction (ECadCommandType.InspectionAutomation));
            this.viewModel.IsAutomationEditable = query != null && this.viewModel.IsAutomationMode;
            this.viewModel.GenerateCharacteristics = generateInspectionCharacteristic != null;
            if (generateInspectionCharacteristic != null)
            {
                this.viewModel.InspectionClassAutomation = generateInspectionCharacteristic.InspectionClass;
                this.viewModel.IsKeyCharacteristicAutomation = generateInspectionCharacteristic.IsKeyCharacteristic;
                this.viewModel.SplitCharacteristicAutomation = generateInspectionCharacteristic.SplitIntoChildCharacteristics;

                this.viewModel.IsRequirementTextAutomationEnabled = generateInspectionCharacteristic.IsRequirementTextEnabled;
                this.viewModel.RequirementTextAutomation = generateInspectionCharacteristic.RequirementText;
            }
            else
            {
                this.viewModel.InspectionClassAutomation = "";
                this.viewModel.IsKeyCharacteristicAutomation = false;
                this.viewModel.SplitCharacteristicAutomation = false;

                this.viewModel.IsRequirementTextAutomationEnabled = false;
                this.viewModel.RequirementTextAutomation = "";
            }
        }

        /// <summary>
        /// Rebuilds the list when the product loads or updates, or when a tab showing inspection or
        /// all content is selected.
        /// </summary>
        private void onProductUpdated (object sender, BrokeredEventArgs e)
        {
            switch (e.EventType)
            {
                case BrokeredEventType.TabContentSelected:
                {
                    if (e.Data.Cast<ECadCommandType> ().Any (t => t == ECadCommandType.InspectionQcs ||
                                                                  t == ECadCommandType.InspectionAutomation ||
                                                                  t == ECadCommandType.All))
                    {
                        updateInspectionCharacteristics ();
                    }

                    break;
                }

                case BrokeredEventType.ProductLoaded:
                    updateInspectionCharacteristics ();
                    break;

                case BrokeredEventType.ProductUpdated:
                    updateInspectionCharacteristics ();
                    break;
            }
        }

        private void onCommandExecuted (object sender, CommandExecuteEventArgs e)
        {
            switch (e.CommandName)
            {
                case "NewProject":
                case "OpenProject":
                    // The list is cleared first, so a new or opened project gets all-new objects
                    // rather than reusing objects from the previous project.
                    this.viewModel.InspectionPlan.Clear ();
                    updateInspectionCharacteristics ();
                    updateInspectionCharacteristicVisibilities ();
                    updateCommandState ();
                    break;

                case "RefreshImport":
                case "RefreshAll":
                    updateInspectionCharacteristics ();
                    updateInspectionCharacteristicVisibilities ();
                    break;
            }

            if (e.CommandName == "NewProject" || e.CommandName == "OpenProject")
            {
                this.viewModel.SelectedCharacteristic = null;
            }

            // After any command, the tab is enabled only while a product is loaded; this also
            // enables or disables the add command.
            this.viewModel.IsEnabled = this.Product != null;
        }

        /// <summary>
        /// Shows every balloon in the product when a project is opened or refreshed. It does
        /// nothing until the product has a root occurrence.
        /// </summary>
        private void updateInspectionCharacteristicVisibilities ()
        {
            if (this.Product?.RootOccurrence == null)
            {
                return;
            }

            showObjectsIfHidden (this.Product.AllNonComponentOccurrences.OfType<ICadGdtOccurrence> ()
                                     .Where (g => g.IsBalloon)
                                     .Select (g => g.Id));
        }

        /// <summary>
        /// The sequence is enumerated twice, once by Any and once by ToList. The renderer is
        /// skipped when there is nothing to show.
        /// </summary>
        private void showObjectsIfHidden (IEnumerable<int> objectIds)
        {
            if (objectIds.Any ())
            {
                getRenderer ().ShowOrHideObjects (objectIds.ToList (), EHideShowMode.ShowAssociatedPartOccurences, false);
            }
        }

        /// <summary>
        /// The renderer is read from the RenderView script variable on each call rather than kept.
        /// </summary>
        private ICoreRenderer getRenderer ()
        {
            return (ICoreRenderer) this.commandContainer.GetVariable ("RenderView");
        }

        private ICadScriptDocument ScriptDocument
        {
            get { return this.appController.CadScriptDocument; }
        }

        private bool IsInspectionCharacteristicCommandSelectionValid (string arg)
        {
            return this.viewModel.IsEnabled;
        }

        private void AddInspectionCharacteristicExecute (object obj)
        {
            addInspectionCharacteristicCommand ();
        }

        private bool IsEditSelectionValid (string arg)
        {
            return this.viewModel.SelectedCharacteristic != null && this.viewModel.SelectedCharacteristic.Parent == null;
        }

        private void SplitInspectionCharacteristicCommandExecute (object obj)
        {
            splitInspectionCharacteristicCommand ();
        }

        private void DeleteInspectionCharacteristicCommandExecute (object obj)
        {
            deleteInspectionCharacteristicCommand ((InspectionCharacteristic) obj);
        }

        /// <summary>
        /// A face becomes a face selection on the first occurrence of the part that owns it.
        /// Anything else is cast to a GD&amp;T occurrence and selected as a child of its parent, so
        /// any other type throws InvalidCastException.
        /// </summary>
        private ISelectedItem FingerprintableToSelection (IFingerprintable fingerprintable)
        {
            return fingerprintable is ICadFace
                       ? new SelectedFaceItem (
                           this.Product.PartById (((ICadFace) fingerprintable).OwnerPartId).Occurrences.First ().Id,
                           ((ICadFace) fingerprintable).FacePid)
                       : new SelectedChildOccurrenceItem (
                           ((ICadGdtOccurrence) fingerprintable).TypeOfEntity,
                           ((ICadGdtOccurrence) fingerprintable).Parent.Id,
                           ((ICadGdtOccurrence) fingerprintable).Id);
        }
    }
}
