using System;
using System.Collections.Generic;
using System.IO;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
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
    /// The project job of the workstation: open, save as, new and open again, through the commands
    /// MainWindow registers in the command container.
    /// </summary>
    public class ProjectCommandsTests
    {
        [Fact]
        public void OpenSaveAsNewAndReopenAProject()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wsjobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
                var userInput = new FileUserInputService();
                var container = new CoreScriptDocument();
                var open = new OpenProjectCommand();
                var saveAs = new SaveProjectAsCommand();
                var create = new NewProjectCommand();
                container.AddCommand("Trans_OpenProject", open);
                container.AddCommand("Trans_SaveProjectAs", saveAs);
                container.AddCommand("Trans_NewProject", create);
                container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
                container.SetVariable("Recipe", new CadScriptDocument());
                container.SetVariable("CoreSelectionList", new BasicSelection());
                container.SetVariable("ViewSelection", new ViewSelection());
                container.SetVariable("IsProjectSaved", true);

                // An old-style project name opens the .cax recipe and .cgx geometry beside it.
                userInput.FileToOpen = Example("pump.cgx");
                Assert.True(container.ExecuteCommand("Trans_OpenProject"));
                Assert.True(CoreToolkitFactory.Instance.GetCadDocument().GetProduct().HasAnyData);

                string saved = Path.Combine(folder, "copy.cpx");
                userInput.FileToSaveAs = saved;
                container.SetVariable("Recipe", open.Recipe);
                Assert.True(container.ExecuteCommand("Trans_SaveProjectAs"));
                Assert.True(File.Exists(Path.Combine(folder, "copy.cax")));
                Assert.True(File.Exists(Path.Combine(folder, "copy.cgx")));
                Assert.Equal(Path.Combine(folder, "copy.cax"), saveAs.CurrentProjectFileName);

                Assert.True(container.ExecuteCommand("Trans_NewProject"));
                Assert.False(CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct()?.HasAnyData ?? false);

                userInput.FileToOpen = saved;
                Assert.True(container.ExecuteCommand("Trans_OpenProject"));
                Assert.True(CoreToolkitFactory.Instance.GetCadDocument().GetProduct().HasAnyData);
                Assert.Equal(Path.Combine(folder, "copy.cax"), open.CurrentProjectFileName);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>The full path of a file in the repository's examples folder.</summary>
        internal static string Example(string name) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "..", "examples", name));

        private static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = null) => path;

        /// <summary>Hands out the file names set on it and fails the test on any error shown.</summary>
        internal sealed class FileUserInputService : IUserInputService
        {
            public string FileToOpen { get; set; }

            public string FileToSaveAs { get; set; }

            public bool AskYesNoQuestion(string message, string caption, bool defaultAnswer = false) => true;

            public void ShowErrorMessage(string message) => throw new Xunit.Sdk.XunitException(message);

            public void ShowErrorMessage(string message, string caption) => throw new Xunit.Sdk.XunitException(message);

            public void ShowInformationMessage(string message) { }

            public void ShowWarningMessage(string message, string caption) { }

            public ConfirmationResponse AskWhetherToSaveTheProjectOrCancelTheAction() => ConfirmationResponse.No;

            public void BufferMessages() { }

            public void FlushMessageBuffer() { }

            public bool DiscardProjectErrorsMessage(string message, ECommandsDiscarded whatWasDiscarded) => false;

            public bool ShouldRepairProjectWarnings(string message) => false;

            public string GetFileNameForProjectToOpen() => FileToOpen;

            public string GetFileNameForSaveAs(string defaultName) => FileToSaveAs;

            public string GetNewName(string caption, string prompt, string defaultValue, Func<string, string> validateAction) => null;

            public void GetRecipeNameToDeploy(string title, List<RecipeMetadata> existingRecipes, ref string recipeName) { }

            public ICoreFingerprint GetComponent(object selection, IEnumerable<int> instanceIdConstraint) => null;

            public void ShowAttributeConflicts(string message, List<AttributeUsage> conflicts) { }

            public void HandlePostToolApply(IScriptOutputArgs status, bool refreshTree = false) { }
        }
    }
}
