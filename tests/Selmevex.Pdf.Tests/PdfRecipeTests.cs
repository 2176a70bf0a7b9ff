/*
 * Runs the PDF recipe commands end to end. Each test writes one command's argument XML into a
 * recipe file, opens it as the recipe runner does and executes it. It then inspects the PDF or CSV
 * the command changed. Small string builders produce the command and watermark XML and escape file
 * paths for attribute values. A joined text of every error becomes the assertion message. Covered
 * are properties written and read back, text watermarks added and then removed without touching
 * other annotations, and the failures for a missing file and for empty watermark text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Xunit;

namespace Selmevex.Pdf.Tests
{
    /// <summary>
    /// The recipe commands that work on PDFs, run from recipe files the way the recipe runner runs
    /// them.
    /// </summary>
    [Collection(PdfCollection.Name)]
    public sealed class PdfRecipeTests : IDisposable
    {
        /// <summary>
        /// A new folder for each test instance, removed with its contents by Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pdfrecipe-" + Guid.NewGuid().ToString("N"));

        public PdfRecipeTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RecipeSetsAndReadsDocumentProperties()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "properties.csv");

            // Two properties in one command. The title holds a comma so the read-back CSV has to
            // quote it.
            IScriptOutputArgs result = Run(Command("AddOrUpdateDocumentPropertiesCmd",
                                                   "<Properties DocumentFilename=\"" + Xml(pdf) + "\"><P N=\"Title\" V=\"Pump, housing\" /><P N=\"Revision\" V=\"B\" /></Properties>"));
            Assert.True(result.Success, Describe(result));

            result = Run(Command("GetDocumentPropertiesCmd",
                                 "<GetProperties DocumentFilename=\"" + Xml(pdf) + "\" OutputFilename=\"" + Xml(csv) + "\" />"));
            Assert.True(result.Success, Describe(result));
            // The header comes first. The other rows are matched with Contains, so this test fixes
            // neither their order nor the full set of rows.
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("Name,Value", lines[0]);
            Assert.Contains("Title,\"Pump, housing\"", lines);
            Assert.Contains("Revision,B", lines);
        }

        [Fact]
        public void RecipeAddsWatermarksAndDeletesOnlyThem()
        {
            string pdf = TestPdf.Create(folder);
            string before = TestPdf.PageText(pdf, 1);

            // Both watermarks cover pages 1–2 with the placement from Watermark. The second is
            // print-only (ShowOnScreen False).
            IScriptOutputArgs result = Run(Command("AddWatermarkCmd",
                "<AddWatermark V=\"2\" DocumentFilename=\"" + Xml(pdf) + "\"><Watermarks>"
                + Watermark("Type=\"Text\" FontName=\"Arial Bold\" SrcText=\"CONFIDENTIAL\" TextColorARGB=\"-65536\" FontSize=\"48\" TextAlign=\"Center\"",
                            "ShowOnPrint=\"True\" ShowOnScreen=\"True\" FixedPrint=\"False\" ZOrderTop=\"True\"")
                + Watermark("Type=\"Text\" FontName=\"Courier\" SrcText=\"PRINT ONLY\" TextColorARGB=\"-16777216\" FontSize=\"12\" TextAlign=\"Left\"",
                            "ShowOnPrint=\"True\" ShowOnScreen=\"False\" FixedPrint=\"False\" ZOrderTop=\"True\"")
                + "</Watermarks></AddWatermark>"));
            Assert.True(result.Success, Describe(result));
            // Spaces are removed so the match holds whether or not the content puts a space
            // between the string and Tj.
            Assert.Contains("(CONFIDENTIAL)Tj", TestPdf.PageText(pdf, 1).Replace(" ", ""));
            Assert.Contains("(CONFIDENTIAL)Tj", TestPdf.PageText(pdf, 2).Replace(" ", ""));
            // Besides the drawn text, page 1 is expected to carry a Watermark annotation.
            Assert.Contains("Watermark", TestPdf.AnnotationTypes(pdf, 1));

            result = Run(Command("DeleteWatermarkCmd", "<DeleteWatermark DocumentFilename=\"" + Xml(pdf) + "\" />"));
            Assert.True(result.Success, Describe(result));
            string after = TestPdf.PageText(pdf, 1);
            Assert.DoesNotContain("CONFIDENTIAL", after);
            Assert.Contains("(Page one)", after.Replace("Tj", ""));
            // The original annotations stay in their order: two form-field widgets and the note on
            // page 1, the highlight and the link on page 2. Only watermark annotations go.
            Assert.Equal(new[] { "Widget", "Widget", "Text" }, TestPdf.AnnotationTypes(pdf, 1));
            Assert.Equal(new[] { "Highlight", "Link" }, TestPdf.AnnotationTypes(pdf, 2));
            // This marker name must be gone from the page content and from the XObjects PageText
            // appends.
            Assert.DoesNotContain("SelmevexWatermark", after);
        }

        [Fact]
        public void WatermarkStepsFailOnAMissingFileOrEmptyText()
        {
            string missing = Path.Combine(folder, "missing.pdf");
            // DeleteWatermark on a path that does not exist fails, and its message names that
            // path.
            IScriptOutputArgs result = Run(Command("DeleteWatermarkCmd", "<DeleteWatermark DocumentFilename=\"" + Xml(missing) + "\" />"));
            Assert.False(result.Success);
            Assert.Contains("PDF file '" + missing + "' does not exist.", Describe(result));

            string pdf = TestPdf.Create(folder);
            // Empty SrcText must fail the step with its own message.
            result = Run(Command("AddWatermarkCmd",
                "<AddWatermark V=\"2\" DocumentFilename=\"" + Xml(pdf) + "\"><Watermarks>"
                + Watermark("Type=\"Text\" FontName=\"Arial\" SrcText=\"\" TextColorARGB=\"0\" FontSize=\"12\" TextAlign=\"Left\"",
                            "ShowOnPrint=\"True\" ShowOnScreen=\"True\" FixedPrint=\"False\" ZOrderTop=\"True\"")
                + "</Watermarks></AddWatermark>"));
            Assert.False(result.Success);
            Assert.Contains("Watermark text is not specified.", Describe(result));
        }

        private static string Watermark(string content, string display)
        {
            // Every watermark gets the same placement: centered, turned 45 degrees, opacity 0.5,
            // scale 1, pages 1 to 2 of all pages.
            return "<Watermark " + content + " " + display + " HorizAlign=\"Center\" HorizValue=\"0\" Opacity=\"0.5\" PercentageVals=\"False\""
                   + " Rotation=\"45\" Scale=\"1\" TargetRangeStart=\"1\" TargetRangeEnd=\"2\" TargetRangeSpec=\"AllPages\""
                   + " VertAlign=\"Center\" VertValue=\"0\" />";
        }

        private static string Command(string name, string args)
        {
            // Puts the command on lines of its own, the layout the recipe reader needs (see Run).
            return "    <CoreCommand>\n      <CommandName>" + name + "</CommandName>\n      <CommandArgsList>\n        " + args
                   + "\n        <ActionId>1</ActionId>\n      </CommandArgsList>\n    </CoreCommand>";
        }

        private IScriptOutputArgs Run(string commands)
        {
            // A unique file name per run lets one test run several recipes in the same folder.
            string recipeFile = Path.Combine(folder, "recipe-" + Guid.NewGuid().ToString("N") + ".cax");
            // Laid out on lines as recipes are saved: the reader expects a node between elements.
            File.WriteAllText(recipeFile, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<CaxFileFormat>\n  <Version>4.6.2.22683</Version>\n  <CommandList>\n"
                                          + commands + "\n  </CommandList>\n</CaxFileFormat>\n");
            var progressTracker = new ProgressTracker();
            // A null recipe fails the assertion, with the out message as its text.
            ICadScriptDocument recipe = CadScriptDocument.OpenRecipeFile(recipeFile, false, out string errorMessage, progressTracker);
            Assert.True(recipe != null, errorMessage);
            // Exactly one command must be read, so a parse that drops or splits the command fails
            // here.
            Assert.True(recipe.CommandCount == 1, "commands: " + recipe.CommandCount);
            // The recipe is passed both as the target and as the document argument. The result
            // carries Success and the error list that Describe reads.
            return recipe.ExecuteScript(progressTracker, recipe);
        }

        private static string Describe(IScriptOutputArgs result)
        {
            // The top message comes first, then each error, joined with " | ". A null top message
            // joins as empty text.
            return string.Join(" | ", new[] { result.ErrorMessage }.Concat(result.Errors.Select(error => error.ErrorMessage)));
        }

        private static string Xml(string text)
        {
            // Escapes &, <, >, quotes and apostrophes so a temporary path is valid inside an
            // attribute value.
            return SecurityElement.Escape(text);
        }
    }
}
