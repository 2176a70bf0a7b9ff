/*
 * Runs the workstation's edit commands on the opened pump project. Pump.Open builds a container,
 * selection and user input service, loads the project into them and sets the variables the
 * commands read. Pump.Clipboard, ReorganizeTab.Register and ContextDelete then add commands and
 * call InitializeCommands last. A test picks an instance by name with Select, executes a command
 * by name, and checks instance deleted flags, the recipe's command args or the product tree.
 * Product always reads the shared factory's current document, so it sees whatever was loaded most
 * recently.
 */
using System.Linq;
using Selmevex.Core.Component.UI.Implementation.CommonControls;
using Selmevex.Core.Component.UI.Implementation.DataObjects;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation.LegacyCommands;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The edit jobs of the workstation on the pump project: delete, reorganize, tessellate, and
    /// cut, copy and paste through the clipboard, with the commands registered in the container
    /// and fed through the variables MainWindow and the inspector tabs set.
    /// </summary>
    public class EditCommandsTests
    {
        [Fact]
        public void DeleteTheSelectedInstanceFromTheContextMenu()
        {
            var pump = Pump.Open();
            var delete = ContextDelete(pump);

            var plate = pump.Select("Plate.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_Context_ApplyDeleteAction"));

            Assert.True(plate.Instance.IsDeleted);
            // DeleteRecord comes from the DeleteSettings variable set by ContextDelete, read back
            // from the recipe's delete args for this instance.
            Assert.Equal(EPartDeletionMode.DeleteRecord, pump.Recipe.GetDeleteCommandArgsForEntity(plate.Instance, pump.Product).DeleteAction);
            // Inlet is another instance and stays, so the delete reached only the selected one.
            Assert.False(pump.Occurrence("Inlet").Instance.IsDeleted);
            // Pump.Open set IsProjectSaved true; the command's flag is false after the run, so a
            // successful delete marks the project unsaved.
            Assert.False(((ApplyReorganizeActionCommand)delete).IsProjectSaved);
        }

        /// <summary>
        /// MainWindow's context delete: its command, recording the "DeleteSettings" mode, bound to
        /// the reorganize settings of no restructuring.
        /// </summary>
        private static ICommand ContextDelete(Pump pump)
        {
            pump.Container.SetVariable("DeleteSettings", new DeleteSettings { DeleteAction = EPartDeletionMode.DeleteRecord });
            pump.Container.SetVariable("ContextDeleteReorganizeSettings", new ReorganizeSettings { RestructureType = RestructureType.None });
            var delete = pump.Container.AddCommand("Trans_Context_ApplyDeleteAction", new ApplyReorganizeActionCommand(new ReorganizeToolViewModel { CanEdit = true }));
            // The command's InspectorReorganizeSettings input is pointed at the
            // ContextDeleteReorganizeSettings variable, which holds RestructureType.None;
            // ReorganizeTab rebinds a different input of the same command type.
            pump.Container.OverrideBinding(delete, "InspectorReorganizeSettings", "ContextDeleteReorganizeSettings");
            // Initialization follows the variables and the binding override.
            pump.Container.InitializeCommands();
            return delete;
        }

        [Fact]
        public void DeletingASelectedQueryGivesItADeleteAction()
        {
            var pump = Pump.Open();
            ContextDelete(pump);
            var plates = pump.Recipe.Queries.Single(q => q.Name == "Plates");
            Assert.False(plates.HasAction(ECadCommandType.Delete));

            // A query is selected by its action id with EntityType.Query, not through an
            // occurrence.
            pump.Selection.MakeCurrentSelection(new ISelectedItem[] { new SelectedItem(EntityType.Query, plates.ActionId) });
            Assert.True(pump.Container.ExecuteCommand("Trans_Context_ApplyDeleteAction"));

            // Looked up again by name; the query now carries a Delete action.
            Assert.True(pump.Recipe.Queries.Single(q => q.Name == "Plates").HasAction(ECadCommandType.Delete));
            // Deleting the query deletes Plate.1's instance, so that instance is among the Plates
            // query's results.
            Assert.True(pump.Occurrence("Plate.1").Instance.IsDeleted);
        }

        [Fact]
        public void CollapseAnAssemblyAndDeleteAPartFromTheReorganizeTab()
        {
            var pump = Pump.Open();
            // Register returns the settings objects the command reads, so the test drives the tab
            // by changing their properties.
            var tab = ReorganizeTab.Register(pump);

            // The Collapse box: ReorganizeToolViewModel_PropertyChanged writes it into the settings.
            var frame = pump.Select("Frame.1");
            // Changed after registration; the container holds this same object, so the next
            // execution reads the new value.
            tab.Settings.CollapseAssembly = true;
            Assert.True(pump.Container.ExecuteCommand("Trans_Inspector_ApplyReorganizeAction"));
            Assert.Contains(frame.DagComponent, pump.Product.CollapsedAssemblies);
            // The collapse is applied to the product and also recorded as a CollapseAssemblyCmd
            // step.
            Assert.NotNull(pump.Recipe.FindFirstCommandWithName("CollapseAssemblyCmd"));

            // The Delete box: LogicalDelete when ticked.
            var plate = pump.Select("Plate.1");
            // Reset so the second run applies the delete alone.
            tab.Settings.CollapseAssembly = false;
            // LogicalDelete replaces the LogicalMove default set by Register.
            tab.Delete.DeleteAction = EPartDeletionMode.LogicalDelete;
            Assert.True(pump.Container.ExecuteCommand("Trans_Inspector_ApplyReorganizeAction"));
            Assert.True(plate.Instance.IsDeleted);
            EPartDeletionMode recorded;
            // The recorded mode comes back through the out parameter.
            pump.Recipe.GetDeleteValuesFromCommandArgs(pump.Product, plate.Instance, out recorded);
            Assert.Equal(EPartDeletionMode.LogicalDelete, recorded);
        }

        [Fact]
        public void TessellateTheSelectedPartFromTheSimplifyTab()
        {
            var pump = Pump.Open();
            // SimplifyTabController: its settings variable, rewritten from the tool's radio buttons
            // ("Mesh" here) with the tool's default mesh optimization values.
            var settings = new TessellationSettings { TessellateType = TessellationType.Mesh, MeshOptimizationPolygons = 50, MeshOptimizationSmoothing = 30, MeshOptimizationHolePlanarAngleTolerance = 1 };
            // This same object is changed further down and read again by the next run.
            pump.Container.SetVariable("InspectorTessellationSettings", settings);
            pump.Container.AddCommand("Trans_Inspector_ApplyTessellationAction", new ApplyTessellationCommand(new SimplifyToolViewModel { CanEdit = true }));
            pump.Container.InitializeCommands();
            var plate = pump.Select("Plate.1");

            Assert.True(pump.Container.ExecuteCommand("Trans_Inspector_ApplyTessellationAction"));
            var args = pump.Recipe.GetTessellationCommandArgs(pump.Product, plate.DagComponent);
            Assert.NotNull(args);
            Assert.Equal(TessellationType.Mesh, args.TessellateType);
            // Once the selection is refreshed, applying the same settings again is not offered.
            pump.Selection.Clear();
            pump.Select("Plate.1");
            // ExecuteCommand returns false because the command now reports it cannot execute.
            Assert.False(pump.Container.ExecuteCommand("Trans_Inspector_ApplyTessellationAction"));

            // "No tessellation" clears the part's action.
            settings.TessellateType = TessellationType.None;
            Assert.True(pump.Container.ExecuteCommand("Trans_Inspector_ApplyTessellationAction"));
            // With None, the recipe holds no tessellation args for the plate's component.
            Assert.Null(pump.Recipe.GetTessellationCommandArgs(pump.Product, plate.DagComponent));
        }

        [Fact]
        public void CutAndPasteAnInstanceIntoAnotherAssembly()
        {
            var pump = Pump.Open();
            // Registers the four clipboard commands and returns the Clipboard variable's object,
            // so the test can read the pending operation.
            var clipboard = Pump.Clipboard(pump);
            var plate = pump.Select("Plate.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_CutToClipboard"));
            Assert.Equal(ClipboardOperation.Cut, clipboard.ClipboardOperationType);
            // The cut records its operation type and the occurrence's id.
            Assert.True(clipboard.ContainsOccurrence(plate.Id));

            pump.Select("Frame.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_PasteFromClipboard"));

            // The plate is placed under the frame and its old place is deleted.
            var pasted = pump.Occurrence("Frame.1").GetSubtreeOccurrences().OfType<ICadComponentOccurrence>().Single(o => o.DagComponent.Name == "Plate");
            Assert.Same(plate.DagComponent, pasted.DagComponent);
            Assert.False(pasted.Instance.IsDeleted);
            // Same component, a live pasted instance and a deleted original: cut then paste moves
            // the plate.
            Assert.True(plate.Instance.IsDeleted);
        }

        [Fact]
        public void PasteACopyAsAnotherInstanceOnlyIntoAnotherAssembly()
        {
            var pump = Pump.Open();
            Pump.Clipboard(pump);
            var plate = pump.Select("Plate.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_CopyToClipboard"));

            // A part cannot take the paste, nor can the copied occurrence itself.
            pump.Select("Inlet");
            Assert.False(pump.Container.GetCommandInstance("Trans_PasteFromClipboard").CanExecute);
            pump.Select("Plate.1");
            // CanExecute is read directly; nothing is executed.
            Assert.False(pump.Container.GetCommandInstance("Trans_PasteFromClipboard").CanExecute);

            pump.Select("Frame.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_PasteFromClipboard"));
            var pasted = pump.Occurrence("Frame.1").GetSubtreeOccurrences().OfType<ICadComponentOccurrence>().Single(o => o.DagComponent == plate.DagComponent);
            // A new instance of the same component, and the original is not deleted, so copy then
            // paste adds rather than moves.
            Assert.NotSame(plate.Instance, pasted.Instance);
            Assert.False(plate.Instance.IsDeleted);
        }

        [Fact]
        public void CopyAndPasteDeepMakesANewComponent()
        {
            var pump = Pump.Open();
            var clipboard = Pump.Clipboard(pump);
            // Counted before the copy so that the deep paste's new component shows as exactly one
            // more part.
            int partsBefore = pump.Product.Parts.Count();
            pump.Select("Plate.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_CopyToClipboard"));
            Assert.Equal(ClipboardOperation.Copy, clipboard.ClipboardOperationType);

            pump.Select("Frame.1");
            Assert.True(pump.Container.ExecuteCommand("Trans_PasteDeepFromClipboard"));

            Assert.Equal(partsBefore + 1, pump.Product.Parts.Count());
            var plate = pump.Occurrence("Plate.1");
            var pasted = pump.Occurrence("Frame.1").GetSubtreeOccurrences().OfType<ICadComponentOccurrence>().Single(o => o.DagComponent.Name.Contains("Plate"));
            // Different component objects: the deep paste copies the component itself, whereas the
            // plain paste above reuses it.
            Assert.NotSame(plate.DagComponent, pasted.DagComponent);
            // The original stays where it was.
            Assert.False(plate.Instance.IsDeleted);
        }
    }

    /// <summary>
    /// The pump project opened through Trans_OpenProject into a container holding the variables
    /// MainWindow sets (recipe, selection, tree objects, target location).
    /// </summary>
    internal sealed class Pump
    {
        public CoreScriptDocument Container { get; private set; }

        public ICadScriptDocument Recipe { get; private set; }

        /// <summary>
        /// Not stored: read from the shared factory on every call, so it gives the document current
        /// at that moment, not necessarily the one this Pump opened.
        /// </summary>
        public ICadProduct Product => CoreToolkitFactory.Instance.GetCadDocument().GetProduct();

        public BasicSelection Selection { get; private set; }

        public TreeObjectProvider TreeObjects { get; private set; }

        public TestUserInputService UserInput { get; private set; }

        public static Pump Open()
        {
            // Container, selection and user input exist first because PumpProject.Open loads into
            // them.
            var pump = new Pump { Container = new CoreScriptDocument(), Selection = new BasicSelection(), UserInput = new TestUserInputService() };
            pump.Recipe = PumpProject.Open(pump.Container, pump.UserInput, pump.Selection).Recipe;
            pump.Container.SetVariable("TargetLocation", -1);
            // Built after the project is opened, since Product reads the document that the open
            // loaded.
            pump.TreeObjects = new TreeObjectProvider(pump.Product);
            pump.Container.SetVariable<ITreeObjectProvider>("TreeObjectProvider", pump.TreeObjects);
            // Starts true so tests can see a command set it false.
            pump.Container.SetVariable("IsProjectSaved", true);
            return pump;
        }

        /// <summary>The first live occurrence whose instance has this name.</summary>
        public ICadComponentOccurrence Occurrence(string instanceName)
        {
            // Walks the root's whole subtree and skips occurrences without an instance; First
            // throws InvalidOperationException when no name matches.
            return Product.RootOccurrence.GetSubtreeOccurrences().OfType<ICadComponentOccurrence>()
                .First(o => o.Instance != null && o.Instance.Name == instanceName);
        }

        public ICadComponentOccurrence Select(string instanceName)
        {
            var occurrence = Occurrence(instanceName);
            // Replaces the whole current selection with this one occurrence, keyed by its entity
            // type and id.
            Selection.MakeCurrentSelection(new ISelectedItem[] { new SelectedItem(occurrence.TypeOfEntity, occurrence.Id) });
            return occurrence;
        }

        /// <summary>The clipboard commands under their instance names and MainWindow's "Clipboard" variable.</summary>
        public static CadTransformerClipboardInfo Clipboard(Pump pump)
        {
            // The tests execute these by literal names such as Trans_CutToClipboard, so the
            // constants carry those strings.
            pump.Container.AddCommand(CommandInstanceNames.Trans_CopyToClipboard, new CopyToClipboardCommand());
            pump.Container.AddCommand(CommandInstanceNames.Trans_CutToClipboard, new CutToClipboardCommand());
            pump.Container.AddCommand(CommandInstanceNames.Trans_PasteFromClipboard, new PasteFromClipboardCommand());
            pump.Container.AddCommand(CommandInstanceNames.Trans_PasteDeepFromClipboard, new PasteDeepFromClipboardCommand());
            var clipboard = new CadTransformerClipboardInfo();
            pump.Container.SetVariable("Clipboard", clipboard);
            // Initialization runs only after the Clipboard variable is set.
            pump.Container.InitializeCommands();
            return clipboard;
        }
    }

    /// <summary>
    /// What ReorganizeTabController sets up: its apply command, the inspector's reorganize and
    /// delete settings (the delete box unticked is LogicalMove) and SetInitialPosition.
    /// </summary>
    internal sealed class ReorganizeTab
    {
        public ReorganizeSettings Settings { get; private set; }

        public DeleteSettings Delete { get; private set; }

        public static ReorganizeTab Register(Pump pump)
        {
            // Defaults: no restructure specified, no collapse, and LogicalMove for deletion.
            var tab = new ReorganizeTab
            {
                Settings = new ReorganizeSettings { RestructureType = RestructureType.NotSpecified, CollapseAssembly = false },
                Delete = new DeleteSettings { DeleteAction = EPartDeletionMode.LogicalMove }
            };
            pump.Container.SetVariable("SetInitialPosition", false);
            var apply = pump.Container.AddCommand("Trans_Inspector_ApplyReorganizeAction", new ApplyReorganizeActionCommand(new ReorganizeToolViewModel { CanEdit = true }));
            pump.Container.SetVariable<IReorganizeSettings>("InspectorReorganizeSettings", tab.Settings);
            pump.Container.SetVariable("InspectorDeleteSettings", tab.Delete);
            // The command's UIDeleteSettings input reads the InspectorDeleteSettings variable,
            // which holds the Delete object that tests change.
            pump.Container.OverrideBinding(apply, "UIDeleteSettings", "InspectorDeleteSettings");
            // Initialized last, after every variable and the binding are in place.
            pump.Container.InitializeCommands();
            return tab;
        }
    }
}
