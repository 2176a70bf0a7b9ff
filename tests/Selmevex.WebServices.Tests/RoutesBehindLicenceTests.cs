using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Routing;
using System.Xml.Linq;
using CoreServiceAPI;
using CoreServiceAPI.Controllers;
using Newtonsoft.Json.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using Selmevex.Pdf.Tests;
using Xunit;

namespace Selmevex.WebServices.Tests
{
    /// <summary>
    /// What the Recipes POST, Pdf, DocumentProperties, Watermark and Fields routes do after their
    /// licence check (which the licence server always refuses): the steps each action takes after
    /// ControllerCommon.CheckLicense, called on a controller set up as Web API sets it up for a request
    /// to /coreservice, with the daemon running the runs they start.
    /// </summary>
    [Collection(WebServerCollection.Name)]
    public class RoutesBehindLicenceTests : IDisposable
    {
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static readonly string[] Unfinished = { "accepted", "queued", "inprogress" };

        private readonly WebServerFixture web;
        private readonly string connection = ConnectionManager.ConnectionString;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "routes-" + Guid.NewGuid());

        public RoutesBehindLicenceTests(WebServerFixture web)
        {
            this.web = web;
            Directory.CreateDirectory(folder);

            // The request the action runs in: HttpContext.Current of /coreservice, whose "~/" is the laid-out application.
            string root = Path.Combine(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webroot.txt")).Trim(), "coreservice") + "/";
            AppDomain.CurrentDomain.SetData(".appPath", root);
            AppDomain.CurrentDomain.SetData(".appVPath", "/coreservice");
            HttpContext.Current = new HttpContext(new ApplicationRequest(root, web.Client.BaseAddress));
        }

        public void Dispose()
        {
            HttpContext.Current = null;
            Directory.Delete(folder, true);
        }

        [Fact]
        public void RecipesPostRunsTheRecipeAndAnswersWithTheRunsLocation()
        {
            // The recipe as PUT api/Recipes/{name} deploys it: the pump read from and written to the test's folder.
            string name = "run-" + Guid.NewGuid();
            XDocument pump = XDocument.Parse(PumpRecipe());
            Arguments(pump.Root, "ImportCmd").Element("ID").SetValue(CopyPump());
            string exported = Path.Combine(folder, "pump-out.cgx");
            Arguments(pump.Root, "ExportCmd").Element("ID").SetValue(exported);
            Guid deployed = Guid.Empty;
            PublishingHelpers.UpdateOrOverwriteRecipe(name, CadScriptDocument.BuildFromXmlText(pump.ToString(), false), ref deployed, connection, false);
            var controller = Controller<RecipesController>("Recipes");

            // RunRecipe after its check: the named recipe becomes a temporary recipe that a new run runs.
            Recipe recipe = PublishingHelpers.GetRecipeByName(name, connection);
            Guid recipeId = Guid.Empty;
            PublishingHelpers.UpdateOrOverwriteRecipe(recipe.Name, CadScriptDocument.BuildFromXmlText(recipe.Contents, false), ref recipeId, connection, true);
            Guid runId = Guid.NewGuid();
            var run = (Run)Call(typeof(ControllerCommon), "CreateAndSaveRun", runId, "recipes-post", connection, recipeId, true, "HIGH");
            Assert.Equal(new Uri(web.Client.BaseAddress, "Automation/AutomationServiceInterface.asmx").ToString(), run.ServerName);
            Assert.Equal("high", run.RunPriority);
            PublishingHelpers.StartAutomationRun(run, connection);
            HttpResponseMessage response = controller.Request.CreateResponse(HttpStatusCode.Accepted);
            response.Headers.Location = new Uri(controller.Url.Link("DefaultApi", new { id = run.Id, controller = "Runs" }));

            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.Equal(new Uri(web.Client.BaseAddress, "coreservice/api/Runs/" + runId), response.Headers.Location);
            JObject finished = Finished(response.Headers.Location);
            Assert.Equal(recipeId, (Guid)finished["recipeId"]);
            Assert.Equal("completed", (string)finished["runStatus"]);
            Assert.True(File.Exists(exported));
        }

        [Fact]
        public void PdfPostPatchesTheRecipeSavesItAndStartsTheRun()
        {
            // A recipe template with a PDF export, as PUT api/Recipes/{name} deploys it.
            Guid templateId = Guid.Empty;
            XDocument pdfRecipe = XDocument.Parse(PumpRecipe());
            Arguments(pdfRecipe.Root, "ExportCmd").Element("SpecifiedFormatId").SetValue(FormatIds.PdfFileFormat.ToString());
            PublishingHelpers.UpdateOrOverwriteRecipe("pdf-" + Guid.NewGuid(), CadScriptDocument.BuildFromXmlText(pdfRecipe.ToString(), false), ref templateId, connection, false);
            string cad = CopyPump();
            var parameters = new ServiceInputParameters { RecipeId = templateId, CadFileLocation = cad, RunId = Guid.NewGuid(), RunMetaData = "pdf-post" };
            var controller = Controller<PdfController>("Pdf");

            // ProcessService after its check, step by step: read the template, patch import and PDF export, save, run.
            var template = (Recipe)Call(typeof(PublishingHelpers), "GetRecipeById", templateId, connection);
            XDocument recipe = XDocument.Parse(template.Contents);
            Call(typeof(PublishingHelpers), "ModifyImportCommand", recipe.Root, cad);
            Call(typeof(PdfController), "ModifyPdfExportCommand", recipe.Root, parameters);
            Call(typeof(PublishingHelpers), "ModifyConnectorLocations", recipe.Root, parameters.DataConnectorFiles);
            Call(typeof(PublishingHelpers), "ModifyFormatOptions", recipe.Root, parameters.FormatOptions);
            Call(typeof(PublishingHelpers), "ModifyMiscOutputs", recipe.Root, parameters.MiscOutputFileInfos);
            object[] save = { recipe, template, Guid.Empty, connection };
            typeof(PublishingHelpers).GetMethod("CreateAndSaveTemporaryRecipe", Hidden).Invoke(null, save);
            var tempId = (Guid)save[2];
            var run = (Run)Call(typeof(ControllerCommon), "CreateAndSaveRun", parameters.RunId, parameters.RunMetaData, connection, tempId, true, parameters.RunPriority);
            PublishingHelpers.StartAutomationRun(run, connection);
            Uri location = new Uri(controller.Url.Link("DefaultApi", new { controller = "Runs", id = run.Id }));
            Assert.Equal(new Uri(web.Client.BaseAddress, "coreservice/api/Runs/" + parameters.RunId), location);

            // The saved temporary recipe imports the given file and exports the PDF beside it.
            XElement saved = XDocument.Parse(((Recipe)Call(typeof(PublishingHelpers), "GetRecipeById", tempId, connection)).Contents).Root;
            Assert.Equal(cad, (string)Arguments(saved, "ImportCmd").Element("ID"));
            Assert.Equal(Path.Combine(folder, "pump.pdf"), (string)Arguments(saved, "ExportCmd").Element("ID"));

            // The run row, run by CoreWrapper: its log shows the given CAD file read and the PDF export reached.
            JObject finished = Finished(location);
            Assert.Equal(tempId, (Guid)finished["recipeId"]);
            Assert.Equal("pdf-post", (string)finished["runMetaData"]);
            Assert.NotEqual("error", (string)finished["runStatus"]);
            string log = web.Client.GetStringAsync("coreservice/api/Logs/" + run.Id).Result;
            Assert.Contains("Reading pump.cgx", log);
            Assert.Contains("Exporting 'pump.pdf'", log);
        }

        [Fact]
        public void DocumentPropertiesAreWrittenAndReadBack()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "properties.csv");
            var controller = Controller<DocumentPropertiesController>("DocumentProperties");

            // POST: the properties the request lists, as AddOrUpdate makes the command of its temporary recipe.
            var add = new AddOrUpdateDocumentPropertiesCmdArgs("AddOrUpdateDocumentPropertiesCmd") { DocumentFilename = pdf };
            add.AddProperty("Title", "Pump, housing");
            add.AddProperty("Revision", "B");
            Assert.Equal("completed", (string)Finished(ExecuteTempRecipe(controller, add, "properties-post"))["runStatus"]);

            // GET: the document's properties written to the output file.
            var get = new GetDocumentPropertiesCmdArgs("GetDocumentPropertiesCmd") { DocumentFilename = pdf, OutputFilename = csv };
            Assert.Equal("completed", (string)Finished(ExecuteTempRecipe(controller, get, "properties-get"))["runStatus"]);
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("Name,Value", lines[0]);
            Assert.Contains("Title,\"Pump, housing\"", lines);
            Assert.Contains("Revision,B", lines);
        }

        [Fact]
        public void WatermarkIsAddedAndRemoved()
        {
            string pdf = TestPdf.Create(folder);
            var controller = Controller<WatermarkController>("Watermark");

            // POST: the text watermark on the pages of the target range.
            var placement = new PdfAddWatermarkParams { targetRange = new PdfPageRange { startPage = 1, endPage = 2, pageSpec = PdfPageSpec.AllPages } };
            var add = new AddWatermarkCmdArgs("AddWatermarkCmd")
            {
                DocumentFilename = pdf,
                PdfWatermarks = new PdfWatermarkInformation[] { new PdfTextWatermarkInformation(new PdfWatermarkTextParams { srcText = "CONFIDENTIAL", fontSize = 48 }, placement) }
            };
            Assert.Equal("completed", (string)Finished(ExecuteTempRecipe(controller, add, "watermark-post"))["runStatus"]);
            Assert.Contains("(CONFIDENTIAL)Tj", TestPdf.PageText(pdf, 1).Replace(" ", ""));
            Assert.Contains("(CONFIDENTIAL)Tj", TestPdf.PageText(pdf, 2).Replace(" ", ""));

            // DELETE: the watermark goes, the page's own content and comments stay.
            var delete = new DeleteWatermarkCmdArgs("DeleteWatermarkCmd") { DocumentFilename = pdf };
            Assert.Equal("completed", (string)Finished(ExecuteTempRecipe(controller, delete, "watermark-delete"))["runStatus"]);
            Assert.DoesNotContain("CONFIDENTIAL", TestPdf.PageText(pdf, 1));
            Assert.Contains("(Page one)", TestPdf.PageText(pdf, 1).Replace("Tj", ""));
            Assert.Equal(new[] { "Widget", "Widget", "Text" }, TestPdf.AnnotationTypes(pdf, 1));
        }

        [Fact]
        public void FieldsAreWrittenAsCsvByThePdfHelper()
        {
            string pdf = TestPdf.Create(folder);
            string csv = Path.Combine(folder, "fields.csv");
            var controller = Controller<FieldsController>("Fields");

            // ProcessService after its check: a run without a recipe, and the PDF helper started for it.
            var run = (Run)Call(typeof(ControllerCommon), "CreateAndSaveRun", Guid.Empty, "fields-get", connection, Guid.Empty, false, null);
            Assert.NotEqual(Guid.Empty, run.Id);
            Call(typeof(FieldsController), "StartAutomationRun", pdf, run, connection, csv);
            Uri location = new Uri(controller.Url.Link("DefaultApi", new { id = run.Id, controller = "runs" }));

            Assert.Equal("completed", (string)Finished(location)["runStatus"]);
            string text = File.ReadAllText(csv);
            Assert.StartsWith("Name,Value", text);
            Assert.Contains("Name,\"Jane\r\nDoe\"", text);
            Assert.Contains("\"Part, No\",\"A\"\"1\"", text);
        }

        /// <summary>
        /// The controller as Web API makes it for a request to /coreservice/api/{name}: the route of
        /// Global.asax, its route data and its Url.
        /// </summary>
        private T Controller<T>(string name) where T : ApiController, new()
        {
            var configuration = new HttpConfiguration(new HttpRouteCollection("/coreservice"));
            WebApiApplication.Register(configuration);
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(web.Client.BaseAddress, "coreservice/api/" + name));
            request.SetConfiguration(configuration);
            request.SetRouteData(configuration.Routes.GetRouteData(request));
            return new T { Request = request, Configuration = configuration };
        }

        /// <summary>
        /// The controller's own step after its check: the command in a temporary recipe, run, and
        /// 202 with the run's Location.
        /// </summary>
        private Uri ExecuteTempRecipe(ApiController controller, ICadCommandArgs arg, string metadata)
        {
            var response = (HttpResponseMessage)controller.GetType().GetMethod("ExecuteTempRecipe", Hidden)
                .Invoke(controller, new object[] { arg, Guid.Empty, metadata, "normal", connection });
            Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
            Assert.StartsWith(new Uri(web.Client.BaseAddress, "coreservice/api/Runs/").ToString(), response.Headers.Location.ToString());
            return response.Headers.Location;
        }

        /// <summary>
        /// The run at its Location (GET api/Runs/{id} of the server) once it has ended.
        /// </summary>
        private JObject Finished(Uri location)
        {
            for (int i = 0; ; i++)
            {
                HttpResponseMessage response = web.Client.GetAsync(location).Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                JObject run = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                if (!Unfinished.Contains((string)run["runStatus"]) || i == 120)
                {
                    return run;
                }
                Thread.Sleep(500);
            }
        }

        private string CopyPump()
        {
            string cad = Path.Combine(folder, "pump.cgx");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cgx"), cad);
            return cad;
        }

        private static XElement Arguments(XElement recipe, string command)
        {
            return recipe.Descendants("CoreCommand").Single(c => c.Element("CommandName").Value == command).Element("CommandArgsList");
        }

        private static string PumpRecipe()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pump.cax"));
        }

        private static object Call(Type type, string name, params object[] arguments)
        {
            try
            {
                return type.GetMethod(name, Hidden | BindingFlags.Public).Invoke(null, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException is HttpResponseException refusal)
            {
                throw new InvalidOperationException(refusal.Response.Content.ReadAsStringAsync().Result, refusal);
            }
        }

        /// <summary>
        /// The request of HttpContext.Current: one to the /coreservice application laid out in <c>root</c>.
        /// </summary>
        private sealed class ApplicationRequest : SimpleWorkerRequest
        {
            private readonly string root;
            private readonly Uri server;

            public ApplicationRequest(string root, Uri server)
                : base("/coreservice", root, "api", string.Empty, TextWriter.Null)
            {
                this.root = root;
                this.server = server;
            }

            public override string MapPath(string path)
            {
                return Path.Combine(root, path.Substring("/coreservice".Length).TrimStart('/'));
            }

            public override string GetServerName()
            {
                return server.Host;
            }

            public override string GetLocalAddress()
            {
                return server.Host;
            }

            public override int GetLocalPort()
            {
                return server.Port;
            }
        }
    }
}
