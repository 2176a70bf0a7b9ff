using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.UI.Interfaces.DataObjects;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Project;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Workstation;
using Selmevex.Core.Workstation.Controllers;
using Selmevex.Core.Workstation.LegacyCommands;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Workstation.Tests
{
    /// <summary>
    /// The import/export job of the workstation: import a file, export through the recipe, refresh
    /// and view the reports, through the commands MainWindow registers in the command container.
    /// </summary>
    public class ImportExportCommandsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "wsimpexp-" + Guid.NewGuid().ToString("N"));
        private readonly CoreScriptDocument container = new CoreScriptDocument();
        private readonly TestUserInputService userInput = new TestUserInputService { RecordErrors = true };
        private readonly FileView importView = new FileView();
        private readonly FileView exportView = new FileView();
        private readonly RenderToolkit renderToolkit = new RenderToolkit();
        private readonly ViewSelection viewSelection = new ViewSelection();
        private readonly ICoreRenderer renderView = DispatchProxy.Create<ICoreRenderer, RecordingProxy>();
        private readonly CadScriptDocument recipe = new CadScriptDocument();
        private readonly string geometry;

        public ImportExportCommandsTests()
        {
            Directory.CreateDirectory(folder);
            geometry = Path.Combine(folder, "pump.cgx");
            CoreToolkitFactory.Instance.SetCadDocument(new CadDocument());
            var import = (ImportFileCommand)container.AddCommand("Trans_ImportFile", new ImportFileCommand());
            var export = (ExportFileCommand)container.AddCommand("Trans_ExportFile", new ExportFileCommand());
            ((ImportExportCommandArgsBuilder)import.ImportExportCommandArgsBuilder).View = importView;
            ((ImportExportCommandArgsBuilder)export.ImportExportCommandArgsBuilder).View = exportView;
            container.AddCommand("Trans_ViewImportExportReports", new ViewImportExportReportsCommand());
            container.AddCommand("Trans_RefreshAll", new RefreshAllCommand());
            container.AddCommand("Trans_RefreshImport", new RefreshImportCommand());
            container.AddCommand("Trans_RefreshExport", new RefreshExportCommand());
            container.SetVariable(CoreScriptDocument.UserInputServiceVariable, userInput);
            container.SetVariable("ProjectDoc", (ICadProjectDocument)new CadProjectDocument());
            container.SetVariable("Recipe", (ICadScriptDocument)recipe);
            container.SetVariable("RenderToolkit", (IRenderToolkit)renderToolkit);
            container.SetVariable("RenderView", renderView);
            container.SetVariable("ViewSelection", viewSelection);
            container.SetVariable("CoreSelectionList", new BasicSelection());
            container.SetVariable("IsProjectSaved", true);
            container.SetVariable("SelectedImportActionId", -1);
            container.SetVariable("SelectedExportActionId", -1);

            // The example's geometry without its part view: that view shows GD&T by fingerprints of
            // the example's own import action, which ImportCmd rejects under a new action.
            File.WriteAllText(geometry, Regex.Replace(File.ReadAllText(Examples.FullPath("pump.cgx")), "<Views>.*?</Views>", "<Views />", RegexOptions.Singleline));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ImportExportAndRefreshThroughTheRecipe()
        {
            // Import: the dialog hands back the geometry file; the cached geometry format is chosen for it.
            importView.Choice = geometry;
            Run("Trans_ImportFile");
            ICadDocument imported = CoreToolkitFactory.Instance.GetCadDocument();
            string[] parts = PartNames(imported);
            Assert.NotEmpty(parts);
            var importArgs = (IImportExportCmdArgs)recipe.FindFirstCommandWithName("ImportCmd").CommandArgsList.Single();
            Assert.Equal(FormatIds.CgxFileFormat, importArgs.SpecifiedFormatId);
            Assert.StartsWith("All Importable Types", importView.FileNameFilter);
            Assert.Same(imported, renderToolkit.GetDocument());
            Assert.Contains("ZoomToSceneExtents", RecordingProxy.Calls(renderView));
            Assert.Equal(imported.GetProduct().GetDefaultView()?.ViewId ?? ViewId.InvalidId, viewSelection.ViewId);

            // Export: the export step is added to the recipe and the file holds the same product.
            string exported = Path.Combine(folder, "out.cgx");
            exportView.Choice = exported;
            Run("Trans_ExportFile");
            Assert.NotNull(recipe.FindFirstCommandWithName("ExportCmd"));
            Assert.DoesNotContain("All Importable Types", exportView.FileNameFilter);
            Assert.Equal(parts, PartNames(ReadCgx(exported)));

            // Refresh export rewrites the file, from the recipe or from the export item's strategy.
            File.Delete(exported);
            Run("Trans_RefreshExport");
            Assert.True(File.Exists(exported));
            File.Delete(exported);
            var exportArgs = recipe.FindFirstCommandWithName("ExportCmd").CommandArgsList.Single();
            new ExportFileStrategy(null, Item(exportArgs), recipe, container, userInput, CoreToolkitFactory.Instance.GetAllFormats()).Refresh();
            Assert.True(File.Exists(exported));
            Assert.Equal(-1, container.GetVariable("SelectedExportActionId"));

            // Refresh all reads the import again into a new document (the old one is disposed) and
            // rewrites the export.
            File.Delete(exported);
            Run("Trans_RefreshAll");
            ICadDocument refreshed = CoreToolkitFactory.Instance.GetCadDocument();
            Assert.NotSame(imported, refreshed);
            Assert.Equal(parts, PartNames(refreshed));
            Assert.Same(refreshed, renderToolkit.GetDocument());
            Assert.True(File.Exists(exported));

            // Refresh import reads the import again but leaves the export files alone.
            File.Delete(exported);
            Run("Trans_RefreshImport");
            Assert.NotSame(refreshed, CoreToolkitFactory.Instance.GetCadDocument());
            Assert.Equal(parts, PartNames(CoreToolkitFactory.Instance.GetCadDocument()));
            Assert.False(File.Exists(exported));
            Assert.Empty(userInput.Errors);
        }

        [Fact]
        public void ReportsOfTheDocumentAreWrittenAsHtml()
        {
            importView.Choice = geometry;
            Run("Trans_ImportFile");

            // A format that reports (behind a licence here) fills the report of its import action.
            ICadDocument document = CoreToolkitFactory.Instance.GetCadDocument();
            int actionId = recipe.FindFirstCommandWithName("ImportCmd").CommandArgsList.Single().ActionId;
            ImportExportReport report = document.GetOrCreateImportExportReport(actionId);
            report.Description = "Import of <pump>";
            report.AddLogLine("Number of parts:  2");

            string html = Path.Combine(Path.GetTempPath(), "SelmevexCoreImportExportReport.html");
            File.Delete(html);
            Run("Trans_ViewImportExportReports");
            string text = File.ReadAllText(html);
            Assert.Contains("Import of &lt;pump&gt;", text);
            Assert.Contains("Number of parts:  2", text);
        }

        [Fact]
        public void FailedImportOrExportIsShownAndLeavesTheRecipeAlone()
        {
            importView.Choice = geometry;
            Run("Trans_ImportFile");
            string[] parts = PartNames(CoreToolkitFactory.Instance.GetCadDocument());

            // A file of no known format (the other formats' licences are refused here) fails the
            // import with a message; the recipe and the product stay as they were.
            string unknown = Path.Combine(folder, "part.unknown");
            File.WriteAllText(unknown, "not a model");
            importView.Choice = unknown;
            container.ExecuteCommand("Trans_ImportFile");
            Assert.Contains(userInput.Errors, e => e.Contains("part.unknown"));
            Assert.Single(recipe.FindFirstCommandWithName("ImportCmd").CommandArgsList);
            Assert.Equal(parts, PartNames(CoreToolkitFactory.Instance.GetCadDocument()));

            // An export into a folder that does not exist fails with a message and adds no step.
            userInput.Errors.Clear();
            exportView.Choice = Path.Combine(folder, "missing", "out.cgx");
            container.ExecuteCommand("Trans_ExportFile");
            Assert.NotEmpty(userInput.Errors);
            Assert.Null(recipe.FindFirstCommandWithName("ExportCmd"));

            // A cancelled dialog stops the command before anything runs.
            importView.Cancel = true;
            Assert.False(container.ExecuteCommand("Trans_ImportFile"));
        }

        [Fact]
        public void ImportAndExportItemsReportMissingFilesAndFolders()
        {
            var importArgs = new Selmevex.Core.Framework.Documents.Script.CommandArgs.ImportCmdArgs("ImportCmd") { Filename = Path.Combine(folder, "missing.cgx") };
            var exportArgs = new Selmevex.Core.Framework.Documents.Script.CommandArgs.ExportCmdArgs("ExportCmd") { Filename = Path.Combine(folder, "nofolder", "out.cgx") };
            var formats = CoreToolkitFactory.Instance.GetAllFormats();
            Assert.Equal("File '" + importArgs.Filename + "' does not exist.", new ImportFileStrategy(null, Item(importArgs), recipe, container, userInput, formats).ErrorText);
            Assert.StartsWith("Target directory", new ExportFileStrategy(null, Item(exportArgs), recipe, container, userInput, formats).ErrorText);

            // Existing file and folder: no error.
            importArgs.Filename = Examples.FullPath("pump.cgx");
            importArgs.SpecifiedFormatId = FormatIds.CgxFileFormat;
            exportArgs.Filename = Path.Combine(folder, "out.cgx");
            Assert.Equal("", new ImportFileStrategy(null, Item(importArgs), recipe, container, userInput, formats).ErrorText);
            Assert.Equal("", new ExportFileStrategy(null, Item(exportArgs), recipe, container, userInput, formats).ErrorText);
        }

        [Fact]
        public void ImportIntoAnOpenProjectReplaysTheLaterStepsOverTheNewParts()
        {
            // A second file brings a shim into the open pump project, whose recipe gives every
            // occurrence the data connector's "Type" attribute in the step after the imports. (A
            // .cgx import goes into a new document, dropped when one is open, so the shim comes
            // through a format that reads into the open product as the CAD formats do.)
            PumpProject.Open(container, userInput, new BasicSelection(), viewSelection);
            string shim = Path.Combine(folder, "shim" + PartFileFormat.Extension);
            const string entity = "isNew=\"True\" numberOfVariants=\"1\" activeVariant=\"0\" refreshStatusCode=\"1\" timestamp=\"1\" actionId=\"1\" signature=\"-1 0 0 0 0 0 0\" Layer=\"\"";
            File.WriteAllText(shim, "<CgxFileFormat><Version>4.6.2.22683</Version><Product>"
                + "<Assembly id=\"901\" name=\"root\" publishedName=\"root\" originalPublishedName=\"root\" componentRefIds=\"902\" " + entity + " />"
                + "<Instance id=\"902\" name=\"Shim.1\" publishedName=\"Shim.1\" originalPublishedName=\"Shim.1\" referencedEntityId=\"903\" originalReferencedEntityId=\"903\" transform=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1\" " + entity + " />"
                + "<Part id=\"903\" name=\"Shim\" publishedName=\"Shim\" originalPublishedName=\"Shim\" color=\"0.7 0.7 0.7\" bbox=\"\" isPartActuallyABody=\"False\" v=\"2\" " + entity + " /></Product></CgxFileFormat>");
            importView.Choice = shim;
            Run("Trans_ImportFile");

            ICadPart part = CoreToolkitFactory.Instance.GetCadDocument().GetProduct().AllEntities.OfType<ICadPart>().Single(p => p.Name == "Shim");
            Assert.Contains(part.ObjectType.Attributes, a => a.Id.Name == "Type" && part.GetAttributeValueAsText(a.Id) == "Occurrence");
            Assert.Empty(userInput.Errors);
        }

        /// <summary>Runs a command of the container; it must run, and any error shown is named.</summary>
        private void Run(string command) => Assert.True(container.ExecuteCommand(command), command + " did not run. " + string.Join(" | ", userInput.Errors));

        private static WorkspaceItem Item(ICommandArgs args) => new WorkspaceItem(null, "item", "item", args, true, null, true);

        private static ICadDocument ReadCgx(string fileName) => (ICadDocument)new CgxFileFormat().RetrieveDocument(new CoreFileConnector { FilePath = fileName }, out _);

        private static string[] PartNames(ICadDocument document) => document.GetProduct().AllEntities.OfType<ICadPart>().Select(p => p.Name).OrderBy(n => n).ToArray();

        /// <summary>The import/export file dialog: hands out the paths set on it, or is cancelled.</summary>
        private sealed class FileView : IFileImportExportView
        {
            public bool Cancel { get; set; }

            /// <summary>The file the user picks.</summary>
            public string Choice { get; set; }

            public FileDirection Direction { get; set; }

            public string DefaultDirectoryLocation { get; set; }

            public string FileNameFilter { get; set; }

            public string[] FullPaths { get; set; }

            public string SelectedFileTypeEntry => null;

            public event EventHandler ShowSettings { add { } remove { } }

            public void InitializeFilterIndex(string fileTypeEntry) { }

            public ImportExportChoice GetInformationFromUser(object owner)
            {
                FullPaths = new[] { Choice };
                return Cancel ? ImportExportChoice.Cancel : ImportExportChoice.OK;
            }

            public void ShowError(string errorMessage) => throw new Xunit.Sdk.XunitException(errorMessage);
        }

        /// <summary>
        /// A CAD format as the workstation's readers are: reads its file into the open product.
        /// Its files hold cached geometry under another extension.
        /// </summary>
        public sealed class PartFileFormat : CgxFileFormat
        {
            public const string Extension = ".cgxpart";

            public override FormatId Id { get; } = new FormatId(Guid.NewGuid(), "PartFileFormat");

            public override string GetPopularName() => "Part file";

            public override string[] GetImportSupportedFileExtensions() => new[] { Extension };

            public override string[] GetExportSupportedFileExtensions() => new string[0];
        }

        /// <summary>The 3D view: records the names of the members called on it.</summary>
        public class RecordingProxy : DispatchProxy
        {
            private readonly List<string> calls = new List<string>();

            public static List<string> Calls(object proxy) => ((RecordingProxy)proxy).calls;

            protected override object Invoke(MethodInfo targetMethod, object[] args)
            {
                calls.Add(targetMethod.Name);
                return targetMethod.ReturnType.IsValueType && targetMethod.ReturnType != typeof(void) ? Activator.CreateInstance(targetMethod.ReturnType) : null;
            }
        }
    }
}
