/*
 * Drives the reorganize section of the transformation inspector. It keeps the shared reorganize
 * and delete settings in command container variables, copies user toggles from
 * ReorganizeToolViewModel into them, and rebuilds them from the script document on each selection
 * update. Update merges the per-occurrence restructure arguments and the selected recipe query
 * through a SettingsCombiner, then makes a second pass over instances, GDT annotations,
 * supplemental geometry and views to work out the delete mode. Choosing a referenced part goes
 * through IUserInputService and writes the result back into the same shared settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Interfaces;
using Selmevex.Core.Workstation.LegacyCommands;

namespace Selmevex.Core.Workstation.Controllers
{
    [Obfuscation(Exclude = true)]
    public class ReorganizeTabController : TransformationInspectorTabController
    {
        private readonly ITransformationInspectorView view;
        private readonly ITreeObjectProvider treeObjectProvider;
        private readonly IUserInputService userInputService;
        /// <summary>
        /// Turns script-document restructure arguments into per-tree-object settings; only Update
        /// uses it.
        /// </summary>
        private readonly IReorganizeSettingsMapper mapper;

        /// <summary>
        /// Created once and handed to the view in the constructor, so every later UI state change
        /// arrives through this one instance.
        /// </summary>
        private readonly ReorganizeToolViewModel viewModel = new ReorganizeToolViewModel();

        /// <summary>
        /// Single field key for the delete-mode combiner; Update and ProcessEntity must use the
        /// same key.
        /// </summary>
        private const string ModeField = "M";

        public ReorganizeTabController(IBasicSelection selection, ICadBaseController appController, IScriptDocument commandContainer, ITransformationInspectorView view, ITreeObjectProvider treeObjectProvider, IUserInputService userInputService, IReorganizeSettingsMapper mapper) : base(selection, appController, commandContainer)
        {
            this.view = view;
            this.treeObjectProvider = treeObjectProvider;
            this.userInputService = userInputService;
            this.mapper = mapper;

            // Initialize the SetInitialPosition variable assuming it has not been set yet. Then register an event to update the 
            // SetInitialPosition variable whenever the SetInitialPosition button has been pressed.
            commandContainer.SetVariable("SetInitialPosition", false);

            // The returned ICommand is kept so it can be wrapped for the view and have its
            // settings input rebound below.
            ICommand applyCommand = appController.AddCommandToCommandContainer(new ApplyReorganizeActionCommand(viewModel), "Trans_Inspector_ApplyReorganizeAction");
            InspectorReorganizeSettings = new ReorganizeSettings();

            // Starts as LogicalMove, matching an unchecked Delete box; the property handler and
            // Update later switch it between LogicalMove and LogicalDelete.
            CurrentDeleteSettings = new DeleteSettings
            {
                DeleteAction = EPartDeletionMode.LogicalMove
            };

            // Points the apply command's UIDeleteSettings input at the InspectorDeleteSettings
            // variable that CurrentDeleteSettings reads and writes.
            appController.OverrideCommandBinding(applyCommand, "UIDeleteSettings", "InspectorDeleteSettings");

            view.ReorganizeToolViewModel = viewModel;
            viewModel.ApplyCommand = new CoreCommandWrapper(commandContainer, applyCommand, view.Dispatcher);
            viewModel.ChooseReferencedPartCommand = new DumbCommand(ChooseReferencedPartHandler);
            viewModel.PropertyChanged += ReorganizeToolViewModel_PropertyChanged;
        }

        public override void Refresh()
        {
            // With the legacy controls on, the next Update refreshes the referenced-component name
            // and may enable its picker.
            viewModel.LegacyControlsVisible = true;
        }

        /// <summary>
        /// Copies single UI toggles into the shared settings and ignores every other property name.
        /// For example, checking Delete sets the delete action to LogicalDelete, and unchecking it
        /// sets LogicalMove again.
        /// </summary>
        private void ReorganizeToolViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(viewModel.Delete):
                    CurrentDeleteSettings.DeleteAction = viewModel.Delete ? EPartDeletionMode.LogicalDelete : EPartDeletionMode.LogicalMove;
                    break;
                case nameof(viewModel.Collapse):
                    InspectorReorganizeSettings.CollapseAssembly = viewModel.Collapse;
                    break;
                case nameof(viewModel.SetInitialPosition):
                    // Keeps the container variable in step with the check box, replacing the false
                    // seeded in the constructor.
                    commandContainer.SetVariable("SetInitialPosition", viewModel.SetInitialPosition);
                    break;
            }
        }

        public override ECadCommandType TabCommandType => ECadCommandType.Restructure;

        /// <summary>
        /// There is no backing field: each get and set goes to the command container variable, so
        /// this controller and the apply command work on the same stored value.
        /// </summary>
        private IReorganizeSettings InspectorReorganizeSettings
        {
            get => appController.GetVariableFromCommandContainer<IReorganizeSettings>("InspectorReorganizeSettings");
            set => appController.SetVariableInCommandContainer("InspectorReorganizeSettings", value);
        }

        private void ChooseReferencedPartHandler()
        {
            // A null instance in the selection is mapped to the root occurrence id; for example, a
            // selection of null and an instance with id 7 gives [rootId, 7].
            List<int> occurrenceIds = CurrentSelection.GetInstances().Select(instance => instance?.Id ?? appController.CadProduct.RootOccurrence.Id).ToList();

            // The stored referenced part, if any, is resolved and passed to the picker as the
            // current choice; a fingerprint that does not resolve to an ICadDagComponent gives
            // null.
            ICadDagComponent referencedComponent = InspectorReorganizeSettings.ReferencedPart == null ? null : Product.FindEntityByFingerprint(InspectorReorganizeSettings.ReferencedPart) as ICadDagComponent;
            ICoreFingerprint result = userInputService.GetComponent(referencedComponent, occurrenceIds);

            // A null result leaves both the stored referenced part and the displayed name
            // unchanged.
            if (result != null)
            {
                InspectorReorganizeSettings.ReferencedPart = result;
                viewModel.ReferencedComponentName = GetPresentableNameForFingerprint(InspectorReorganizeSettings.ReferencedPart, appController.CadProduct);
            }
        }

        /// <summary>
        /// Returns the root assembly name for a root fingerprint, otherwise the published name of
        /// the entity the fingerprint resolves to; a null product, or an entity that is not an
        /// ICadDagBase, gives an empty string.
        /// </summary>
        private static string GetPresentableNameForFingerprint(ICoreFingerprint fingerprint, ICadProduct product)
        {
            if (product != null)
            {
                if (fingerprint != null && fingerprint.IsRoot) return product.RootAssembly.PublishedName;
                if (product.FindEntityByFingerprint(fingerprint) is ICadDagBase result) return result.PublishedName;
            }
            return string.Empty;
        }

        public override void Update(IRichSelection currentSelection)
        {
            // The tool is shown when the selection holds at least one component, query, GDT, view
            // or supplemental geometry occurrence.
            view.ReorganizeToolVisible = currentSelection.IsAnyComponentOccurrenceSelected
                                      || currentSelection.IsAnyQuerySelected
                                      || currentSelection.IsAnyGdtOccurrenceSelected
                                      || currentSelection.IsAnyViewOccurrenceSelected
                                      || currentSelection.IsAnySupplementalGeometryOccurrenceSelected;

            // Each field collects a value from every selected occurrence and is read back later
            // with a fallback.
            SettingsCombiner combiner = SettingsCombiner.CreateNewCombiner
                                                        .WithField("RestructureType", typeof(RestructureType))
                                                        .And.WithField("Collapse", typeof(bool))
                                                        .And.WithField("ReferencedComponent", typeof(ICoreFingerprint))
                                                        .And.WithField("SourceLocation", typeof(ICadComponentOccurrence));

            ICadComponentOccurrence[] selectedOccurrences = currentSelection.GetComponentOccurrences().ToArray();

            ICadProduct product = appController.CadProduct;

            // Above ControllerSettings.SelectionLimit the per-occurrence scan is skipped, so the
            // fields hold only what the recipe query adds and the fallbacks below supply the rest.
            if (currentSelection.Count <= ControllerSettings.SelectionLimit)
            {
                // Built once per update and shared by every occurrence lookup in the loop.
                Dictionary<int, List<IFingerprintBasedArgs>> entityIdToCommandArgsMap = mapper.BuildEntityIdToRestructureArgMap(appController.CadScriptDocument, product);

                foreach (ICadComponentOccurrence occurrence in selectedOccurrences)
                {
                    ITreeObject treeObject = treeObjectProvider.GetTreeObject(occurrence.Id);
                    IReorganizeSettings occurrenceSettings = mapper.GetSettingsForTreeObject(treeObject, entityIdToCommandArgsMap);

                    combiner.ProcessFieldValue("RestructureType", occurrenceSettings.RestructureType);
                    // A null CollapseAssembly is counted as false.
                    combiner.ProcessFieldValue("Collapse", occurrenceSettings.CollapseAssembly.GetValueOrDefault());
                    combiner.ProcessFieldValue("ReferencedComponent", occurrenceSettings.ReferencedPart);
                    combiner.ProcessFieldValue("SourceLocation", occurrenceSettings.SourceLocation);
                }
            }

            // restructure.collapse is different because it can be shared between scopecmdargs and subprocess querycmdargs
            IQueryCmdArgs queryArgs = currentSelection.SelectedRecipeQuery;
            if (queryArgs != null)
            {
                // For a query, collapse means it has a Scope action, and that value is merged into
                // the same field as the occurrences' values.
                combiner.ProcessFieldValue("Collapse", queryArgs.HasAction(ECadCommandType.Scope));
            }

            ICoreFingerprint referencedComponent = combiner.GetValue("ReferencedComponent", (ICoreFingerprint)null);
            // The fallbacks are Move, no collapse, no referenced part and no source location.
            var newSettings = new ReorganizeSettings
            {
                RestructureType = combiner.GetValue("RestructureType", RestructureType.Move),
                CollapseAssembly = combiner.GetValue("Collapse", false),
                ReferencedPart = referencedComponent,
                SourceLocation = combiner.GetValue("SourceLocation", (ICadComponentOccurrence)null)
            };
            // Replaces the whole shared object, so changes the property handler made before this
            // update are overwritten.
            InspectorReorganizeSettings = newSettings;

            viewModel.CollapseAssemblyEnabled = currentSelection.IsAnyAssemblyOccurrenceSelected || currentSelection.IsAnyQuerySelected;

            // Enabled only when the root is an assembly occurrence and at least one selected
            // occurrence is its direct child.
            viewModel.SetInitialPositionEnabled = Product?.RootOccurrence is ICadAssemblyOccurrence rootOccurrence && selectedOccurrences.Any(o => o.Parent == rootOccurrence);
            // Checked when any selected occurrence that has an instance already has a
            // SetInitialPosition command in the script document.
            viewModel.SetInitialPosition = selectedOccurrences.Any(o => o.Instance != null && appController.CadScriptDocument.GetCommandArgsForCommandTypeAndEntity(ECadCommandType.SetInitialPosition, o.Instance, product).Count > 0);

            viewModel.Collapse = newSettings.CollapseAssembly.GetValueOrDefault();

            if (viewModel.LegacyControlsVisible)
            {
                viewModel.ReferencedComponentName = GetPresentableNameForFingerprint(newSettings.ReferencedPart, product);
            }
            // The picker is off when the root is selected or while the legacy controls are hidden.
            viewModel.ReferencedComponentSelectionEnabled = viewModel.LegacyControlsVisible && !currentSelection.IsRootOccurrenceSelected;

            // A fresh combiner holding only the delete-mode field for the second pass.
            combiner = SettingsCombiner.CreateNewCombiner.WithField(ModeField, typeof(EPartDeletionMode));

            // Each loop stops at the first conflict; because the conflict persists, each later
            // loop processes one entity and then stops as well.
            foreach (ICadInstance instance in currentSelection.GetInstances())
            {
                if (!ProcessEntity(instance, combiner)) break;
            }
            foreach (ICadGdtAnnotation gdt in currentSelection.GetGdt())
            {
                if (!ProcessEntity(gdt, combiner)) break;
            }
            foreach (ICadSupplementalGeometry supplementalGeometry in currentSelection.GetSupplementalGeometry())
            {
                if (!ProcessEntity(supplementalGeometry, combiner)) break;
            }
            foreach (INamedView view in currentSelection.GetViews())
            {
                if (!ProcessEntity(view, combiner)) break;
            }

            queryArgs = currentSelection.SelectedRecipeQuery;
            if (queryArgs != null)
            {
                // The query adds LogicalDelete if it has a Delete action and LogicalMove
                // otherwise.
                combiner.ProcessFieldValue(ModeField, queryArgs.HasAction(ECadCommandType.Delete) ? EPartDeletionMode.LogicalDelete : EPartDeletionMode.LogicalMove);
            }

            EPartDeletionMode currentMode = combiner.GetValue(ModeField, EPartDeletionMode.LogicalMove);
            // LogicalMove is the fallback, so Delete stays unchecked when no mode was gathered.
            viewModel.Delete = currentMode == EPartDeletionMode.LogicalDelete;
        }

        /// <summary>
        /// Merges the entity's recorded delete mode into the combiner and returns whether every
        /// field is still free of conflict; an entity whose mode comes back as Default adds
        /// nothing, so it cannot cause a conflict.
        /// </summary>
        private bool ProcessEntity(ICadEntity entity, SettingsCombiner combiner)
        {
            EPartDeletionMode mode = default;
            appController.CadScriptDocument.GetDeleteValuesFromCommandArgs(appController.CadProduct, entity, out mode);

            if (mode != EPartDeletionMode.Default)
            {
                combiner.ProcessFieldValue(ModeField, mode);
            }
            return !combiner.HasAnyConflict;
        }

        /// <summary>
        /// Backed by the InspectorDeleteSettings variable, the same one the apply command's input
        /// is bound to.
        /// </summary>
        private DeleteSettings CurrentDeleteSettings
        {
            get => appController.GetVariableFromCommandContainer<DeleteSettings>("InspectorDeleteSettings");
            set => appController.SetVariableInCommandContainer("InspectorDeleteSettings", value);
        }
    }
}
