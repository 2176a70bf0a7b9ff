/*
 * Tests the SOAP automation service through WebServerFixture.Soap. Soap takes an operation name
 * and optional parameter elements and returns the response element, or a Fault element when the
 * call fails. Recipe and Run build the record elements, and each test copies their children under
 * the parameter name the operation expects. Every record gets a fresh Guid, and recipe names
 * include it, so records from different tests do not collide. The start test saves a recipe and a
 * run, starts CoreWrapper through the service, and polls the run's status until it leaves queued
 * and inprogress.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Selmevex.WebServices.Tests
{
    /// <summary>
    /// The SOAP automation service (AutomationServiceInterface) as the server runs it.
    /// </summary>
    [Collection(WebServerCollection.Name)]
    public class AutomationSoapTests
    {
        /// <summary>
        /// The service's element namespace, taken from the fixture so requests and response lookups
        /// agree.
        /// </summary>
        private static readonly XNamespace Core = WebServerFixture.Core;
        private readonly WebServerFixture web;

        /// <summary>
        /// xUnit injects the fixture shared by every test in WebServerCollection.
        /// </summary>
        public AutomationSoapTests(WebServerFixture web)
        {
            this.web = web;
        }

        [Fact]
        public void RecipesAreSavedFoundAndDeleted()
        {
            Guid id = Guid.NewGuid();
            XElement recipe = Recipe(id, "soap-" + id);
            // The recipe's child elements are copied under inRecipeToSave, and a successful save
            // returns the text "true" in SaveRecipeResult.
            Assert.Equal("true", (string)web.Soap("SaveRecipe", new XElement(Core + "inRecipeToSave", recipe.Elements())).Element(Core + "SaveRecipeResult"));

            XElement found = web.Soap("GetRecipeById", new XElement(Core + "inRecipeId", id)).Element(Core + "GetRecipeByIdResult");
            Assert.Equal("soap-" + id, (string)found.Element(Core + "Name"));
            // GetRecipes lists the new recipe among its Name elements.
            Assert.Contains(web.Soap("GetRecipes").Descendants(Core + "Name"), n => n.Value == "soap-" + id);

            // A second recipe of the same name is refused with its own code.
            XElement duplicate = web.Soap("SaveRecipe", new XElement(Core + "inRecipeToSave", Recipe(Guid.NewGuid(), "soap-" + id).Elements()));
            Assert.Equal("Fault", duplicate.Name.LocalName);
            Assert.Contains("same name", (string)duplicate.Element("faultstring"));
            // FaultCode gives null where the fault has no detail/Failure element or no Code
            // attribute.
            Assert.NotEqual("GENERIC", FaultCode(duplicate));

            // DeleteRecipe takes the whole recipe. Afterwards GetRecipeById answers with a Fault
            // saying the recipe could not be retrieved.
            web.Soap("DeleteRecipe", new XElement(Core + "inRecipeToDelete", recipe.Elements()));
            XElement missing = web.Soap("GetRecipeById", new XElement(Core + "inRecipeId", id));
            Assert.Equal("Fault", missing.Name.LocalName);
            Assert.Contains("could not be retrieved", (string)missing.Element("faultstring"));
        }

        [Fact]
        public void RunsLogsServersAndHealth()
        {
            Guid id = Guid.NewGuid();
            XElement run = new XElement(Core + "inRunToSave", Run(id, Guid.NewGuid(), "soap").Elements());
            Assert.Equal("true", (string)web.Soap("SaveRun", run).Element(Core + "SaveRunResult"));

            // A newly saved run reads back as queued, and GetRunsByIds with its id in a guid
            // element finds exactly one Run.
            Assert.Equal("queued", (string)web.Soap("GetRunById", new XElement(Core + "inRunId", id)).Descendants(Core + "RunStatus").Single());
            Assert.Single(web.Soap("GetRunsByIds", new XElement(Core + "inRunIds", new XElement(Core + "guid", id))).Descendants(Core + "Run"));

            // KillRun takes only the id and answers with the run, now marked killed.
            XElement killed = web.Soap("KillRun", new XElement(Core + "inRunToKill", new XElement(Core + "Id", id)));
            Assert.Equal("killed", (string)killed.Descendants(Core + "RunStatus").Single());
            // Log queries for a run without logs, or for unknown ids, return no LogEntry. For an
            // unknown log id the ?. chain turns a missing result or a missing Id into null.
            Assert.Empty(web.Soap("GetLogsByRunId", new XElement(Core + "inRunId", id)).Descendants(Core + "LogEntry"));
            Assert.Empty(web.Soap("GetLogsByIds", new XElement(Core + "inLogIds", new XElement(Core + "guid", Guid.NewGuid()))).Descendants(Core + "LogEntry"));
            Assert.Null(web.Soap("GetLogById", new XElement(Core + "inLogId", Guid.NewGuid())).Element(Core + "GetLogByIdResult")?.Element(Core + "Id"));

            // After DeleteRun, the same GetRunsByIds query finds no Run.
            web.Soap("DeleteRun", new XElement(Core + "inRunToDelete", new XElement(Core + "Id", id)));
            Assert.Empty(web.Soap("GetRunsByIds", new XElement(Core + "inRunIds", new XElement(Core + "guid", id))).Descendants(Core + "Run"));

            // The server list includes this machine's name, compared case-insensitively. The
            // health check reports the database available, and the executable path ends in the web
            // interface's bin/CoreWrapper.exe.
            Assert.Contains(web.Soap("GetServers").Descendants(Core + "HostName"), h => string.Equals(h.Value, Environment.MachineName, StringComparison.OrdinalIgnoreCase));
            Assert.Equal("true", (string)web.Soap("HealthCheck").Descendants(Core + "DatabaseAvailable").Single());
            Assert.EndsWith("CadTransformerWebInterface/bin/CoreWrapper.exe", (string)web.Soap("GetAutomationProcessExecutablePath").Element(Core + "GetAutomationProcessExecutablePathResult"));
        }

        [Fact]
        public void StartAutomationProcessStartsTheRecipeRunner()
        {
            // A run of a stored recipe: the daemon starts CoreWrapper, which ends it (the recipe names
            // a file that is not there, so it finishes with an error status).
            Guid recipeId = Guid.NewGuid();
            var recipe = Recipe(recipeId, "start-" + recipeId);
            web.Soap("SaveRecipe", new XElement(Core + "inRecipeToSave", recipe.Elements()));
            Guid runId = Guid.NewGuid();
            web.Soap("SaveRun", new XElement(Core + "inRunToSave", Run(runId, recipeId, "start").Elements()));
            // The path the service reports is passed back as AutomationProcessPath in the start
            // request.
            string wrapper = (string)web.Soap("GetAutomationProcessExecutablePath").Element(Core + "GetAutomationProcessExecutablePathResult");

            // inProcessArgs carries xsi:type CoreWrapperArgs so the XML serializer builds that
            // derived argument type. The xmlns attribute declares the xsi prefix on the element.
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            XElement answer = web.Soap("StartAutomationProcess", new XElement(Core + "inProcessArgs",
                new XAttribute(XNamespace.Xmlns + "xsi", xsi), new XAttribute(xsi + "type", "CoreWrapperArgs"),
                new XElement(Core + "ProcessToExecute", "CoreWrapper"),
                new XElement(Core + "AutomationProcessPath", wrapper),
                new XElement(Core + "RunInformation", new XElement(Core + "Id", runId), new XElement(Core + "RecipeId", recipeId)),
                new XElement(Core + "DBConnectionString", Selmevex.Core.Component.Automation.Implementation.Documents.ConnectionManager.ConnectionString)));
            // A successful start answers with the response element rather than a Fault.
            Assert.Equal("StartAutomationProcessResponse", answer.Name.LocalName);

            string status = null;
            // Polls every 300 ms up to 200 times, about a minute. A missing status
            // (SingleOrDefault gives null) keeps the loop going just like queued or inprogress.
            for (int i = 0; i < 200 && (status == null || status == "queued" || status == "inprogress"); i++)
            {
                System.Threading.Thread.Sleep(300);
                status = (string)web.Soap("GetRunById", new XElement(Core + "inRunId", runId)).Descendants(Core + "RunStatus").SingleOrDefault();
            }
            // Only that the run left queued and inprogress is checked, not which final status it
            // reached.
            Assert.NotEqual("queued", status);
            Assert.NotEqual("inprogress", status);
        }

        /// <summary>
        /// A queued run as the web API saves one (every column given).
        /// </summary>
        public static XElement Run(Guid id, Guid recipeId, string metadata)
        {
            // One round-trip ("o") timestamp fills the queued, start and finish times alike.
            string now = DateTime.Now.ToString("o");
            // RunPriority and RecipeName are empty strings and both delete flags are false, so
            // every column is given a value.
            return new XElement(Core + "Run",
                new XElement(Core + "Id", id),
                new XElement(Core + "ServerName", "http://127.0.0.1/Automation/AutomationServiceInterface.asmx"),
                new XElement(Core + "RunStatus", "queued"),
                new XElement(Core + "RunPriority", ""),
                new XElement(Core + "RunQueuedTime", now),
                new XElement(Core + "RunStart", now),
                new XElement(Core + "RunFinish", now),
                new XElement(Core + "DeleteAutomationFileAfterRun", false),
                new XElement(Core + "DeleteCadFileAfterRun", false),
                new XElement(Core + "RecipeId", recipeId),
                new XElement(Core + "RecipeName", ""),
                new XElement(Core + "RunMetaData", metadata));
        }

        /// <summary>
        /// Contents are read from pump.cax in the test's base directory, so that file has to sit
        /// beside the test assembly.
        /// </summary>
        private static XElement Recipe(Guid id, string name)
        {
            return new XElement(Core + "Recipe",
                new XElement(Core + "Id", id),
                new XElement(Core + "Name", name),
                new XElement(Core + "Contents", System.IO.File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cax"))),
                new XElement(Core + "IsTemporary", false));
        }

        private static string FaultCode(XElement fault)
        {
            // Failure and its Code attribute are in the tempuri.org namespace, while detail is
            // unqualified.
            XNamespace t = "http://tempuri.org/";
            return (string)fault.Element("detail")?.Element(t + "Failure")?.Attribute(t + "Code");
        }
    }
}
