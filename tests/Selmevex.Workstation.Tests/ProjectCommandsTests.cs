/*
 * Tests that drive the project commands (open, save, save as, new) through a CoreScriptDocument
 * command container, as the workstation does. The commands read their inputs from variables set on
 * the container beforehand: the user input service, recipe, selections, saved flag and current
 * project file name. Some of them write back to it. TestUserInputService stands in for the file
 * dialogs: it hands out the FileToOpen and FileToSaveAs paths and records the name it was offered.
 * The CAD document is held by CoreToolkitFactory.Instance, so each opening starts from a fresh
 * one. Every test works in its own temporary folder, which is deleted in finally even when an
 * assertion throws.
 */
using System;
using System.IO;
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
    /// <summary>
    /// The project job of the workstation: open, save as, new and open again, through the commands
    /// MainWindow registers in the command container.
    /// </summary>
    public class ProjectCommandsTests
    {
        [Fact]
        public void OpenSaveAsNewAndReopenAProject()
        {
            // The GUID in "N" format gives 32 hex digits with no hyphens, so repeated runs never
            // share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "wsjobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The assertions read the product through the factory's current document, so an
                // empty one is set first and no data from earlier tests counts.
                CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
                var userInput = new TestUserInputService();
                var container = new CoreScriptDocument();
                var open = new OpenProjectCommand();
                var saveAs = new SaveProjectAsCommand();
                var create = new NewProjectCommand();
                // These names are the keys ExecuteCommand looks up below.
                container.AddCommand("Trans_OpenProject", open);
                container.AddCommand("Trans_SaveProjectAs", saveAs);
                container.AddCommand("Trans_NewProject", create);
                // All variables are seeded before the first command runs; an empty
                // CurrentProjectFileName stands for no project open yet.
                container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
                container.SetVariable("Recipe", new CadScriptDocument());
                container.SetVariable("CoreSelectionList", new BasicSelection());
                container.SetVariable("ViewSelection", new ViewSelection());
                container.SetVariable("IsProjectSaved", true);
                container.SetVariable("CurrentProjectFileName", "");

                // An old-style project name opens the .cax recipe and .cgx geometry beside it.
                userInput.FileToOpen = Examples.FullPath("pump.cgx");
                Assert.True(container.ExecuteCommand("Trans_OpenProject"));
                Assert.True(CoreToolkitFactory.Instance.GetCadDocument().GetProduct().HasAnyData);

                // The name is given with a .cpx extension, yet the files checked below are
                // copy.cax and copy.cgx under the same stem in the same folder.
                string saved = Path.Combine(folder, "copy.cpx");
                userInput.FileToSaveAs = saved;
                // The opened recipe reaches the other commands through the container.
                Assert.Same(open.Recipe, container.GetVariable("Recipe"));
                Assert.True(container.ExecuteCommand("Trans_SaveProjectAs"));
                Assert.True(File.Exists(Path.Combine(folder, "copy.cax")));
                Assert.True(File.Exists(Path.Combine(folder, "copy.cgx")));
                // The window's title reads the saved name and state back from the container.
                Assert.Equal(Path.Combine(folder, "copy.cax"), container.GetVariable("CurrentProjectFileName"));
                Assert.Equal(true, container.GetVariable("IsProjectSaved"));

                Assert.True(container.ExecuteCommand("Trans_NewProject"));
                // The null-conditional chain with ?? false passes whether the new project leaves
                // no document, no product or an empty product.
                Assert.False(CoreToolkitFactory.Instance.GetCadDocument()?.GetProduct()?.HasAnyData ?? false);

                // Reopening by the .cpx name still loads, and the command records copy.cax as the
                // current project.
                userInput.FileToOpen = saved;
                Assert.True(container.ExecuteCommand("Trans_OpenProject"));
                Assert.True(CoreToolkitFactory.Instance.GetCadDocument().GetProduct().HasAnyData);
                Assert.Equal(Path.Combine(folder, "copy.cax"), open.CurrentProjectFileName);
            }
            finally
            {
                // The delete is recursive, so the written .cax and .cgx files go with the folder.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SaveToTheCurrentProjectOrAskAndSaveAsCaxOrCgx()
        {
            string folder = Path.Combine(Path.GetTempPath(), "wsjobs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The example files are copied, so saving never writes over the repository's
                // originals.
                File.Copy(Examples.FullPath("pump.cax"), Path.Combine(folder, "pump.cax"));
                File.Copy(Examples.FullPath("pump.cgx"), Path.Combine(folder, "pump.cgx"));
                // FileToOpen is set before PumpProject.Open, so the helper's ?? keeps this copy
                // instead of the example path.
                var userInput = new TestUserInputService { FileToOpen = Path.Combine(folder, "pump.cax") };
                var container = new CoreScriptDocument();
                var open = PumpProject.Open(container, userInput, new BasicSelection());
                container.AddCommand("Trans_SaveProject", new SaveProjectCommand());
                container.AddCommand("Trans_SaveProjectAs", new SaveProjectAsCommand());

                // Plain save writes the open project's files without asking for a name.
                File.Delete(Path.Combine(folder, "pump.cgx"));
                // The name comes from the open command, so plain save has a target; the .cgx
                // deleted just above must then reappear.
                container.SetVariable("CurrentProjectFileName", open.CurrentProjectFileName);
                Assert.True(container.ExecuteCommand("Trans_SaveProject"));
                Assert.True(File.Exists(Path.Combine(folder, "pump.cgx")));
                // SuggestedName is set only inside GetFileNameForSaveAs, so null shows the save-as
                // dialog was never asked.
                Assert.Null(userInput.SuggestedName);

                // Without a project name, the name is asked for, suggested after the imported file.
                container.SetVariable("CurrentProjectFileName", "");
                // This is the answer the save-as prompt will return.
                userInput.FileToSaveAs = Path.Combine(folder, "asked.cax");
                Assert.True(container.ExecuteCommand("Trans_SaveProject"));
                Assert.Equal(".cax", Path.GetExtension(userInput.SuggestedName));
                // Although asked.cax was the name given, the geometry file beside it is written
                // too.
                Assert.True(File.Exists(Path.Combine(folder, "asked.cgx")));

                // Save as a recipe or a geometry name writes both files under the recipe name.
                foreach (string name in new[] { "a.cax", "b.cgx" })
                {
                    userInput.FileToSaveAs = Path.Combine(folder, name);
                    Assert.True(container.ExecuteCommand("Trans_SaveProjectAs"));
                    // For example, "b.cgx" gives the stem folder/b, and both b.cax and b.cgx must
                    // exist.
                    string stem = Path.Combine(folder, Path.GetFileNameWithoutExtension(name));
                    Assert.True(File.Exists(stem + ".cax") && File.Exists(stem + ".cgx"));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
