using System;
using System.Collections.Generic;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The workstation's dialogs in the tests: answers yes (and "no" to saving first), hands out the
    /// file names set on it and keeps what it is asked and shown. An error shown fails the test
    /// unless <see cref="RecordErrors"/> is set.
    /// </summary>
    internal sealed class TestUserInputService : IUserInputService
    {
        /// <summary>Whether errors are kept in <see cref="Errors"/> instead of failing the test.</summary>
        public bool RecordErrors { get; set; }

        public List<string> Errors { get; } = new List<string>();

        public List<string> Information { get; } = new List<string>();

        public string LastQuestion { get; private set; }

        public string FileToOpen { get; set; }

        public string FileToSaveAs { get; set; }

        /// <summary>The name last suggested when asked for a file to save as.</summary>
        public string SuggestedName { get; private set; }

        /// <summary>The title of the last recipe name prompt.</summary>
        public string RecipeNamePrompt { get; private set; }

        public bool AskYesNoQuestion(string message, string caption, bool defaultAnswer = false)
        {
            LastQuestion = message;
            return true;
        }

        public void ShowErrorMessage(string message)
        {
            if (!RecordErrors)
            {
                throw new Xunit.Sdk.XunitException(message);
            }
            Errors.Add(message);
        }

        public void ShowErrorMessage(string message, string caption) => ShowErrorMessage(message);

        public void ShowInformationMessage(string message) => Information.Add(message);

        public void ShowWarningMessage(string message, string caption) { }

        public ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction() => ConfirmationResponse.No;

        public void BufferMessages() { }

        public void FlushMessageBuffer() { }

        public bool DiscardProjectErrorsMessage(string message, ECommandsDiscarded whatWasDiscarded) => false;

        public bool ShouldRepairProjectWarnings(string message) => false;

        public string GetFileNameForProjectToOpen() => FileToOpen;

        public string GetFileNameForSaveAs(string defaultName)
        {
            SuggestedName = defaultName;
            return FileToSaveAs;
        }

        public string GetNewName(string caption, string prompt, string defaultValue, Func<string, string> validateAction) => null;

        public void GetRecipeNameToDeploy(string title, List<RecipeMetadata> existingRecipes, ref string recipeName) => RecipeNamePrompt = title;

        public ICoreFingerprint GetComponent(object selection, IEnumerable<int> instanceIdConstraint) => null;

        public void ShowAttributeConflicts(string message, List<AttributeUsage> conflicts) { }

        public void HandlePostToolApply(IScriptOutputArgs status, bool refreshTree = false) { }
    }
}
