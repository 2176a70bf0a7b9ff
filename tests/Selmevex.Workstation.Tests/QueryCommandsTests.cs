using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The queries job of the workstation: the query commands registered in the command container
    /// as QueryController does, fed through the container's variables.
    /// </summary>
    public class QueryCommandsTests
    {
        [Fact]
        public void AddRenameAndDeleteAQueryThroughTheCommandContainer()
        {
            CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
            var recipe = new CadScriptDocument();
            var selection = new BasicSelection();
            var userInput = new YesUserInputService();
            var container = new CoreScriptDocument();
            container.AddCommand("Trans_AddQuery", new AddQueryCommand(true));
            container.AddCommand("Trans_RenameQuery", new RenameQueryCommand());
            container.AddCommand("Trans_DeleteQuery", new DeleteQueryCommand());
            container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
            container.SetVariable("Recipe", recipe);
            container.SetVariable("CoreSelectionList", selection);
            container.SetVariable("QuerySettings", new QueryExpression());

            Assert.True(container.ExecuteCommand("Trans_AddQuery"));
            var added = Assert.Single(recipe.Queries);
            var id = added.ActionId;

            selection.Add(new SelectedItem(EntityType.Query, id));
            container.SetVariable("QueryName", "Fasteners");
            Assert.True(container.ExecuteCommand("Trans_RenameQuery"));
            Assert.Equal("Fasteners", Assert.Single(recipe.Queries).Name);
            // Renaming to the name the query already has is not offered, and running it does nothing.
            container.SetVariable("QueryName", "Fasteners");
            Assert.False(container.ExecuteCommand("Trans_RenameQuery"));

            container.SetVariable("ContextQueryId", id);
            Assert.True(container.ExecuteCommand("Trans_DeleteQuery"));
            Assert.Empty(recipe.Queries);
            Assert.Equal("Are you sure you want to delete query 'Fasteners'?", userInput.LastQuestion);
        }

        /// <summary>Answers yes to every question and records it; the other calls are not made on this path.</summary>
        private sealed class YesUserInputService : IUserInputService
        {
            public string LastQuestion { get; private set; }

            public bool AskYesNoQuestion(string message, string caption, bool defaultAnswer = false)
            {
                LastQuestion = message;
                return true;
            }

            public void ShowErrorMessage(string message) => throw new Xunit.Sdk.XunitException(message);

            public void ShowErrorMessage(string message, string caption) => throw new Xunit.Sdk.XunitException(message);

            public void ShowInformationMessage(string message) { }

            public void ShowWarningMessage(string message, string caption) { }

            public ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction() => default(ConfirmationResponse);

            public void BufferMessages() { }

            public void FlushMessageBuffer() { }

            public bool DiscardProjectErrorsMessage(string message, ECommandsDiscarded whatWasDiscarded) => false;

            public bool ShouldRepairProjectWarnings(string message) => false;

            public string GetFileNameForProjectToOpen() => null;

            public string GetFileNameForSaveAs(string defaultName) => null;

            public string GetNewName(string caption, string prompt, string defaultValue, Func<string, string> validateAction) => null;

            public void GetRecipeNameToDeploy(string title, List<RecipeMetadata> existingRecipes, ref string recipeName) { }

            public ICoreFingerprint GetComponent(object selection, IEnumerable<int> instanceIdConstraint) => null;

            public void ShowAttributeConflicts(string message, List<AttributeUsage> conflicts) { }

            public void HandlePostToolApply(IScriptOutputArgs status, bool refreshTree = false) { }
        }
    }
}
