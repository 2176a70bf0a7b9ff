/*
 * Runs the recipe runner's Main in the same process with the argument sets its callers pass, then
 * checks its exit code, its log file and what it produced. Each test gets a fresh temporary
 * folder, made in the constructor and deleted in Dispose. The constructor also clears the standard
 * dynamic object types and the factory's CAD document, so no run sees state left by an earlier
 * one. The first test runs the example recipe from that folder with console output captured, then
 * checks both the exported product text and the product the factory still holds after Main
 * returns. The other two tests check the error exits for a missing or malformed recipe and for the
 * database argument form.
 */
using System;
using System.IO;
using System.Linq;
using Selmevex.Core.CoreWrapper;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Core.CoreWrapper.Tests
{
    /// <summary>
    /// Runs the recipe runner's start the way the add-in and the automation server start it.
    /// </summary>
    [Collection(RecipeCollection.Name)]
    public sealed class CoreWrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder; the "N"
        /// format gives 32 hex digits with no separators, which keeps the name free of hyphens and
        /// braces.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "corewrapper-" + Guid.NewGuid().ToString("N"));

        public CoreWrapperTests()
        {
            // Each run starts the way a new runner process does: no document, no attributes.
            StandardDynamicObjectTypes.Clear();
            CoreToolkitFactory.Instance.SetCadDocument(null);
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive, so the copied example files, the log and the export all go with the
            // folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RunsTheExampleRecipeOnTheExampleProduct()
        {
            // The recipe and the product it imports are copied side by side, because the recipe
            // resolves its file names against the current directory.
            foreach (string file in new[] { "pump.cax", "pump.cgx" })
            {
                File.Copy(Examples.FullPath(file), Path.Combine(folder, file));
            }
            string log = Path.Combine(folder, "pump.log");
            // The current directory and Console.Out are process-wide, so both are saved here and
            // put back in the finally block, even when Main throws; otherwise later tests would
            // keep running in a deleted folder or writing into this StringWriter.
            string current = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            var steps = new StringWriter();
            int exitCode;
            try
            {
                // The recipe names its files relative to the folder it is run in; the arguments are
                // the CAD add-in's.
                Directory.SetCurrentDirectory(folder);
                Console.SetOut(steps);
                exitCode = Program.Main(new[] { "-recipeFile", "pump.cax", "-logFile", log, "-id", "1", "-deletecax", "False", "-deletecad", "False" });
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(current);
            }

            // The add-in takes any log text besides the markers as a failure: the steps go to
            // standard output.
            string logText = File.ReadAllText(log);
            // The captured standard output is the failure message, so a failed run shows the steps
            // the runner printed.
            Assert.True(exitCode == Program.ExitSucceeded, steps.ToString());
            // An exact match: a single extra line in the log, such as an error, fails the test.
            Assert.Equal("Started:" + Environment.NewLine + "Finished:" + Environment.NewLine, logText);
            foreach (string step in new[] { "step: Import", "step: Add Annotation", "step: Set Initial Position", "step: Inspection Planning",
                                            "step: Add Callout", "step: Add Overlay Text Box", "step: Process Planning", "step: View", "step: Animation",
                                            "Query 'Steel parts' produced 1 results:  Bolt", "Applying query action 'Delete'",
                                            "Applying query action 'Reorganize'", "Applying query action 'Tessellate'",
                                            "step: Generate Inspection Characteristic", "Exporting 'pump-out.cgx'", "The recipe ran without errors." })
            {
                // Each step is searched for anywhere in the whole output, so this checks that the
                // steps are present but not the order they ran in.
                Assert.Contains(step, steps.ToString());
            }

            string output = File.ReadAllText(Path.Combine(folder, "pump-out.cgx"));
            // The text is split on '\n' only, so a line may keep a trailing '\r'; the Contains
            // checks below are not affected by it.
            string[] lines = output.Split('\n');
            Assert.Contains(">Titanium<", output);
            // Single also asserts that exactly one Instance line is marked deleted, and this
            // checks that it is Washer.1.
            Assert.Contains("name=\"Washer.1\"", lines.Single(line => line.Contains("isDeleted=\"True\"") && line.Contains("<Instance")));
            Assert.Contains("collapse=\"true\"", lines.Single(line => line.Contains("<Assembly id") && line.Contains("name=\"Frame\"")));
            // The transform attribute is compared as exact text, so a change in how the numbers
            // are formatted fails this check just as a wrong position would.
            Assert.Contains("transform=\"1 0 0 0 0 1 0 0 0 0 1 0 0 0 0.25 1\"", lines.Single(line => line.Contains("<Instance") && line.Contains("name=\"Plate.1\"")));
            Assert.Contains(lines, line => line.Contains("<Part id") && line.Contains("name=\"Inlet\""));
            Assert.Contains(lines, line => line.Contains("<OverlayTextBox ") && line.Contains("publishedName=\"Service note\""));
            Assert.Contains("publishedName=\"Note-1\"", output);

            // Views, animations and the process plan belong to the recipe; the run adds them to the
            // product it worked on.
            ICadProduct product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
            // The generation for the placed GD&T runs after the recipe's own inspection plan and
            // replaces it, balloon and all.
            Assert.Equal(GdtType.InspectionBalloonAutomation, Assert.Single(product.GdtAnnotations, g => g.IsBalloon).GdtType);
            Assert.Contains(product.UserDefinedViews, view => view.Name == "Overview");
            Assert.Contains(((CadDocument)product).Animations, animation => animation.Name == "Assembly");
            // The "Mount plate" step must hold exactly one assignment, and the first item of that
            // assignment must be named Plate.
            Assert.Contains(product.ProcessPlanning.StepAssignments, step => step.Key == "Mount plate" && step.Value.Single().Item1.Name == "Plate");
            // The GD&T image generators drew the annotations the inspection plan points at.
            Assert.All(product.InspectionPlanning.InspectionPlan, record => Assert.NotNull(record.OriginalBitmap));
        }

        [Fact]
        public void MissingOrMalformedRecipeEndsInItsErrorAndANonZeroExit()
        {
            string log = Path.Combine(folder, "log.txt");
            string missing = Path.Combine(folder, "missing.cax");
            // A missing file gives its own exit code and a message with the full path, as passed
            // in.
            Assert.Equal(Program.ExitRecipeNotOpened, Program.Main(new[] { "-recipeFile", missing, "-logFile", log }));
            Assert.Contains("Could not open recipe '" + missing + "': The file does not exist.", File.ReadAllText(log));

            string malformed = Path.Combine(folder, "malformed.cax");
            // The XML stops after an opening CoreCommand, leaving every element unclosed; the
            // second check reads only up to the quoted path, so the reason that follows it is not
            // fixed by the test.
            File.WriteAllText(malformed, "<CaxFileFormat><Version>4.0.0.0</Version><CommandList><CoreCommand>");
            Assert.Equal(Program.ExitRecipeNotOpened, Program.Main(new[] { "-recipeFile", malformed, "-logFile", log }));
            Assert.Contains("Could not open recipe '" + malformed + "'", File.ReadAllText(log));
        }

        [Fact]
        public void DatabaseFormIsParsedAndRefusedWithoutTheAutomationServer()
        {
            string log = Path.Combine(folder, "log.txt");
            int exitCode = Program.Main(new[] { "-id", "7", "-runId", "r-1", "-caxId", "c-1", "-deletecax", "False", "-deletecad", "False",
                                                "-dbconn", "Host=127.0.0.1", "-logFile", log });

            // The log shows that the run and recipe ids were read, yet the exit is still the
            // bad-arguments code, because no automation server is reachable here.
            Assert.Equal(Program.ExitBadArguments, exitCode);
            Assert.Contains("Run 'r-1' of recipe 'c-1'", File.ReadAllText(log));
        }
    }
}
