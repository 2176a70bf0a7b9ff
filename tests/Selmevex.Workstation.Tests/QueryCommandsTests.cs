/*
 * Adds, renames and deletes a recipe query through three commands registered in a
 * CoreScriptDocument container. The commands take the recipe, selection, query name, query
 * settings and context query id from the container's variables. Rename acts on the selected query,
 * and delete acts on ContextQueryId after asking the user input service, which always answers yes.
 */
using System.Linq;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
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
            var userInput = new TestUserInputService();
            var container = new CoreScriptDocument();
            container.AddCommand("Trans_AddQuery", new AddQueryCommand(true));
            container.AddCommand("Trans_RenameQuery", new RenameQueryCommand());
            container.AddCommand("Trans_DeleteQuery", new DeleteQueryCommand());
            container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
            container.SetVariable("Recipe", recipe);
            container.SetVariable("CoreSelectionList", selection);
            // The new query takes its expression from QuerySettings; an empty one is enough here.
            container.SetVariable("QuerySettings", new QueryExpression());

            Assert.True(container.ExecuteCommand("Trans_AddQuery"));
            // Assert.Single checks that exactly one query was added and returns it; its ActionId
            // is the key rename and delete use.
            var added = Assert.Single(recipe.Queries);
            var id = added.ActionId;

            // Rename finds its query through the selection, so the query is selected by its
            // ActionId as a Query entity.
            selection.Add(new SelectedItem(EntityType.Query, id));
            container.SetVariable("QueryName", "Fasteners");
            Assert.True(container.ExecuteCommand("Trans_RenameQuery"));
            Assert.Equal("Fasteners", Assert.Single(recipe.Queries).Name);
            // Renaming to the name the query already has is not offered, and running it does nothing.
            container.SetVariable("QueryName", "Fasteners");
            Assert.False(container.ExecuteCommand("Trans_RenameQuery"));

            // Delete reads ContextQueryId rather than the selection.
            container.SetVariable("ContextQueryId", id);
            Assert.True(container.ExecuteCommand("Trans_DeleteQuery"));
            Assert.Empty(recipe.Queries);
            // The question quotes the renamed name, so delete reads the query's current state.
            Assert.Equal("Are you sure you want to delete query 'Fasteners'?", userInput.LastQuestion);
        }
    }
}
