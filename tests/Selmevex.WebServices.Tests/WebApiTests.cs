/*
 * Drives the running /coreservice, /Automation and /CadTransformer applications over HTTP through
 * the shared fixture's client, so every assertion reads what the live server and its database
 * answer. One test saves a run through the SOAP service and follows it through the Runs, Logs and
 * Servers routes. Another checks that each licensed route stops at the licence refusal. The last
 * rewrites the laid-out Web.config and waits for the application to restart with it. Get and Read
 * block on each response, assert its status and return the body text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ACSConfig;
using Newtonsoft.Json.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Xunit;

namespace Selmevex.WebServices.Tests
{
    /// <summary>
    /// The /coreservice routes as the server runs them.
    /// </summary>
    [Collection(WebServerCollection.Name)]
    public class WebApiTests
    {
        private readonly WebServerFixture web;

        public WebApiTests(WebServerFixture web)
        {
            this.web = web;
        }

        [Fact]
        public void RunsLogsAndServersAnswerFromTheDatabase()
        {
            // A run saved through the SOAP service, found by the Runs routes.
            Guid runId = Guid.NewGuid();
            // The run id in the metadata makes it unique, so the metadata query below can use
            // Single even when earlier runs remain in the database.
            string metadata = "webapi-" + runId;
            // The built run's elements go under inRunToSave, the parameter element SaveRun takes;
            // the SOAP answer itself is not checked, and the GETs below show that the run was
            // saved.
            web.Soap("SaveRun", new XElement(WebServerFixture.Core + "inRunToSave", AutomationSoapTests.Run(runId, Guid.NewGuid(), metadata).Elements()));

            var byId = JObject.Parse(Get("coreservice/api/Runs/" + runId, HttpStatusCode.OK));
            Assert.Equal(runId, (Guid)byId["runId"]);
            // Both filters must match, so the run is found only if it was saved with status
            // queued.
            var byMetadata = JArray.Parse(Get("coreservice/api/Runs?runMetaData=" + metadata + "&runStatus=queued", HttpStatusCode.OK));
            Assert.Equal(runId, (Guid)byMetadata.Single()["runId"]);
            // With numberOfRuns=1 exactly one run comes back, whatever else the database holds;
            // the run saved above ensures there is at least one.
            Assert.Single(JArray.Parse(Get("coreservice/api/Runs?numberOfRuns=1", HttpStatusCode.OK)));

            // Kill: the queued run is marked killed.
            Assert.Equal(HttpStatusCode.NoContent, web.Client.PutAsync("coreservice/api/Runs/" + runId, new StringContent("")).Result.StatusCode);
            // The PUT with an empty body above is the kill; reading the run back shows that it
            // took effect.
            Assert.Equal("killed", (string)JObject.Parse(Get("coreservice/api/Runs/" + runId, HttpStatusCode.OK))["runStatus"]);

            // Unknown ids answer with the code's own failure.
            Guid unknown = Guid.NewGuid();
            // An id that was never saved gives 500 with the failure's name in the body, not a 404;
            // for the PUT only the body is checked, not its status.
            Assert.Contains("RunCannotBeRetrievedFromDatabase", Get("coreservice/api/Runs/" + unknown, HttpStatusCode.InternalServerError));
            Assert.Contains("RunCannotBeRetrievedFromDatabase", web.Client.PutAsync("coreservice/api/Runs/" + unknown, new StringContent("")).Result.Content.ReadAsStringAsync().Result);
            Assert.Contains("No logs associated with run exists.", Get("coreservice/api/Logs/" + unknown, HttpStatusCode.InternalServerError));

            // This machine's row, written by the daemon's server updater.
            var servers = JArray.Parse(Get("coreservice/api/Servers", HttpStatusCode.OK));
            // The list can hold rows for other hosts, so the test looks only for one whose
            // HostName equals this machine's name, ignoring case.
            Assert.Contains(servers, s => string.Equals((string)s["HostName"], Environment.MachineName, StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void LicensedRoutesAnswerWithTheRefusal()
        {
            // The daemon asks the licence server, which refuses: every route that checks stops there.
            const string refusal = "Required license to run Web Service could not be obtained";
            // Any well-formed body will do, because the refusal is expected before the route uses
            // it.
            var json = new StringContent("{\"RecipeName\":\"pump\",\"RecipeId\":\"" + Guid.NewGuid() + "\",\"CadFileLocation\":\"/tmp/pump.cgx\"}", Encoding.UTF8, "application/json");
            // Equal rather than Contains: the body is the refusal text alone, for GET, POST, PUT
            // and DELETE routes alike.
            Assert.Equal(refusal, Get("coreservice/api/Recipes", HttpStatusCode.InternalServerError));
            Assert.Equal(refusal, Get("coreservice/api/Recipes?recipeName=pump", HttpStatusCode.InternalServerError));
            Assert.Equal(refusal, Get("coreservice/api/Recipes/pump", HttpStatusCode.InternalServerError));
            Assert.Equal(refusal, Read(web.Client.PostAsync("coreservice/api/Recipes", json).Result));
            Assert.Equal(refusal, Read(web.Client.PutAsync("coreservice/api/Recipes/pump", json).Result));
            Assert.Equal(refusal, Read(web.Client.DeleteAsync("coreservice/api/Recipes/pump").Result));
            Assert.Equal(refusal, Read(web.Client.PostAsync("coreservice/api/Pdf", json).Result));
            Assert.Equal(refusal, Read(web.Client.PostAsync("coreservice/api/DocumentProperties", json).Result));
            Assert.Equal(refusal, Get("coreservice/api/DocumentProperties?runId=" + Guid.NewGuid() + "&runMetaData=m&runPriority=low&documentFilename=/tmp/a.pdf&outputFilename=/tmp/a.csv", HttpStatusCode.InternalServerError));
            Assert.Equal(refusal, Read(web.Client.DeleteAsync("coreservice/api/Watermark?pdfLocation=/tmp/a.pdf").Result));
            Assert.Equal(refusal, Get("coreservice/api/Fields?pdfLocation=/tmp/a.pdf", HttpStatusCode.InternalServerError));

            // CadTransformerServiceInterface hands the PDF request on to /coreservice/api/pdf and returns its answer as a SOAP fault.
            XNamespace ns = "http://selmevex.com/webservices/core";
            // Posted in the CadTransformer service's own namespace, so its SOAPAction and method
            // element differ from the Automation calls made through Soap.
            XElement fault = web.SoapTo("CadTransformer/CadTransformerServiceInterface.asmx", ns, "GeneratePdf",
                new XElement(ns + "serviceInputParameters", new XElement(ns + "RecipeId", Guid.NewGuid()), new XElement(ns + "CadFileLocation", "/tmp/pump.cgx")));
            Assert.Equal("Fault", fault.Name.LocalName);
            Assert.Contains(refusal, (string)fault.Element("faultstring"));
        }

        [Fact]
        public void ApplicationStartsAgainWithTheConfigurationToolsChange()
        {
            // The configuration tool writes the database login into the laid-out Web.config; ASP.NET unloads the
            // running application, and the next requests reach it started again with the new settings.
            string folder = Path.Combine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webroot.txt")).Trim(), "coreservice");
            string webConfig = Path.Combine(folder, "Web.config");
            // The raw bytes let the finally block restore the file exactly, even when an assertion
            // fails, so later tests find the original settings.
            byte[] laidOut = File.ReadAllBytes(webConfig);
            // A first request makes sure the application is loaded, so the login failure below can
            // only come from a restart caused by the change.
            Get("coreservice/api/Runs?numberOfRuns=1", HttpStatusCode.OK);
            try
            {
                new AcsConfigTools(new CoreDatabaseConnector(), () => new AcsConfigServerManager()).SetDatabasePassword("changed", folder);
                Assert.Contains("password authentication failed for user \"selmevex\"", RunsOnceAnswering(HttpStatusCode.InternalServerError));
            }
            finally
            {
                File.WriteAllBytes(webConfig, laidOut);
            }
            // Writing the file back is itself a change, so the test waits again for the
            // application to start with the original login.
            Assert.IsType<JArray>(JToken.Parse(RunsOnceAnswering(HttpStatusCode.OK)));
        }

        /// <summary>
        /// The answer of api/Runs once it has the given status: until ASP.NET has unloaded the application, the
        /// application answers as it did before its Web.config changed.
        /// </summary>
        private string RunsOnceAnswering(HttpStatusCode expected)
        {
            HttpResponseMessage response;
            var waited = Stopwatch.StartNew();
            // Polls every 200 ms for up to 30 s. After that the last response is asserted, so a
            // timeout fails with the status that was actually received.
            while ((response = web.Client.GetAsync("coreservice/api/Runs?numberOfRuns=1").Result).StatusCode != expected && waited.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(200);
            }
            Assert.Equal(expected, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private string Get(string uri, HttpStatusCode expected)
        {
            HttpResponseMessage response = web.Client.GetAsync(uri).Result;
            Assert.Equal(expected, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        private static string Read(HttpResponseMessage response)
        {
            // Used for the non-GET calls, whose answer must also be 500.
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}
