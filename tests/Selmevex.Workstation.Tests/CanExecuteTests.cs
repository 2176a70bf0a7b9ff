/*
 * Checks that ExecuteCommand on a disabled command returns false without raising CommandExecuting
 * or changing the project's saved flag. The container gets a recipe, a live BasicSelection and
 * IsProjectSaved directly, and the command's CanExecute follows that selection as it changes.
 */
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// A command that cannot execute does nothing: the container neither announces nor runs it.
    /// </summary>
    public class CanExecuteTests
    {
        [Fact]
        public void ACommandOnAnEmptySelectionIsNotRun()
        {
            CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
            var recipe = new CadScriptDocument();
            var selection = new BasicSelection();
            var container = new CoreScriptDocument();
            var command = new MakeHiddenInAllAnimationSequences();
            container.AddCommand("Trans_MakeHiddenInAllAnimationSequences", command);
            container.SetVariable("Recipe", recipe);
            container.SetVariable("CoreSelectionList", selection);
            container.SetVariable("IsProjectSaved", true);
            var announced = false;
            // Set by any CommandExecuting notice, so it stays false only if the command is never
            // announced.
            container.CommandExecuting += (s, e) => announced = true;

            // Selecting and then clearing leaves the selection empty, which disables the command.
            selection.Add(new SelectedItem(EntityType.Query, 1));
            Assert.True(command.CanExecute);
            selection.Clear();

            Assert.False(command.CanExecute);
            Assert.False(container.ExecuteCommand("Trans_MakeHiddenInAllAnimationSequences"));
            Assert.False(announced);
            // Still true, so the refused command did not mark the project unsaved.
            Assert.Equal(true, container.GetVariable("IsProjectSaved"));
        }
    }
}
