/*
 * Starts PDF field extraction as a run. It stores a Run with no recipe, then asks the automation
 * service to launch the helper executable in PdfGetField mode, passing the PDF path, the optional
 * CSV output path and the run. The caller gets 202 Accepted and a Location header for the run.
 */
using ControllerCommon = CoreServiceAPI.Controllers.ControllerCommon;
using Run = Selmevex.Core.Component.Automation.Implementation.Documents.Run;
using CAutomationService = Selmevex.Core.Component.WebService.Implementation.Connectors.AutomationService;
using PdfGetFieldArgs = Selmevex.Core.Server.Automation.PdfGetFieldArgs;
using ProcessInputArgs = Selmevex.Core.Server.Automation.ProcessInputArgs;

using EProcessToExecute = Selmevex.Core.Framework.Toolkits.EProcessToExecute;




using System;
using System.Net.Http;
using System.Web.Http;
namespace CoreServiceAPI.Controllers
{
	public class FieldsController : ApiController
	{

		private static void StartAutomationRun(string pdfLocation, Run run, string dbConnectionString
											 , string outCsvLocation)
		{
			string processFilePath = null;
			ProcessInputArgs processInputArgs;

			try
			{
				processFilePath = ControllerCommon.GetProcessPath();
			}
			catch (Exception e)
			{
				// This error includes the whole exception text, whereas a start failure below
				// reports only the message.
				ControllerCommon.ThrowException($"An error occurred while getting the automation process path {e}");
			}

			processInputArgs = new PdfGetFieldArgs
								{
									PdfFileLocation = pdfLocation,
									AutomationProcessPath = processFilePath,
									ProcessToExecute = EProcessToExecute.PdfGetField,
									RunInformation = run,
									CsvLocation = outCsvLocation,
								};

			try
			{
				var service = ControllerCommon.GetAutomationService(dbConnectionString);
				service.StartAutomationProcess(processInputArgs);
			}
			catch (Exception e)
			{
				ControllerCommon.ThrowException($"An error occurred while starting the automation process: {e.Message} ");
			}
		}

		private HttpResponseMessage ProcessService(Guid runId, string runMetaData, string runPriority
													, string pdfLocation, string outCsvLocation)
		{
			var dbConnectionString = ControllerCommon.GetDbConnectionString();
			if (string.IsNullOrEmpty(dbConnectionString))
				ControllerCommon.ThrowException("DB Connection string is empty or null.");

			ControllerCommon.CheckLicense(dbConnectionString);
			ControllerCommon.InitializeCore();

			// With Guid.Empty as recipe and deleteRecipe false, this run is not tied to any saved
			// recipe.
			var run = ControllerCommon.CreateAndSaveRun(runId, runMetaData, dbConnectionString, Guid.Empty, false, runPriority);

			// start the run
			StartAutomationRun(pdfLocation, run, dbConnectionString, outCsvLocation);

			// return rest message with url to read this run
			var requestMessage = Request.CreateResponse(System.Net.HttpStatusCode.Accepted);
			// Route values match the other controllers except for the lower-case "runs"; Web API
			// matches controller names without regard to case.
			var uri = Url.Link("DefaultApi", new { id = run.Id, controller = "runs" });
			requestMessage.Headers.Location = new Uri(uri);

			return requestMessage;
		}

		[HttpGet]
		public HttpResponseMessage GetFields(string pdfLocation, string csvLocation = null, Guid? runId = null
										   , string runMetaData = null, string runPriority = null)
		{
			// A missing runId becomes Guid.Empty, which CreateAndSaveRun replaces with a new id.
			return ProcessService(runId ?? Guid.Empty, runMetaData, runPriority, pdfLocation, csvLocation);
		}
	}
}
