using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Selmevex.Core.Framework.WebService;

namespace Selmevex.Core.Workstation
{
    /// <summary>
    /// Picks a recipe on the server: a new recipe under a typed name, or one of the existing
    /// recipes. OK is enabled only when the choice is complete.
    /// </summary>
    public class RecipeSelectorForm : Form
    {
        private readonly RadioButton newRecipeOption = new RadioButton();
        private readonly TextBox newNameBox = new TextBox();
        private readonly RadioButton existingRecipeOption = new RadioButton();
        private readonly ListBox recipeList = new ListBox();
        private readonly Button copyIdButton = new Button();
        private readonly Button okButton = new Button();
        private readonly Button cancelButton = new Button();

        public RecipeSelectorForm()
        {
            newRecipeOption.Text = "New recipe:";
            newRecipeOption.Bounds = new Rectangle(12, 12, 120, 20);
            newNameBox.Bounds = new Rectangle(136, 12, 252, 20);
            existingRecipeOption.Text = "Replace an existing recipe:";
            existingRecipeOption.Bounds = new Rectangle(12, 42, 376, 20);
            // Each recipe is listed by its Name property.
            recipeList.DisplayMember = "Name";
            recipeList.Bounds = new Rectangle(12, 66, 376, 200);
            copyIdButton.Text = "Copy Id";
            copyIdButton.Bounds = new Rectangle(12, 276, 75, 23);
            // UpdateButtons enables this button only while a row is selected.
            copyIdButton.Click += (sender, e) => CopyRecipeId(SelectedItem);
            okButton.Text = "OK";
            okButton.Bounds = new Rectangle(232, 276, 75, 23);
            okButton.Click += (sender, e) =>
            {
                // Set before DialogResult, which closes the modal form.
                OkPressed = true;
                DialogResult = DialogResult.OK;
            };
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Bounds = new Rectangle(313, 276, 75, 23);
            // Only this option's change is watched; the two radio buttons share a container, so
            // checking either one changes this one's state.
            newRecipeOption.CheckedChanged += (sender, e) => UpdateButtons();
            newNameBox.TextChanged += (sender, e) =>
            {
                // Typing a name switches to the new recipe choice.
                newRecipeOption.Checked = true;
                UpdateButtons();
            };
            // Clicking the list switches to the existing recipe choice.
            recipeList.Click += (sender, e) => existingRecipeOption.Checked = true;
            recipeList.SelectedIndexChanged += (sender, e) => UpdateButtons();
            // The existing recipe choice is the default; UpdateButtons then sets the first button
            // states.
            existingRecipeOption.Checked = true;
            UpdateButtons();
            ClientSize = new Size(400, 311);
            Controls.AddRange(new Control[] { newRecipeOption, newNameBox, existingRecipeOption, recipeList, copyIdButton, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
        }

        public List<RecipeMetadata> RecipeDataSource
        {
            set { recipeList.DataSource = value; }
        }

        public string NewRecipeName
        {
            get { return newNameBox.Text; }
            set { newNameBox.Text = value; }
        }

        /// <summary>
        /// Called with the selected recipe when the user asks for its id.
        /// </summary>
        public Action<RecipeMetadata> CopyRecipeId { get; set; }

        public bool OkPressed { get; private set; }

        public bool NewRecipeChosen
        {
            get { return newRecipeOption.Checked; }
        }

        public RecipeMetadata SelectedItem
        {
            get { return (RecipeMetadata)recipeList.SelectedItem; }
        }

        /// <summary>
        /// Offers (or withdraws) the new recipe choice, chosen when offered, and sets the caption.
        /// </summary>
        public void SetNewOption(bool offered, string title)
        {
            newRecipeOption.Enabled = offered;
            newNameBox.Enabled = offered;
            // Both options are set explicitly, so exactly one is checked either way.
            newRecipeOption.Checked = offered;
            existingRecipeOption.Checked = !offered;
            Text = title;
        }

        private void UpdateButtons()
        {
            copyIdButton.Enabled = recipeList.SelectedIndex >= 0;
            // OK needs a non-empty name for a new recipe, or a selected row for an existing one.
            okButton.Enabled = newRecipeOption.Checked ? newNameBox.Text.Length > 0 : recipeList.SelectedIndex >= 0;
        }
    }
}
