/*
 * Tests the workstation's selection, naming, refresh, recipe and attribute-conflict dialogs by
 * showing each modally through ModalDialog.Drive. Each drive action reads what the dialog shows
 * into locals, sets controls as a user would and clicks a button found by its text. The asserts
 * run only after the modal call has returned. ModalDialog.Find returns the first control of the
 * asked type that matches at any depth, so an unfiltered Find relies on that first control being
 * the one meant. The entity picker works on the pump from UiControlsTests.ReadPump, and the other
 * dialogs are filled from literal data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Selmevex.Core.Workstation;
using Selmevex.Core.Workstation.Controllers;
using Xunit;

namespace Selmevex.UiControls.Tests
{
    /// <summary>
    /// Selmevex.Core.Workstation's entity picker and the workstation's Windows Forms dialogs, shown modally on the
    /// virtual display and answered as a user would. CadTransformerUserInputService itself holds
    /// the WPF MainWindow and does not load under Mono, so its dialogs are set up and read back
    /// here as its behaviours do.
    /// </summary>
    [Collection("X display")]
    public class UserInputDialogsTests
    {
        [Fact]
        public void EntityPickerOffersOnlyLegalComponentsAndReturnsTheChosenOne()
        {
            var product = UiControlsTests.ReadPump();
            // The first instance that references Bolt supplies both the entity to be replaced and
            // the one instance id handed to the controller.
            var boltInstance = product.Instances.First(i => i.ReferencedEntity.PublishedName == "Bolt");
            var bolt = boltInstance.ReferencedEntity;
            var plate = product.Components.Single(c => c.PublishedName == "Plate");
            // GetEntityFingerprint shows the given form and returns the chosen component's
            // fingerprint, so it serves as the modal call for Drive.
            var controller = new EntitySelectionController(new EntitySelectionForm(), bolt, new[] { boltInstance.Id }, product);

            string[] offered = null;
            string preselected = null;
            var chosen = ModalDialog.Drive<EntitySelectionForm, object>("entity-selection", form =>
            {
                var list = ModalDialog.Find<ListBox>(form);
                offered = list.Items.Cast<object>().Select(item => item.ToString()).ToArray();
                preselected = list.SelectedItem?.ToString();
                // Selects Plate by its position in the offered list before pressing OK.
                list.SelectedIndex = Array.IndexOf(offered, "Plate");
                ModalDialog.Click(form, "OK");
            }, controller.GetEntityFingerprint);

            // The frame and the pump hold the bolt's instance, so they cannot be its new reference.
            Assert.Equal(new[] { "Bolt", "Washer", "Plate" }, offered);
            // Bolt, the current reference, starts preselected, and the chosen Plate comes back as
            // its Fingerprint.
            Assert.Equal("Bolt", preselected);
            Assert.Equal(plate.Fingerprint, chosen);
        }

        [Fact]
        public void NewNameDialogKeepsARejectedNameAndGivesTheAcceptedOne()
        {
            string rejection = null;
            // ValidateAction returns a message for "Step 2" and null for any other name. The test
            // expects the form to treat null as acceptance.
            var form = new NewNameForm { Text = "Rename Process Step", Prompt = "Name:", NewName = "Step 1", ValidateAction = name => name == "Step 2" ? "Duplicate name" : null };
            ModalDialog.Drive<NewNameForm, DialogResult>("new-name", dialog =>
            {
                // The first OK with "Step 2" is refused: the message appears in a non-empty label
                // other than the prompt, and the dialog stays visible. The same drive action can
                // then correct the name and press OK again.
                dialog.NewName = "Step 2";
                ModalDialog.Click(dialog, "OK");
                rejection = ModalDialog.Find<Label>(dialog, label => label.Text.Length > 0 && label.Text != dialog.Prompt).Text;
                Assert.True(dialog.Visible);
                // Types into the dialog's text box rather than setting NewName, and the accepted
                // "Drilling" is what NewName holds afterwards.
                ModalDialog.Find<TextBox>(dialog).Text = "Drilling";
                ModalDialog.Click(dialog, "OK");
            }, form.ShowDialog);

            Assert.Equal("Duplicate name", rejection);
            Assert.True(form.OkPressed);
            Assert.Equal("Drilling", form.NewName);
        }

        [Fact]
        public void RefreshDialogsShowTheProblemsAndRepairOnRequest()
        {
            string shownWarnings = null;
            // The warning text is shown in a text box, and the Repair button ends the dialog with
            // DialogResult.Yes.
            var warnings = new RefreshWarningsDialogForm("Action Type:  'Erase';     Target:  'Washer'\r\n\r\nnot found");
            var answer = ModalDialog.Drive<RefreshWarningsDialogForm, DialogResult>("refresh-warnings", dialog =>
            {
                shownWarnings = ModalDialog.Find<TextBox>(dialog).Text;
                ModalDialog.Click(dialog, "Repair");
            }, warnings.ShowDialog);
            Assert.Equal(DialogResult.Yes, answer);
            Assert.Contains("'Washer'", shownWarnings);

            string discarded = null;
            // With ECommandsDiscarded.All, the dialog's first label reads that all actions of the
            // project were discarded.
            var errors = new RefreshErrorsDialogForm("Action Type:  'Collapse';     Target:  'Frame'", ECommandsDiscarded.All);
            ModalDialog.Drive<RefreshErrorsDialogForm, DialogResult>("refresh-errors", dialog =>
            {
                discarded = ModalDialog.Find<Label>(dialog).Text;
                ModalDialog.Click(dialog, "OK");
            }, errors.ShowDialog);
            Assert.Equal("All actions of the project were discarded.", discarded);
        }

        [Fact]
        public void RecipeSelectorGivesTheNewNameOrTheChosenRecipe()
        {
            var recipes = new List<RecipeMetadata>
            {
                new RecipeMetadata { Id = Guid.NewGuid(), Name = "bracket" },
                new RecipeMetadata { Id = Guid.NewGuid(), Name = "pump" }
            };
            RecipeMetadata copied = null;
            bool okWithNewName = false;
            // CopyRecipeId is called back with the selected recipe when Copy Id is clicked, which
            // is how copied gets set.
            var form = new RecipeSelectorForm { RecipeDataSource = recipes, NewRecipeName = "pump 2", CopyRecipeId = recipe => copied = recipe };
            // With the new option on and NewRecipeName set, the dialog opens with the new recipe
            // chosen and OK already enabled. The drive action records this before it changes
            // anything.
            form.SetNewOption(true, "Deploy Recipe To Server");
            ModalDialog.Drive<RecipeSelectorForm, DialogResult>("recipe-selector", dialog =>
            {
                okWithNewName = dialog.NewRecipeChosen && ModalDialog.Find<Button>(dialog, b => b.Text == "OK").Enabled;
                // Selecting "pump" and clicking the Replace radio button switch from the new name
                // to that recipe, so NewRecipeChosen ends false and SelectedItem is recipes[1].
                ModalDialog.Find<ListBox>(dialog).SelectedIndex = 1;
                ModalDialog.Find<RadioButton>(dialog, r => r.Text.StartsWith("Replace")).PerformClick();
                ModalDialog.Click(dialog, "Copy Id");
                ModalDialog.Click(dialog, "OK");
            }, form.ShowDialog);

            Assert.True(okWithNewName);
            Assert.True(form.OkPressed);
            Assert.False(form.NewRecipeChosen);
            Assert.Same(recipes[1], form.SelectedItem);
            Assert.Same(recipes[1], copied);
        }

        [Fact]
        public void AttributeConflictsListEachAttributeInUseAndWhatUsesIt()
        {
            var material = new DynamicAttributeId(Guid.NewGuid(), "Material");
            var conflicts = new List<AttributeUsage>
            {
                new AttributeUsage(new DynamicObjectTypeAttributeIdTuple(StandardDynamicObjectTypes.WorkspaceType.Id, material), "Material", "Query 'Steel parts'")
            };
            string[] rows = null;
            var form = new AttributeConflictsForm { Message = "Cannot update the attributes because the following attributes are in use." };
            // SetData is called before the form is shown, and the list view is filled from these
            // usages.
            form.SetData(conflicts);
            ModalDialog.Drive<AttributeConflictsForm, DialogResult>("attribute-conflicts", dialog =>
            {
                // Each row joins the first two subitems: the attribute's display name, then what
                // uses it.
                rows = ModalDialog.Find<ListView>(dialog).Items.Cast<ListViewItem>().Select(item => item.SubItems[0].Text + " | " + item.SubItems[1].Text).ToArray();
                ModalDialog.Click(dialog, "OK");
            }, form.ShowDialog);

            Assert.Equal(new[] { "Material | Query 'Steel parts'" }, rows);
        }
    }
}
