/*
 * Drives the add-in through AddinSession, which supplies the App, Cookie, Part, Folder and Addin
 * that each test reads and is disposed when each test ends. The first tests check what connecting
 * registers and how commands react to the active document. The picking test presses the view's
 * mouse and reads the static OpenGL.Selected list. The authoring tests run AuthorInSelmevexCore
 * and read back either recorded process arguments or the last application message. The recipe
 * tests build XML with RecipeCreator, read its Option elements by key, and reopen it through
 * OpenRecipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Solidworks.Addin;
using Selmevex.Core.Solidworks.Addin.Support;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace Selmevex.SolidWorksAddin.Tests
{
    /// <summary>
    /// The add-in as the CAD system runs it. One class, run in sequence: the add-in keeps its
    /// annotation maps in static fields, as the CAD system loads it once.
    /// </summary>
    public class QuasaRixTests
    {
        [Fact]
        public void ConnectAddsTheCommandsThePdfOpenItemAndTheAnnotationPage_LicenceRefusedKeepsThemDisabled()
        {
            using (var session = new AddinSession())
            {
                // Callback names in registration order: the assertion fixes both the four commands
                // and their sequence.
                var commands = session.App.CommandManagerOf(session.Cookie).Commands.Select(c => c.CallbackFunction).ToArray();
                Assert.Equal(new[] { "AuthorInSelmevexCore", "PublishPdf", "ShowPreferences", "ShowHelp" }, commands);
                // Single on Tabs requires exactly one tab for document type 1; Distinct().Take(1)
                // yields at most one id, so the outer Single only checks that this tab holds at
                // least one command.
                Assert.Single(session.App.CommandManagerOf(session.Cookie).Tabs.Single(t => t.DocumentType == 1).CommandIds.Distinct().Take(1));
                // FileOpenItems is keyed by extension, and Item2 holds the callback name used to
                // open a pdf.
                Assert.Equal("OpenPdfCallback", session.App.FileOpenItems["pdf"].Item2);
                Assert.Equal("Annotation", session.App.PropertyManagerPages.Single().Title);
                Assert.True(session.Addin.HasOpenDoc(session.Part));
                // A saved part is active, but the licence server refuses: every command is disabled.
                Assert.Equal(0, session.Addin.EnableSelmevexCommands());
            }
        }

        [Fact]
        public void ADrawingGetsNoHandlerAndTheCommandsStayDisabled()
        {
            using (var session = new AddinSession())
            {
                // Writing a file marked as a drawing and opening it makes it the active document,
                // so the checks below test the add-in against an active drawing rather than the
                // part.
                var drawing = session.App.OpenDoc7(session.App.GetOpenDocSpec(session.Write("sheet.slddrw", "<model kind='drawing'/>")));
                Assert.Same(drawing, session.App.ActiveDoc);
                Assert.False(session.Addin.HasOpenDoc(drawing));
                // Like HasOpenDoc, this returns false, so the add-in keeps no handler for the
                // drawing and PublishPdf stays disabled.
                Assert.False(session.Addin.AttachModelDocEventHandler(drawing));
                Assert.False(session.App.IsCommandEnabled(session.Cookie, "PublishPdf"));
            }
        }

        [Fact]
        public void PickingTheGdtAnnotationHighlightsItsFacesAndTheAnnotationPageCloseEndsThePick()
        {
            using (var session = new AddinSession())
            {
                session.ActivatePartFromDrawing();
                // The user selects the annotation view "Front" in the tree: its annotations are drawn.
                ((SwSelectionManager)session.Part.SelectionManager).SelectByUser(session.Part.AnnotationViews.Single());
                Assert.Equal("Front", session.Addin.GetSelectedView(session.Part));
                // The presses below go through this view's mouse, so the hit test runs against the
                // annotations drawn for the selected view.
                var mouse = (SwMouse)((ModelView)session.Part.ActiveView).GetMouse();

                // A click beside the annotation picks nothing; one on it picks annotation 7.
                mouse.Press(80, 50, 80, 50, 0);
                // OpenGL.Selected is a static list, so a pick stays in it until something clears
                // it; the page close below is checked to do that.
                Assert.Empty(OpenGL.Selected);
                mouse.Press(41, 30, 41, 30, 0);
                Assert.Equal(new[] { 7 }, OpenGL.Selected);
                // A positive triangle count shows the hit came from a pick over the annotation's
                // drawn triangles.
                Assert.True(OpenGL.LastPickTriangleCount > 0);

                // What the button-up runs before the page's WPF list (which does not run here).
                session.Addin.HighlightAssociatedFaces(7);
                // The faces linked to annotation 7 are selected; their model names are the ones
                // the rebuild test expects to survive.
                Assert.Equal(new[] { "5000001", "5000002" }, session.App.Selection.OfType<IEntity>().Select(f => f.ModelName));
                Assert.Equal("Flatness", session.Addin.GetSemanticData(7).Single(p => p.Key == "Type").Value);

                var page = session.App.PropertyManagerPages.Single();
                // Showing and then closing the page must clear both the application selection and
                // the pick list, so a later pick starts empty.
                page.Show2(0);
                page.Close(true);
                Assert.Empty(session.App.Selection);
                Assert.Empty(OpenGL.Selected);
            }
        }

        [Fact]
        public void TheRebuildCommandKeepsTheFaceNamesTheAnnotationsUse()
        {
            using (var session = new AddinSession())
            {
                session.ActivatePartFromDrawing();
                // Counted first so the test can show the command neither opened nor closed a
                // document.
                int documents = session.App.GetDocumentCount();
                // The action blanks every face name of the first body while command 70 runs.
                session.App.RunCommand(70, null, () => session.Part.Bodies[0].Faces.ForEach(f => f.ModelName = ""));
                // The two faces the annotations use get their names back; the third stays empty.
                Assert.Equal(new[] { "5000001", "5000002", "" }, session.Part.Bodies[0].Faces.Select(f => f.ModelName));
                Assert.Equal(documents, session.App.GetDocumentCount());
                Assert.Same(session.Part, session.App.ActiveDoc);
            }
        }

        [Fact]
        public void AuthorStartsTheWorkstationOnTheSavedFileWithTheImportOptions()
        {
            using (var session = new AddinSession())
            {
                // The workstation's start (WPF) does not run here: a recorder stands at its path.
                string recorder = session.Write("coreide.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\n");
                // The script must be executable before the add-in can start it.
                Process.Start("chmod", "+x \"" + recorder + "\"").WaitForExit();
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SELMEVEX\CORE4.0\COREWORKSTATION"))
                {
                    // Pointing PATH at the session folder makes the workstation path resolve to
                    // the recorder.
                    key.SetValue("PATH", session.Folder);
                }

                session.App.CallAddin(session.Cookie, "AuthorInSelmevexCore");

                string arguments = Path.Combine(session.Folder, "arguments.txt");
                // The workstation runs as a separate process, so the test polls up to 50 times at
                // 100 ms, about five seconds; if the file never appears, ReadAllLines throws and
                // the test fails.
                for (int i = 0; i < 50 && !File.Exists(arguments); i++)
                {
                    System.Threading.Thread.Sleep(100);
                }
                var lines = File.ReadAllLines(arguments);
                // The saved part's path comes first; the import options follow as separate
                // arguments whose order is not checked.
                Assert.Equal(session.Part.PathName, lines[0]);
                Assert.Contains("/optionimport1:Selmevex.Core.CadAdapter.Import.PmiScope=TopLevel", lines);
                Assert.Contains("/optionimport1:Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT=True", lines);
            }
        }

        [Fact]
        public void ADocumentWhoseFileIsGoneIsNotAuthored()
        {
            using (var session = new AddinSession())
            {
                // The part stays open with its path name, but nothing is on disk at that path.
                File.Delete(session.Part.PathName);
                session.App.CallAddin(session.Cookie, "AuthorInSelmevexCore");
                // The message quotes the full path, so the expected text is built from the same
                // PathName.
                Assert.Equal("The saved file is missing from the storage location (" + session.Part.PathName + ").", session.App.Messages.Last().Text);
            }
        }

        [Fact]
        public void ANewDocumentIsNotAuthoredUntilSaved()
        {
            using (var session = new AddinSession())
            {
                // A document created from a template has no saved file, so authoring gives the
                // save-first message rather than the missing-file one.
                session.App.NewDocument("part.prtdot", 0, 0, 0);
                session.App.CallAddin(session.Cookie, "AuthorInSelmevexCore");
                Assert.Equal("The file must be saved first before it can be loaded in Selmevex Core Workstation.", session.App.Messages.Last().Text);
            }
        }

        [Fact]
        public void TheExportRecipeImportsThePartAndEmbedsTheSectionsInTheirOrder()
        {
            var order = new ObjectOrderViewModel();
            // Starting from a fresh AddInPreferences means the default order decides which
            // sections exist and in what order.
            order.InitFromString(new AddInPreferences().ObjectOrder);
            // PublishPdf finds the external content section under the name it files content by.
            var external = order.ObjectOrder.First(sd => sd.SectionId == PdfSectionId.External3DContent);
            // Attach with a file name on the external content section puts that file into both the
            // attached and the embedded lists below.
            external.Attach = true;
            external.FileNames = new System.Collections.Generic.List<string> { "/data/notes.txt" };
            order.ObjectOrder.First(sd => sd.SectionId == PdfSectionId.BillOfMaterials).FileNames = new System.Collections.Generic.List<string> { "/tmp/table1.pdf" };

            string recipe = RecipeCreator.CreateExportRecipe("/data/a&b.sldprt", RecipeCreator.Scope.All, RecipeCreator.Scope.TopLevel, RecipeCreator.Scope.None,
                false, RecipeCreator.Quality.High, "/out/a.pdf", PdfLengthUnit.Inches, "/tmp/a.step", true, System.Drawing.Color.FromArgb(10, 20, 30),
                true, false, order.ObjectOrder);

            var document = System.Xml.Linq.XDocument.Parse(recipe);
            // ToDictionary throws on a repeated Key, so each option must appear only once.
            var options = document.Descendants("Option").ToDictionary(o => (string)o.Attribute("Key"), o => o.Value);
            // The ampersand survives escaping: parsing returns the raw path.
            Assert.Equal("/data/a&b.sldprt", document.Descendants("ID").First().Value);
            Assert.Equal("All", options["Selmevex.Core.CadAdapter.Import.PmiScope"]);
            Assert.Equal("0.25", options["Selmevex.Core.CadAdapter.Import.AngleTolerance"]);
            Assert.Equal("True", options["Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"]);
            // TemplateSettings holds XML as text inside the option, so it is parsed a second time
            // to reach Bindings.
            var bindings = System.Xml.Linq.XElement.Parse(options["Selmevex.Core.CadAdapter.Export.Pdf.TemplateSettings"]).Element("Bindings");
            // Entries are joined with "|?|": the step file first, then the attached external
            // content file.
            Assert.Equal("/tmp/a.step|?|/data/notes.txt", (string)bindings.Attribute("AttachedFiles"));
            // Embedded entries follow the section order: the template entry, the bill-of-materials
            // pdf, then the external content file.
            Assert.Equal("<3D & Template>|?|/tmp/table1.pdf|?|/data/notes.txt", (string)bindings.Attribute("EmbeddedFiles"));
            ICadScriptDocument read = OpenRecipe(recipe);
            Assert.Equal("/data/a&b.sldprt", read.Imports.Single().Filename);
            Assert.Equal("/out/a.pdf", read.Exports.Single().Filename);
        }

        [Fact]
        public void TheExportRecipesGeneratePdfOnlyForTheTableSectionsThatHaveFiles()
        {
            var order = new ObjectOrderViewModel();
            order.InitFromString(new AddInPreferences().ObjectOrder);
            order.ObjectOrder.First(sd => sd.SectionId == PdfSectionId.BillOfMaterials).FileNames = new System.Collections.Generic.List<string> { "/tmp/table1.pdf" };

            string basic = RecipeCreator.CreateExportRecipe("/data/a.sldprt", RecipeCreator.Scope.All, RecipeCreator.Scope.All, RecipeCreator.Scope.All,
                false, RecipeCreator.Quality.High, "/out/a.pdf", PdfLengthUnit.Inches, "/tmp/a.step", true, System.Drawing.Color.White,
                true, false, order.ObjectOrder);
            // Same arguments as above, plus a template pdf path after the unit; both overloads
            // must set the table flags alike.
            string withTemplate = RecipeCreator.CreateExportRecipe("/data/a.sldprt", RecipeCreator.Scope.All, RecipeCreator.Scope.All, RecipeCreator.Scope.All,
                false, RecipeCreator.Quality.High, "/out/a.pdf", PdfLengthUnit.Inches, "/data/template.pdf", "/tmp/a.step", true, System.Drawing.Color.White,
                true, false, order.ObjectOrder);

            foreach (string recipe in new[] { basic, withTemplate })
            {
                var options = System.Xml.Linq.XDocument.Parse(recipe).Descendants("Option").ToDictionary(o => (string)o.Attribute("Key"), o => o.Value);
                // The title block section has no file, so no pdf is generated for it, while the
                // bill of materials, which has one, gets one.
                Assert.Equal("False", options["Selmevex.Core.CadAdapter.Import.GeneratePdfForTitleBlock"]);
                Assert.Equal("True", options["Selmevex.Core.CadAdapter.Import.GeneratePdfForBillOfMaterials"]);
            }
        }

        [Fact]
        public void TheImportRecipeOpensWithItsNamedAttributeAndConnectorIds()
        {
            ICadScriptDocument read = OpenRecipe(RecipeCreator.CreateImportRecipe("/data/a.pdf", "/out/a.sldprt", true));
            // The cast throws if the argument stored under action id 501 is not an
            // IAddAttributesCmdArgs.
            var attributes = (IAddAttributesCmdArgs)read.GetCommandArgByActionId(501);
            Assert.Equal(KnownDataConnectorIds.Standard, attributes.DataConnectorId);
            Assert.Equal(new DynamicAttributeId(new Guid("b90e70a5-bc1c-451a-9da5-eb707e768352"), "PublishedName"), attributes.AttributeRecords.First().AttributeId);
        }

        /// <summary>
        /// Opens recipe text the way the add-in's recipes are opened, from a file.
        /// </summary>
        private static ICadScriptDocument OpenRecipe(string recipe)
        {
            // A fresh GUID name keeps each call from reusing a file left by an earlier one.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".cax");
            try
            {
                File.WriteAllText(file, recipe);
                ICadScriptDocument read = CadScriptDocument.OpenRecipeFile(file, false, out string error, new ProgressTracker());
                // A null result fails the test with the error text as its message.
                Assert.True(read != null, error);
                return read;
            }
            finally
            {
                // Runs even when opening or the assertion throws, so no recipe file is left
                // behind.
                File.Delete(file);
            }
        }
    }
}
