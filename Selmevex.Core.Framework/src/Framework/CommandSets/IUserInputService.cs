using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;

namespace Selmevex.Core.Framework.CommandSets
{
    /// <summary>
    /// What a workstation command asks of the user, and how it reports back: messages, questions,
    /// file names. The workstation answers through its dialogs; other hosts answer their own way.
    /// </summary>
    public interface IUserInputService
    {
        void ShowErrorMessage(string message);

        void ShowErrorMessage(string message, string caption);

        void ShowInformationMessage(string message);

        void ShowWarningMessage(string message, string caption);

        bool AskYesNoQuestion(string message, string caption, bool defaultAnswer = false);

        /// <summary>
        /// Asked before the open project is replaced.
        /// </summary>
        ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction();

        /// <summary>
        /// Holds error messages back until FlushMessageBuffer.
        /// </summary>
        void BufferMessages();

        void FlushMessageBuffer();

        /// <summary>
        /// True when the user wants the discarded project errors dropped from the recipe.
        /// </summary>
        bool DiscardProjectErrorsMessage(string message, ECommandsDiscarded whatWasDiscarded);

        bool ShouldRepairProjectWarnings(string message);

        /// <summary>
        /// The project file to open, or null when the user cancelled.
        /// </summary>
        string GetFileNameForProjectToOpen();

        /// <summary>
        /// The file to save the project as, or null when the user cancelled.
        /// </summary>
        string GetFileNameForSaveAs(string defaultName);

        /// <summary>
        /// A name typed by the user, checked by validateAction (which returns an error text or
        /// null); null when the user cancelled.
        /// </summary>
        string GetNewName(string caption, string prompt, string defaultValue, Func<string, string> validateAction);

        /// <summary>
        /// Sets recipeName to the chosen (new or existing) recipe name, or to null when cancelled.
        /// </summary>
        void GetRecipeNameToDeploy(string title, List<RecipeMetadata> existingRecipes, ref string recipeName);

        /// <summary>
        /// Lets the user pick a component among the selection, optionally limited to instance ids.
        /// </summary>
        ICoreFingerprint GetComponent(object selection, IEnumerable<int> instanceIdConstraint);

        void ShowAttributeConflicts(string message, List<AttributeUsage> conflicts);

        /// <summary>
        /// Brings the user interface up to date after a tool changed the recipe and reports the
        /// tool's error, if any.
        /// </summary>
        void HandlePostToolApply(IScriptOutputArgs status, bool refreshTree = false);
    }
}
