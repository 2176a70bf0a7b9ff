/*
 * Drives the attribute commands on an opened pump project. Each test opens the project and
 * registers the editor's commands in the container. It then feeds them through container
 * variables, or through an AttributeStrategy built on a recipe step, and checks the recipe's
 * command args and the product. RegisterAttributeCommands adds the commands, sets the selected
 * step id to -1 and initializes them, so it runs before any ExecuteCommand. The Bronze test
 * bypasses the container and calls CadRefreshController directly between BeginUpdate and
 * EndUpdate. The editor test clears the factory's document first, so that only a later Pump.Open
 * enables the command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The attribute jobs of the workstation on the pump project: the data connector steps of the
    /// recipe added, updated and removed through the commands MainWindow registers, driven as the
    /// workspace's attribute item (AttributeStrategy) drives them.
    /// </summary>
    public class AttributeCommandsTests
    {
        [Fact]
        public void UpdateAndRemoveTheRecipesDataConnectorStep()
        {
            var pump = Pump.Open();
            RegisterAttributeCommands(pump);
            // The opened recipe's Standard step; the counts checked below depend on its records.
            var step = pump.Recipe.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard);
            Assert.NotNull(step);
            // The item wraps this step object itself, and the strategy later refreshes or removes
            // it in this recipe through the same container and user input.
            var item = new WorkspaceItem(null, "Standard", "Standard", step, true, null, true);
            var strategy = new AttributeStrategy(item, pump.Recipe, pump.Container, pump.UserInput);

            // The editor of an existing step publishes its ticked rows under the step's action id.
            var edited = new AddAttributesCmdArgs("AddAttributesCmd") { DataConnectorId = step.DataConnectorId };
            // Leaves out every record whose attribute id ends in "Occurrence Name", so the edit
            // publishes fewer rows than the step holds; the 2 checked below are what remain.
            foreach (var record in step.AttributeRecords.Where(r => !r.AttributeId.ToString().EndsWith("Occurrence Name")))
            {
                edited.AddAttribute(record);
            }
            // Giving the edited args the step's action id, and naming that id as the selected step
            // on the next line, makes the command update the existing step instead of adding one
            // beside it; the Single check below confirms there is still one args entry.
            edited.ChangeActionId(step.ActionId);
            pump.Container.SetVariable("SelectedDeploymentSettingsActionId", step.ActionId);
            pump.Container.SetVariable<IAddAttributesCmdArgs>("UserInterfaceAttributeSettings", edited);
            Assert.True(pump.Container.ExecuteCommand("Trans_AddUpdateAttributes"));
            // IsAssignableFrom fails the test if nothing is left at that action id or it is not an
            // attributes arg.
            var updated = Assert.IsAssignableFrom<IAddAttributesCmdArgs>(pump.Recipe.GetCommandArgByActionId(step.ActionId));
            Assert.Equal(2, updated.AttributeRecords.Count);
            Assert.Single(pump.Recipe.FindFirstCommandWithName("AddAttributesCmd").CommandArgsList);

            // Refreshing the workspace item writes its own step back.
            strategy.Refresh();
            // Back to 3 from 2: the item writes back the step object it was built with, which
            // still holds the record left out of the edit, so refresh replaces the update rather
            // than merging with it.
            Assert.Equal(3, ((IAddAttributesCmdArgs)pump.Recipe.GetCommandArgByActionId(step.ActionId)).AttributeRecords.Count);
            Assert.Single(pump.Recipe.FindFirstCommandWithName("AddAttributesCmd").CommandArgsList);

            // With nothing else using the step's attribute, removal drops both the command arg and
            // the Standard connector, so both lookups return null.
            strategy.Remove();
            Assert.Null(pump.Recipe.GetCommandArgByActionId(step.ActionId));
            Assert.Null(pump.Recipe.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard));
        }

        [Fact]
        public void AStepWhoseAttributeIsSetElsewhereIsNotRemoved()
        {
            var pump = Pump.Open();
            RegisterAttributeCommands(pump);
            var step = pump.Recipe.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard);
            // Single throws unless exactly one record's attribute id ends with ":Type"; that id is
            // then set on Plate.1 by a separate change-attributes action.
            var type = step.AttributeRecords.Single(r => r.AttributeId.ToString().EndsWith(":Type")).AttributeId;
            var plate = pump.Occurrence("Plate.1");
            var change = new ChangeAttributesCommandArgs("ChangeAttributesCmd") { ApplicableObjectTypeId = StandardDynamicObjectTypes.ComponentType.Id, Fingerprint = plate.DagComponent.Fingerprint };
            change.AddOrUpdateAttributeValue(new ModifiedAttributeValue(type, typeof(string), "Cover"));
            // Added straight to the recipe, so this action is the other user of the step's
            // attribute that keeps the step alive.
            pump.Recipe.AddCommandArg(change);

            new AttributeStrategy(new WorkspaceItem(null, "Standard", "Standard", step, true, null, true), pump.Recipe, pump.Container, pump.UserInput).Remove();

            // The very same object still sits at the action id: Remove left the step in place
            // because the recipe sets its attribute elsewhere.
            Assert.Same(step, pump.Recipe.GetCommandArgByActionId(step.ActionId));
        }

        [Fact]
        public void AddANewDataConnectorStep()
        {
            var pump = Pump.Open();
            RegisterAttributeCommands(pump);
            var material = new DynamicAttributeId("6f1d2a8e-3b7c-4e15-9a60-2c4d8b1e5f37:Material");
            // Imported rather than Standard and no ChangeActionId call: with
            // SelectedDeploymentSettingsActionId still -1 from registration, the command adds a
            // new step.
            var settings = new AddAttributesCmdArgs("AddAttributesCmd") { DataConnectorId = KnownDataConnectorIds.Imported };
            settings.AddAttribute(new AttributeSettingsRecord(material,
                new[] { new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.ComponentType.Id, material) }, typeof(string)));
            pump.Container.SetVariable<IAddAttributesCmdArgs>("UserInterfaceAttributeSettings", settings);

            Assert.True(pump.Container.ExecuteCommand("Trans_AddUpdateAttributes"));

            var added = pump.Recipe.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Imported);
            Assert.NotNull(added);
            // Single fails unless the new step holds exactly one record, the Material attribute
            // passed in.
            Assert.Equal(material, Assert.Single(added.AttributeRecords).AttributeId);
            // The existing Standard step stays beside the new one.
            Assert.NotNull(pump.Recipe.GetFirstAttributeDataConnectorWithId(KnownDataConnectorIds.Standard));
        }

        /// <summary>
        /// Trans_Inspector_ApplyChangeAttributes (ApplyChangeAttributesCommand) needs the main
        /// window's view model, a WPF type; the recipe work it does for each selected entity is
        /// run here as it runs it: the Attributes tab's edited value, one change-attributes action
        /// per entity, regenerated in one update.
        /// </summary>
        [Fact]
        public void ChangeAnAttributeOfTheSelectedComponentAsTheApplyCommandDoes()
        {
            var pump = Pump.Open();
            var material = new DynamicAttributeId("6f1d2a8e-3b7c-4e15-9a60-2c4d8b1e5f37:Material");
            var inspectorSettings = new SetAttributesDataWrapper();
            // One edited value under the component type only, so the loops below build args just
            // for component entities.
            inspectorSettings.AddOrUpdateAttributeValue(StandardDynamicObjectTypes.ComponentType.Id, new ModifiedAttributeValue(material, typeof(string), "Bronze"));
            var plate = pump.Select("Plate.1");
            // Resolves the current selection, here only Plate.1, into entities per object type.
            var selection = new RichSelection(pump.Selection, pump.Product, pump.Recipe);

            var refresh = new CadRefreshController();
            // BeginUpdate and EndUpdate bracket every modification in the loop, and the result is
            // checked only after EndUpdate.
            refresh.BeginUpdate();
            foreach (var typeData in inspectorSettings.AllData)
            {
                foreach (var entity in selection.GetEntities(typeData.Key))
                {
                    var args = new ChangeAttributesCommandArgs("ChangeAttributesCmd")
                    {
                        ApplicableObjectTypeId = typeData.Key,
                        Fingerprint = entity.Fingerprint,
                        Settings = (ISetAttributesData)typeData.Value.Clone()
                    };
                    // Success must hold for each entity the selection yields.
                    Assert.True(refresh.ModifyAndRegenerateWithoutCheckingForMatchingCommandArg(args, null, EStickerType.None, ECadCommandType.ChangeAttributesOnEntity, pump.Recipe).Success);
                }
            }
            refresh.EndUpdate(pump.Recipe, new ProgressTracker());

            Assert.Equal("Bronze", plate.DagComponent.GetAttributeValue(material));
            // Besides the value on the component, the recipe now lists the plate's component among
            // entities with a ChangeAttributes action.
            Assert.True(pump.Recipe.GetAllEntitiesWithActions(ECadCommandType.ChangeAttributes, pump.Product).ContainsKey(plate.DagComponent));
        }

        [Fact]
        public void ShowTheAttributeEditorOnlyWithAProductLoaded()
        {
            // No document in the shared factory when the command is initialized, so CanExecute
            // starts false.
            CoreToolkitFactory.Instance.SetCadDocument(null);
            var container = new CoreScriptDocument();
            var windows = new QueryUpdateReorderFindTests.Windows();
            var show = container.AddCommand("Trans_ShowAttributeEditor", new ShowAttributeEditorCommand());
            container.SetVariable<ICoreWindowManager>("WindowManager", windows);
            container.InitializeCommands();
            Assert.False(show.CanExecute);

            // Loading a document enables it; it shows the editor's window.
            Pump.Open();
            // Nothing in this container changed, only the document Pump.Open loads, so CanExecute
            // depends on state outside the container.
            Assert.True(show.CanExecute);
            Assert.True(container.ExecuteCommand("Trans_ShowAttributeEditor"));
            // The window manager stub records exactly one call, showing the AddAttributes window.
            Assert.Equal(new[] { "show AddAttributes" }, windows.Calls);
        }

        /// <summary>
        /// Adds the three commands under MainWindow's names; the selected step id is set before
        /// InitializeCommands, which comes last.
        /// </summary>
        private static void RegisterAttributeCommands(Pump pump)
        {
            // MainWindow: the attribute editor's commands; -1 is "no step selected".
            pump.Container.AddCommand("Trans_ShowAttributeEditor", new ShowAttributeEditorCommand());
            pump.Container.AddCommand("Trans_RemoveSelectedDataConnector", new RemoveAttributesCommand());
            pump.Container.AddCommand("Trans_AddUpdateAttributes", new AddUpdateAttributesInRecipeCommand());
            pump.Container.SetVariable("SelectedDeploymentSettingsActionId", -1);
            pump.Container.InitializeCommands();
        }
    }
}
