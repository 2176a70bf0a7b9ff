using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>The repository's example project and its opening as MainWindow opens a project.</summary>
    internal static class PumpProject
    {
        /// <summary>
        /// Opens the project the user input hands out (the pump project unless it names another)
        /// through Trans_OpenProject into a new document, with the variables MainWindow sets; the
        /// opened recipe is then the container's "Recipe".
        /// </summary>
        public static OpenProjectCommand Open(IScriptDocument container, TestUserInputService userInput, BasicSelection selection, ViewSelection viewSelection = null)
        {
            CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
            userInput.FileToOpen = userInput.FileToOpen ?? Examples.FullPath("pump.cax");
            var open = new OpenProjectCommand();
            container.AddCommand("Trans_OpenProject", open);
            container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
            container.SetVariable("IsProjectSaved", true);
            container.SetVariable("CoreSelectionList", selection);
            container.SetVariable("ViewSelection", viewSelection ?? new ViewSelection());
            container.SetVariable("Recipe", new CadScriptDocument());
            Assert.True(container.ExecuteCommand("Trans_OpenProject"));
            container.SetVariable("Recipe", open.Recipe);
            return open;
        }
    }
}
