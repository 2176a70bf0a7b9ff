/*
 * Exercises AutomationService against the database the daemon fixture sets up, with the daemon
 * running. Recipes and runs are saved and found again, and recipes are deleted, each step
 * returning an EMessagingFailureCode. Run logs are filled by sending messages to the daemon's IPC
 * endpoint, and the server list is polled until the daemon has registered this machine. Names and
 * tags carry a fresh Guid so tests sharing the database do not see each other's rows.
 */
using System;
using System.Collections;
using System.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Component.Automation.Implementation.Formats;
using Selmevex.Core.Component.WebService.Implementation.Connectors;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.RemotingSupport;
using Xunit;

namespace Selmevex.Automation.Tests
{
    /// <summary>
    /// AutomationService's recipes, runs, logs and servers in the database, with the daemon
    /// running (README: Automation daemon).
    /// </summary>
    [Collection(DaemonCollection.Name)]
    public sealed class AutomationServiceTests
    {
        private readonly DaemonFixture fixture;
        private readonly AutomationService service;

        public AutomationServiceTests(DaemonFixture fixture)
        {
            this.fixture = fixture;
            service = new AutomationService(fixture.ConnectionString);
        }

        [Fact]
        public void RecipeIsSavedFoundByIdAndByNameAndDeleted_ASecondOfTheSameNameIsRefused()
        {
            // Unique name, since the service refuses a second recipe under a name already saved.
            var recipe = new Recipe { Name = "recipe-" + Guid.NewGuid(), Contents = "<CaxFileFormat />" };
            Assert.Equal(EMessagingFailureCode.None, service.SaveRecipe(ref recipe));

            Assert.Equal(EMessagingFailureCode.None, service.GetRecipeById(recipe.Id, out Recipe byId));
            Assert.Equal(recipe.Name, byId.Name);
            Assert.Equal(EMessagingFailureCode.None, service.GetRecipeByName(recipe.Name, out Recipe byName));
            Assert.Equal(recipe.Id, byName.Id);
            Assert.Equal("<CaxFileFormat />", byName.Contents);

            // A new recipe object under an existing name is refused.
            var sameName = new Recipe { Name = recipe.Name, Contents = "<CaxFileFormat />" };
            Assert.Equal(EMessagingFailureCode.RecipeWithSameNameAlreadyExists, service.SaveRecipe(ref sameName));

            Assert.Equal(EMessagingFailureCode.None, service.DeleteRecipe(byId));
            // After deletion a lookup by name fails with a null result, and deleting the same
            // recipe again fails too.
            Assert.Equal(EMessagingFailureCode.RecipeCannotBeRetrievedFromDatabase, service.GetRecipeByName(recipe.Name, out Recipe gone));
            Assert.Null(gone);
            Assert.Equal(EMessagingFailureCode.RecipeCannotBeDeleted, service.DeleteRecipe(byId));
        }

        [Fact]
        public void RecipeListedByTheFormatIsSavedWithItsChange()
        {
            var recipe = new Recipe { Name = "listed-" + Guid.NewGuid(), Contents = "<CaxFileFormat />" };
            Assert.Equal(EMessagingFailureCode.None, service.SaveRecipe(ref recipe));

            // The recipe is fetched again through CoreRecipeFormat's listing rather than through
            // the service, so the save below takes an object built by the format, with changed
            // contents and marked dirty.
            var listed = new CoreRecipeFormat().RetrieveDocuments(new Hashtable(), new CoreDatabaseConnector()).Cast<Recipe>().Single(r => r.Id == recipe.Id);
            listed.Contents = "<CaxFileFormat Version=\"2\" />";
            listed.IsDirty = true;
            Assert.Equal(EMessagingFailureCode.None, service.SaveRecipe(ref listed));

            Assert.Equal(EMessagingFailureCode.None, service.GetRecipeById(recipe.Id, out Recipe saved));
            Assert.Equal("<CaxFileFormat Version=\"2\" />", saved.Contents);
            service.DeleteRecipe(saved);
        }

        [Fact]
        public void RunIsSavedAndFoundByIdAmongTheLatestAndByMetadataAndStatus()
        {
            string tag = "meta-" + Guid.NewGuid();
            Run run = NewRun(tag);
            // A start fifty years ahead lets GetLatestRuns(1) return this run even when other
            // tests' runs are in the database.
            run.RunStart = DateTime.Now.AddYears(50);
            Assert.Equal(EMessagingFailureCode.None, service.SaveRun(ref run));
            Run again = run;
            // With IsPersisted cleared, the save is a fresh insert of an id already stored, which
            // is refused.
            again.IsPersisted = false;
            Assert.Equal(EMessagingFailureCode.RunWithSameIdAlreadyExists, service.SaveRun(ref again));

            Assert.Equal(EMessagingFailureCode.None, service.GetRunById(run.Id, out Run byId));
            Assert.Equal(Run.Queued, byId.RunStatus);
            // NewRun appends " order 7" to the tag, giving for example meta-<guid> order 7.
            Assert.Equal(tag + " order 7", byId.RunMetaData);

            Assert.Equal(EMessagingFailureCode.None, service.GetLatestRuns(1, out Run[] latest));
            Assert.Equal(run.Id, Assert.Single(latest).Id);

            Assert.Equal(EMessagingFailureCode.None, service.GetRuns(tag, Run.Queued, out Run[] queued));
            Assert.Equal(run.Id, Assert.Single(queued).Id);
            // A filter that matches no run reports a failure code and a null array, not an empty
            // one.
            Assert.Equal(EMessagingFailureCode.RunCannotBeRetrievedFromDatabase, service.GetRuns(tag, Run.Completed, out Run[] none));
            Assert.Null(none);
            Assert.Equal(EMessagingFailureCode.RunCannotBeRetrievedFromDatabase, service.GetRunById(Guid.NewGuid(), out Run unknown));
        }

        [Fact]
        public void QueuedRunIsKilledAndARunningOneUnknownToTheDaemonIsNot()
        {
            Run queued = NewRun("kill-" + Guid.NewGuid());
            service.SaveRun(ref queued);
            // A run that is still queued is killed by status alone and ends Killed.
            Assert.Equal(EMessagingFailureCode.None, service.KillRun(queued.Id));
            service.GetRunById(queued.Id, out Run killed);
            Assert.Equal(Run.Killed, killed.RunStatus);

            Run running = NewRun("kill-" + Guid.NewGuid());
            running.RunStatus = Run.InProgress;
            service.SaveRun(ref running);
            // A run only marked InProgress has no process the daemon knows of, so the kill fails.
            Assert.Equal(EMessagingFailureCode.ProcessDoesNotExist, service.KillRun(running.Id));
        }

        [Fact]
        public void RunLogHoldsWhatHelpersSendTheDaemon()
        {
            Guid runId = Guid.NewGuid();
            // Proxy to the daemon's remoting endpoint. Messages sent for a brand-new run id make
            // up that run's whole log.
            var sink = (IRemoteMessage)Activator.GetObject(typeof(IRemoteMessage), "ipc://SelmevexCoreDaemon/ProcessMessage.rem");
            sink.LogMessage(runId, LoggingLevel.Warning, "import", "first");
            sink.LogMessage(runId, LoggingLevel.Error, "export", "second");

            var log = service.GetLogByRunId(runId);

            // Entries come back in the order they were sent, with their level and topic kept.
            Assert.Equal(new[] { "first", "second" }, log.Select(entry => entry.Message));
            Assert.Equal(LoggingLevel.Error, log[1].Level);
            Assert.Equal("export", log[1].Topic);
        }

        [Fact]
        public void ServersListThisMachineAndTheDaemonRefusesTheLicence()
        {
            // The daemon's updater signs this machine in on its first pass, right after the start.
            Server[] servers = null;
            // Up to 50 passes of 200 ms each, about 10 seconds in all. servers starts null and is
            // treated as empty, and each pass sleeps before asking.
            for (int i = 0; i < 50 && !(servers ?? new Server[0]).Any(IsThisMachine); i++)
            {
                System.Threading.Thread.Sleep(200);
                service.GetServers(out servers);
            }
            Assert.Contains(servers, IsThisMachine);

            // The daemon's licence check fails on this machine.
            Assert.False(service.CheckLicense());
        }

        private static bool IsThisMachine(Server server)
        {
            return string.Equals(server.HostName, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shared with AutomationRunTests: a queued run whose recipe id matches no stored recipe,
        /// with metadata ending in " order 7".
        /// </summary>
        internal static Run NewRun(string metadata)
        {
            return new Run
            {
                RecipeId = Guid.NewGuid(),
                RecipeName = "recipe",
                RunStatus = Run.Queued,
                RunQueuedTime = DateTime.Now,
                RunMetaData = metadata + " order 7"
            };
        }
    }
}
