using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Selmevex.Core.CoreWrapper;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Factory;
using Xunit;

namespace Selmevex.Core.CoreWrapper.Tests
{
    /// <summary>
    /// Runs the recipe runner's start the way the add-in and the automation server start it.
    /// </summary>
    [Collection(RecipeCollection.Name)]
    public sealed class CoreWrapperTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "corewrapper-" + Guid.NewGuid().ToString("N"));

        public CoreWrapperTests()
        {
            // Each run starts the way a new runner process does: no document, no attributes.
            StandardDynamicObjectTypes.Clear();
            CoreToolkitFactory.Instance.SetCadDocument(null);
            Directory.CreateDirectory(folder);
        }

        private static string ExamplesFolder([CallerFilePath] string sourceFile = "")
        {
            return Path.Combine(Path.GetDirectoryName(sourceFile), "..", "..", "examples");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RunsTheExampleRecipeOnTheExampleProduct()
        {
            foreach (string file in new[] { "pump.cax", "pump.cgx" })
            {
                File.Copy(Path.Combine(ExamplesFolder(), file), Path.Combine(folder, file));
            }
            string log = Path.Combine(folder, "pump.log");
            string current = Directory.GetCurrentDirectory();
            int exitCode;
            try
            {
                // The recipe names its files relative to the folder it is run in.
                Directory.SetCurrentDirectory(folder);
                exitCode = Program.Main(new[] { "-recipeFile", "pump.cax", "-logFile", log });
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }

            string logText = File.ReadAllText(log);
            Assert.True(exitCode == Program.ExitSucceeded, logText);
            foreach (string step in new[] { "step: Import", "step: Add Annotation", "step: Inspection Planning", "step: View",
                                            "Query 'Steel parts' produced 1 results:  Bolt", "Applying query action 'Delete'",
                                            "Applying query action 'Reorganize'", "Applying query action 'Tessellate'",
                                            "Exporting 'pump-out.cgx'", "The recipe ran without errors." })
            {
                Assert.Contains(step, logText);
            }

            string output = File.ReadAllText(Path.Combine(folder, "pump-out.cgx"));
            Assert.Contains(">Titanium<", output);
            Assert.Contains("name=\"Washer.1\"", output.Split('\n').Single(line => line.Contains("isDeleted=\"True\"") && line.Contains("<Instance")));
            Assert.Contains("collapse=\"true\"", output.Split('\n').Single(line => line.Contains("<Assembly id") && line.Contains("name=\"Frame\"")));
            Assert.Contains("publishedName=\"Note-1\"", output);
            Assert.Contains("Inspection Class", output);
            // User views belong to the recipe; the run adds them to the product it worked on.
            ICadProduct product = CoreToolkitFactory.Instance.GetCadDocument().GetProduct();
            Assert.Contains(product.UserDefinedViews, view => view.Name == "Overview");
        }

        [Fact]
        public void MissingOrMalformedRecipeEndsInItsErrorAndANonZeroExit()
        {
            string log = Path.Combine(folder, "log.txt");
            string missing = Path.Combine(folder, "missing.cax");
            Assert.Equal(Program.ExitRecipeNotOpened, Program.Main(new[] { "-recipeFile", missing, "-logFile", log }));
            Assert.Contains("Could not open recipe '" + missing + "': The file does not exist.", File.ReadAllText(log));

            string malformed = Path.Combine(folder, "malformed.cax");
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

            Assert.Equal(Program.ExitBadArguments, exitCode);
            Assert.Contains("Run 'r-1' of recipe 'c-1'", File.ReadAllText(log));
        }
    }
}
