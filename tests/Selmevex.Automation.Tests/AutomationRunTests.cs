/*
 * Runs recipes end to end through the daemon fixture. Each test saves a temporary recipe and a run
 * row through AutomationService, asks the service to start the CoreWrapper helper, then polls the
 * run row until its status leaves Queued and InProgress. The outcomes checked are a completed run
 * with its output file and log entry, failure statuses for a recipe that errors, a missing recipe
 * or a helper that cannot start, and a second run that waits for the first.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.WebService.Implementation.Connectors;
using Selmevex.Core.Framework.Toolkits;
using Selmevex.Core.Server.Automation;
using Xunit;

namespace Selmevex.Automation.Tests
{
    /// <summary>
    /// StartAutomationProcess: the daemon runs a recipe stored in the database in CoreWrapper, which
    /// reports back over IPC; the run's row tells how it went.
    /// </summary>
    [Collection(DaemonCollection.Name)]
    public sealed class AutomationRunTests : IDisposable
    {
        private readonly DaemonFixture fixture;
        private readonly AutomationService service;
        /// <summary>
        /// xUnit creates one class instance per test, so each test gets its own temp folder,
        /// created in the constructor and deleted in Dispose.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "automation-" + Guid.NewGuid().ToString("N"));

        public AutomationRunTests(DaemonFixture fixture)
        {
            this.fixture = fixture;
            service = new AutomationService(fixture.ConnectionString);
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void StoredRecipeRunsInCoreWrapperAndItsRunEndsCompleted()
        {
            // Output path inside the test's folder, written into the recipe, so the file's
            // existence proves the export ran.
            string output = Path.Combine(folder, "pump-out.cgx");
            Run run = Start(PumpRecipe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cgx"), output));

            Run finished = WaitForEnd(run.Id);

            Assert.Equal(Run.Completed, finished.RunStatus);
            Assert.Equal(Environment.MachineName, finished.ServerName);
            Assert.True(File.Exists(output));
            Assert.Contains(service.GetLogByRunId(run.Id), entry => entry.Message == "Run completed successfully");
        }

        [Fact]
        public void RecipeThatFailsEndsFinishedWithErrorAndAMissingOneInError()
        {
            // The import file does not exist, so the recipe itself fails and the run ends
            // FinishedWithError.
            Run failing = Start(PumpRecipe(Path.Combine(folder, "missing.cgx"), Path.Combine(folder, "out.cgx")));
            Assert.Equal(Run.FinishedWithError, WaitForEnd(failing.Id).RunStatus);

            // NewRun gives a fresh recipe id with no stored recipe behind it, which ends the run
            // in Error instead.
            Run missing = AutomationServiceTests.NewRun("missing-recipe");
            service.SaveRun(ref missing);
            service.StartAutomationProcess(Args(missing));
            Assert.Equal(Run.Error, WaitForEnd(missing.Id).RunStatus);
        }

        [Fact]
        public void WithOneRunSlotASecondRunWaitsForTheFirst()
        {
            // Both runs share one recipe text and one output file. The assert below requires them
            // not to overlap: the second must start no earlier than the first finished.
            string recipe = PumpRecipe(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cgx"), Path.Combine(folder, "a.cgx"));
            Run first = Start(recipe);
            Run second = Start(recipe);

            Run firstDone = WaitForEnd(first.Id);
            Run secondDone = WaitForEnd(second.Id);

            Assert.Equal(Run.Completed, secondDone.RunStatus);
            Assert.True(secondDone.RunStartUTC >= firstDone.RunFinishUTC,
                "second started " + secondDone.RunStartUTC.ToString("O") + ", first finished " + firstDone.RunFinishUTC.ToString("O"));
        }

        [Fact]
        public void HelperProgramThatCannotStartPutsTheRunInError()
        {
            Run run = AutomationServiceTests.NewRun("no-program");
            service.SaveRun(ref run);
            CoreWrapperArgs args = Args(run);
            // Points the helper path at a file that does not exist in the empty test folder.
            args.AutomationProcessPath = Path.Combine(folder, "CoreWrapper.exe");

            service.StartAutomationProcess(args);

            Assert.Equal(Run.Error, WaitForEnd(run.Id).RunStatus);
        }

        private Run Start(string recipeContents)
        {
            // Each recipe gets a unique name, since saving a second recipe under a name already
            // used is refused.
            var recipe = new Recipe { Name = "run-" + Guid.NewGuid(), Contents = recipeContents, IsTemporary = true };
            Assert.Equal(EMessagingFailureCode.None, service.SaveRecipe(ref recipe));
            Run run = AutomationServiceTests.NewRun("run");
            run.RecipeId = recipe.Id;
            run.RecipeName = recipe.Name;
            run.DeleteAutomationFileAfterRun = true;
            // Both saves must succeed before the start, as the run refers to the recipe by its id
            // and name.
            Assert.Equal(EMessagingFailureCode.None, service.SaveRun(ref run));
            service.StartAutomationProcess(Args(run));
            return run;
        }

        private CoreWrapperArgs Args(Run run)
        {
            return new CoreWrapperArgs
            {
                ProcessToExecute = EProcessToExecute.ScriptRunner,
                AutomationProcessPath = fixture.CoreWrapperPath,
                RunInformation = run,
                DBConnectionString = fixture.ConnectionString
            };
        }

        /// <summary>
        /// The example recipe, importing and exporting the given files.
        /// </summary>
        private static string PumpRecipe(string import, string export)
        {
            // Replaces the export file name wherever it appears. The import name is replaced only
            // where it is an element's whole text, between > and <, so other occurrences of that
            // name stay.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cax"))
                .Replace("pump-out.cgx", export).Replace(">pump.cgx<", ">" + import + "<");
        }

        /// <summary>
        /// Polls the run's row every 250 ms and returns it once its status is neither Queued nor
        /// InProgress. After 120 seconds, which is at most about 480 polls, the assert fails and
        /// reports the last status seen.
        /// </summary>
        private Run WaitForEnd(Guid runId)
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                service.GetRunById(runId, out Run run);
                if (run.RunStatus != Run.Queued && run.RunStatus != Run.InProgress)
                {
                    return run;
                }
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(120), "run " + runId + " still " + run.RunStatus);
                Thread.Sleep(250);
            }
        }
    }
}
