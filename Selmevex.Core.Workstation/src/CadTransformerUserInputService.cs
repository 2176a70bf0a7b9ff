/*
 * Gathers every prompt and dialog the workstation shows and routes most of them through delegate
 * properties. The constructor installs dialog-based defaults, and outside code can replace any of
 * them. The public methods mostly just call the current delegate. The file pickers, recipe
 * selection and the information and warning boxes show their dialogs directly. Error messages can
 * be held back: BufferMessages starts a queue, ShowErrorMessage adds to it while it exists, and
 * FlushMessageBuffer shows the queued messages in order and then turns buffering off. Neither the
 * save-or-cancel confirmation nor the progress behaviour gets a default here, so each must be
 * assigned before its forwarding method runs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Framework;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Selmevex.Core.Workstation
{
    public class CadTransformerUserInputService : IUserInputService
    {
        /// <summary>
        /// Serves as owner for the message boxes and supplies the current project file name, the
        /// app controller and the UI refresh.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// When null, errors are shown at once; when non-null, it holds (message, caption) pairs
        /// until FlushMessageBuffer.
        /// </summary>
        private Queue<KeyValuePair<string, string>> _performErrorMessage;

        public CadTransformerUserInputService(MainWindow winApp)
        {
            _mainWindow = winApp;

            // Returns the edited name only when OK was pressed; cancelling or closing gives null,
            // which callers read as "no name".
            GetNewNameBehavior = (caption, prompt, defaultValue, validateAction) =>
            {
                var nameForm = new NewNameForm() {Text = caption, Prompt = prompt, NewName = defaultValue, ValidateAction = validateAction};
                nameForm.ShowDialog();

                if (nameForm.OkPressed)
                {
                    return nameForm.NewName;
                }

                return null;
            };

            // Only a Yes result from the dialog counts as permission to repair; any other result
            // declines.
            ShouldRepairProjectWarningsBehavior = message =>
            {
                var form = new RefreshWarningsDialogForm(message);
                return form.ShowDialog() == System.Windows.Forms.DialogResult.Yes;
            };

            // The dialog only informs: its result is ignored and true is returned, so the discard
            // goes ahead.
            ShouldDiscardProjectErrorsBehavior = (message, whatWasDiscarded) =>
            {
                var form = new RefreshErrorsDialogForm(message, whatWasDiscarded);
                form.ShowDialog();
                return true;
            };

            // These are instance-method groups because they need _mainWindow as the dialog owner.
            AskYesNoQuestionBehavior = ShowYesNoQuestion;
            ShowErrorBehavior = ShowErrorWindow;
        }

        /// <summary>
        /// Has a private getter and is read only by GetFileNameForProjectToOpen, which consumes it
        /// once.
        /// </summary>
        public string ProjectFileToOpenFromCommandline { private get; set; }

        /// <summary>
        /// Outside code can replace these behaviours but cannot read the one currently set.
        /// </summary>
        public Func<string, bool> ShouldRepairProjectWarningsBehavior { private get; set; }

        public Func<string, ECommandsDiscarded, bool> ShouldDiscardProjectErrorsBehavior { private get; set; }

        public ConfirmationDelegate AskWhetherToSaveTheProjectOrCancelTheActionBehavior { private get; set; }

        public Action<Func<Tuple<string, double>>> ShowProgressAndWaitForCompletionBehavior { private get; set; }

        public GetNameDelegate GetNewNameBehavior { private get; set; }

        public YesNoQuestionDelegate AskYesNoQuestionBehavior { private get; set; }

        public ShowErrorDelegate ShowErrorBehavior { private get; set; }

        /// <summary>
        /// This is the only behaviour set by a property initializer, which works because
        /// ShowConflicts is static.
        /// </summary>
        public ShowConflictsDelegate ShowConflictsBehavior { private get; set; } = ShowConflicts;

        public bool DiscardProjectErrorsMessage(string message, ECommandsDiscarded whatWasDiscarded)
        {
            return ShouldDiscardProjectErrorsBehavior(message, whatWasDiscarded);
        }

        public bool ShouldRepairProjectWarnings(string message)
        {
            return ShouldRepairProjectWarningsBehavior(message);
        }

        public void ShowProgressAndWaitForCompletion(Func<Tuple<string, double>> getProgress)
        {
            ShowProgressAndWaitForCompletionBehavior(getProgress);
            // Runs only after the progress behaviour returns, so notifications held during the
            // tool run appear after the progress UI has finished.
            _mainWindow.AppController.ReleaseBrokeredNotifications(); //This pops up any messageboxes created during tool operation
        }

        public string GetFileNameForSaveAs(string defaultName)
        {
            var dlgSaveDialog = new SaveFileDialog
            {
                DefaultExt = ".cax",
                Filter = "Project files|*.cax|All files|*.*",
                Title = "Save Project As"
            };
            // Prefills from the open project. For example, "C:\Work\a.cax" gives FileName "a.cax"
            // and InitialDirectory "C:\Work". defaultName is used only when the name is empty. An
            // ArgumentException from an invalid path is swallowed, and the dialog then opens
            // unfilled.
            if (_mainWindow.CurrentProjectFileName != "")
            {
                try
                {
                    dlgSaveDialog.FileName = System.IO.Path.GetFileName(_mainWindow.CurrentProjectFileName) ?? "";
                    dlgSaveDialog.InitialDirectory = System.IO.Path.GetDirectoryName(_mainWindow.CurrentProjectFileName) ?? "";
                }
                catch (System.ArgumentException)
                {
                }
            }
            else if (defaultName != null)
            {
                dlgSaveDialog.FileName = defaultName;
            }
            bool? result = dlgSaveDialog.ShowDialog();

            // ShowDialog gives a nullable bool; null or false means the user cancelled, and null
            // is returned.
            if (!result.HasValue || !result.Value)
            {
                return null;
            }

            string fileName = dlgSaveDialog.FileName;
            return fileName;
        }

        public void HandlePostToolApply(IScriptOutputArgs status, bool refreshTree)
        {
            // Marks the project unsaved after every tool apply, whether or not the tool succeeded.
            _mainWindow.RefreshUIAfterNavigation(refreshTree);
            _mainWindow.IsProjectSaved = false; 
            // Reports an error only for a non-null, failed status that has a non-empty message,
            // and routes it through the main window's UserInputService.
            if (status != null && !status.Success && !string.IsNullOrEmpty(status.ErrorMessage))
            {
                _mainWindow.UserInputService.ShowErrorMessage(status.ErrorMessage);
            }
        }

        public ICoreFingerprint GetComponent(object selection, IEnumerable<int> instanceIdConstraint)
        {
            // Passes the selection, the optional instance-id constraint and the CAD product to the
            // controller and returns whatever fingerprint it yields.
            var controller = new EntitySelectionController(new EntitySelectionForm(), selection, instanceIdConstraint, _mainWindow.AppController.CadProduct);
            var entity = controller.GetEntityFingerprint();
            return entity;
        }

        public string GetFileNameForProjectToOpen()
        {
            var dlgOpenDialog = new OpenFileDialog
            {
                AddExtension = false,
                Filter = "Project Files|*.cax|All files|*.*",
                Title = "Open Project",
            };

            string filename = null;
            // A command-line file is used once: the first call returns it and clears it, and later
            // calls show the dialog. A cancelled dialog returns null.
            if (ProjectFileToOpenFromCommandline != null)
            {
                filename = ProjectFileToOpenFromCommandline;
                ProjectFileToOpenFromCommandline = null;
            }
            else
            {
                bool? result = dlgOpenDialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    filename = dlgOpenDialog.FileName;
                }
            }

            return filename;
        }

        /// <summary>
        /// recipeName goes both ways. Its incoming value seeds the new-recipe field. After OK it
        /// holds either the new name or the selected recipe's name, and cancelling sets it to null.
        /// </summary>
        public void GetRecipeNameToDeploy(string title, List<RecipeMetadata> existingRecipes, ref string recipeName)
        {
            var recipeSelector = new RecipeSelectorForm()
            {
                RecipeDataSource = existingRecipes,
                NewRecipeName = recipeName,
                CopyRecipeId = metadata => Clipboard.SetText(metadata.Id.ToString())
            };
            recipeSelector.SetNewOption(true, title);
            recipeSelector.ShowDialog();

            if (recipeSelector.OkPressed)
            {
                if (recipeSelector.NewRecipeChosen)
                {
                    recipeName = recipeSelector.NewRecipeName;
                }
                else
                {
                    RecipeMetadata recipe = recipeSelector.SelectedItem;
                    recipeName = recipe.Name;
                }
            }
            else
            {
                recipeName = null;
            }
        }

        public string GetNewName(string caption, string prompt, string defaultValue, Func<string, string> validateAction)
        {
            return GetNewNameBehavior(caption, prompt, defaultValue, validateAction);
        }

        /// <summary>
        /// The default conflicts behaviour shows the message and the list of conflicts in a modal
        /// form.
        /// </summary>
        private static void ShowConflicts(string message, List<AttributeUsage> conflicts)
        {
            var form = new AttributeConflictsForm {Message = message};
            form.SetData(conflicts);
            form.ShowDialog();
        }

        /// <summary>
        /// Uses the caption "Notice" when none is given.
        /// </summary>
        public void ShowErrorMessage(string message)
        {
            ShowErrorMessage(message, "Notice");
        }

        public void ShowErrorMessage(string message, string caption)
        {
            // No queue means messages are not being buffered, so the message is shown now.
            if (_performErrorMessage == null)
            {
                DisplayMessage(message, caption);
            }
            else
            {
                _performErrorMessage.Enqueue(item:new KeyValuePair<string, string>(message, caption));
            }
        }

        /// <summary>
        /// Both immediate and flushed messages pass through here, so they use whatever
        /// ShowErrorBehavior is current at display time.
        /// </summary>
        private void DisplayMessage(string message, string caption)
        {
            ShowErrorBehavior(message, caption);
        }

        /// <summary>
        /// Information and warning messages skip the buffer and the behaviours; they always show at
        /// once, owned by the main window.
        /// </summary>
        public void ShowInformationMessage(string message)
        {
            MessageBox.Show(_mainWindow, message);
        }

        public void ShowWarningMessage(string message)
        {
            ShowWarningMessage(message, "Warning");
        }

        public void ShowWarningMessage(string message, string caption)
        {
            MessageBox.Show(_mainWindow, message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public bool AskYesNoQuestion(string message, string caption, bool defaultAnswer)
        {
            return AskYesNoQuestionBehavior(message, caption, defaultAnswer);
        }

        private bool ShowYesNoQuestion(string message, string caption, bool defaultAnswer)
        {
            // defaultAnswer picks the default button. With false, No is the default, so pressing
            // Enter answers No. Only a Yes result returns true.
            MessageBoxResult defaultButton = defaultAnswer ? MessageBoxResult.Yes : MessageBoxResult.No;
            return MessageBox.Show(_mainWindow, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, defaultButton) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The default error display is a modal ErrorMessageWindow owned by the main window.
        /// </summary>
        void ShowErrorWindow( string message, string caption)
        {
            var form = new ErrorMessageWindow {Title=caption, Message = message, Owner = _mainWindow };
            form.ShowDialog();
        }

        public ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction()
        {
            return AskWhetherToSaveTheProjectOrCancelTheActionBehavior();
        }

        public void ShowAttributeConflicts(string message, List<AttributeUsage> conflicts)
        {
            ShowConflictsBehavior(message, conflicts);
        }

        public void BufferMessages()
        {
            // Creates a new queue each time, so calling this twice drops any messages buffered but
            // not yet shown.
            _performErrorMessage = new Queue<KeyValuePair<string, string>>();
        }

        public void FlushMessageBuffer()
        {
            // With no buffer, `?.Count` is null and the comparison is false, so nothing is shown.
            // Messages come out in the order they were queued, and DisplayMessage calls the
            // behaviour directly, so they are not queued again.
            while (_performErrorMessage?.Count > 0)
            {
                var dequeue = _performErrorMessage.Dequeue();
                DisplayMessage(dequeue.Key, dequeue.Value);
            }

            // Turns buffering off, so later errors show immediately.
            _performErrorMessage = null;
        }

        /// <summary>
        /// These delegate types give the signatures of the replaceable behaviours above.
        /// </summary>
        public delegate ConfirmationResponse ConfirmationDelegate();

        public delegate string GetNameDelegate(string caption, string prompt, string defaultValue, Func<string, string> validateAction);

        public delegate void ShowConflictsDelegate(string message, List<AttributeUsage> conflicts);

        public delegate void ShowErrorDelegate(string message, string caption);

        public delegate bool YesNoQuestionDelegate(string message, string caption, bool defaultAnswer);
    }
}
