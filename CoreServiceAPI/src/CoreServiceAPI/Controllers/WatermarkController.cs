/*
 * Queues watermark jobs on a PDF through HTTP POST (add) and DELETE (remove) actions. Each action
 * calls CommonInit, which checks the database connection string and the license and initializes
 * the core. It then wraps one command argument in a script, saves that script as a temporary
 * recipe, and creates and starts a run for it. The caller gets 202 Accepted with a Location header
 * pointing at that run under the Runs controller.
 */
using Selmevex.Core.Framework.CommandSets;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Documents.Script;
using Selmevex.Core.Framework.Documents.Script.CommandArgs;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CoreServiceAPI.Controllers
{
    public class WatermarkController : ApiController
    {

        /// <summary>
        /// Must run before any recipe or run is created. It throws through ControllerCommon when
        /// the connection string is null or empty, and otherwise returns that string for the
        /// database calls that follow.
        /// </summary>
        private static string CommonInit()
        {
            string dbConnectionString = ControllerCommon.GetDbConnectionString();
            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage("DB Connection string is empty or null", EMessagingFailureCode.INSUFFICIENT_CONTENT));
            }

            //Check License
            ControllerCommon.CheckLicense(dbConnectionString);

            //Initialize Core
            ControllerCommon.InitializeCore();
            // Sets a flag on a static singleton, so it turns off settings persistence for the
            // whole process, not just this request.
            CoreApplicationSettingsPersistenceSettingSingleton.Instance.IsPersistenceEnabled = false;
            return dbConnectionString;
        }

        private HttpResponseMessage ExecuteTempRecipe(ICadCommandArgs arg, Guid runId, string runMetadata, string runPriority, string dbConnectionString)
        {
            ICadScriptDocument script = new CadScriptDocument();
            script.AddCommandArg(arg);
            // recipeId starts as Guid.Empty and is filled in through the ref parameter. The name
            // gets a fresh GUID suffix so each request saves its own temporary recipe.
            Guid recipeId = Guid.Empty;
            string recipeName = "Watermark_" + Guid.NewGuid().ToString();
            PublishingHelpers.UpdateOrOverwriteRecipe(recipeName, script, ref recipeId, dbConnectionString, isTemporaryRecipe: true);
            var run = ControllerCommon.CreateAndSaveRun(runId, runMetadata, dbConnectionString, recipeId, true, runPriority);
            PublishingHelpers.StartAutomationRun(run, dbConnectionString);
            var response = Request.CreateResponse(HttpStatusCode.Accepted);
            // The Location URI is built from the DefaultApi route with controller "Runs" and id
            // run.Id, so it points at the run resource just created.
            string uri = Url.Link("DefaultApi", new { id = run.Id, controller = "Runs" });
            response.Headers.Location = new Uri(uri);
            return response;
        }

        [HttpPost]
        public HttpResponseMessage AddWaterMark(PDFWaterMarkParameters pdfWaterMarkParameters)
        {
            PdfAddWatermarkParams addWatermarkParams = pdfWaterMarkParameters.PdfAddWatermarkParams;
            // A missing targetRange is replaced with a new PdfPageRange, which must still pass the
            // three checks below on startPage, endPage and pageSpec.
            if (addWatermarkParams.targetRange == null)
            {
                addWatermarkParams.targetRange = new PdfPageRange();               
            }
            if (!addWatermarkParams.targetRange.startPage.HasValue)
            {
                throw new Exception("targetRange startPage must be specified.");
            }

            if (!addWatermarkParams.targetRange.endPage.HasValue)
            {
                throw new Exception("targetRange endPage must be specified.");
            }

            if (!addWatermarkParams.targetRange.pageSpec.HasValue)
            {
                throw new Exception("targetRange pageSpec must be specified.");
            }

            // Input is validated before CommonInit, so a bad request is rejected before any
            // license check or database work.
            var dbConnectionString = CommonInit();

            var cmdArg = new AddWatermarkCmdArgs("AddWatermarkCmd")
            {
                DocumentFilename = pdfWaterMarkParameters.PdfFileLocation,
                PdfWatermarks = new PdfWatermarkInformation[1] { new PdfTextWatermarkInformation(pdfWaterMarkParameters.PdfWatermarkTextParams, addWatermarkParams) }
            };
            return ExecuteTempRecipe(cmdArg, pdfWaterMarkParameters.RunId, pdfWaterMarkParameters.RunMetaData, pdfWaterMarkParameters.RunPriority, dbConnectionString);
        }

        [HttpDelete]
        public HttpResponseMessage DeleteWatermark(string pdfLocation, Guid? runId = null, string runMetaData = null, string runPriority = null)
        {

            var dbConnectionString = CommonInit();

            var cmdArg = new DeleteWatermarkCmdArgs("DeleteWatermarkCmd")
            {
                DocumentFilename = pdfLocation
            };
            // A missing runId is passed on as Guid.Empty.
            return ExecuteTempRecipe(cmdArg, runId ?? Guid.Empty, runMetaData, runPriority, dbConnectionString);
        }
    }

    
}
