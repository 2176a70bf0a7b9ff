/*
 * Reads and writes document properties as asynchronous runs. Each request becomes a single
 * command, which is saved as a throwaway recipe. A run pointing at that recipe is then stored and
 * started, and the client gets 202 Accepted with a Location header for the run under the Runs
 * controller. Both endpoints share the same setup and the same submit path.
 */
using ControllerCommon = CoreServiceAPI.Controllers.ControllerCommon;
using Run = Selmevex.Core.Component.Automation.Implementation.Documents.Run;
using PublishingHelpers = CoreServiceAPI.Controllers.PublishingHelpers;

using AddOrUpdateDocumentPropertiesCmdArgs = Selmevex.Core.Framework.Documents.Script.CommandArgs.AddOrUpdateDocumentPropertiesCmdArgs;
using GetDocumentPropertiesCmdArgs = Selmevex.Core.Framework.Documents.Script.CommandArgs.GetDocumentPropertiesCmdArgs;

using ICadCommandArgs = Selmevex.Core.Framework.CommandSets.ICadCommandArgs;

using AddOrUpdateDocumentPropertiesServiceInputParameters = Selmevex.Core.Framework.WebService.AddOrUpdateDocumentPropertiesServiceInputParameters;

using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;


using CoreApplicationSettingsPersistenceSetting = Selmevex.Core.Framework.Preferences.CoreApplicationSettingsPersistenceSettingSingleton;


using ICadScript = Selmevex.Core.Framework.Documents.Script.ICadScriptDocument;
using CadScript = Selmevex.Core.Framework.Documents.Script.CadScriptDocument;

namespace CoreServiceAPI.Controllers
{
	public class DocumentPropertiesController : ApiController
	{
		/// <summary>
		/// Order matters: the connection string is needed for the license check, and the core root
		/// path is set before any script is built. Settings persistence is then turned off for the
		/// process.
		/// </summary>
		private static string CommonInit()
		{
			var connectionString = ControllerCommon.GetDbConnectionString();
			if (string.IsNullOrEmpty(connectionString))
			{
				ControllerCommon.ThrowException(ControllerCommon.GetErrorMessage("DB Connection string is empty or null", EMessagingFailureCode.InputParameterNotSet));
			}

			ControllerCommon.CheckLicense(connectionString);
			ControllerCommon.InitializeCore();

			CoreApplicationSettingsPersistenceSetting.Instance.IsPersistenceEnabled = false;

			return connectionString;
		}

		private HttpResponseMessage ExecuteTempRecipe(ICadCommandArgs arg, Guid runId, string runMetadata, string runPriority, string dbConnectionString)
		{
			ICadScript script = new CadScript();
			script.AddCommandArg(arg);

			// A fresh Guid in the name keeps concurrent requests from saving under the same recipe
			// name.
			var rand = Guid.NewGuid();
			var recipeName = $"DocumentProperties_{rand}";
			// Starts empty and is filled through ref by UpdateOrOverwriteRecipe; the run records
			// that id.
			var recipeId = Guid.Empty;

			PublishingHelpers.UpdateOrOverwriteRecipe(recipeName, script, ref recipeId, dbConnectionString, true);
			// deleteRecipe is true, so the run is marked to delete its automation file afterwards.
			var run = ControllerCommon.CreateAndSaveRun(runId, runMetadata, dbConnectionString, recipeId, true, runPriority);
			PublishingHelpers.StartAutomationRun(run, dbConnectionString);

			var requestMessage = Request.CreateResponse(HttpStatusCode.Accepted);
			// The Location points at the Runs controller through the DefaultApi route, with the
			// run id as id.
			var uri = Url.Link("DefaultApi", new { id = run.Id, controller = "Runs" });
			requestMessage.Headers.Location = new Uri(uri);

			return requestMessage;
		}

		// POST api/DocumentProperties
		[HttpPost]
		public HttpResponseMessage AddOrUpdate(AddOrUpdateDocumentPropertiesServiceInputParameters serviceParameters)
		{
			var dbConnectionString = CommonInit();
			var arg = new AddOrUpdateDocumentPropertiesCmdArgs("AddOrUpdateDocumentPropertiesCmd")
				{
					DocumentFilename = serviceParameters.DocumentFilename
				};
			// A null property list adds nothing; the command is still submitted with just the file
			// name.
			if (serviceParameters.Properties != null)
			{
				foreach (var property in serviceParameters.Properties)
				{
					arg.AddProperty(property.Name, property.Value);
				}
			}

			var response = ExecuteTempRecipe(arg, serviceParameters.RunId, serviceParameters.RunMetaData,
											 serviceParameters.RunPriority, dbConnectionString);

			return response;
		}

		[HttpGet]
		public HttpResponseMessage GetProperties(Guid runId, string runMetaData, string runPriority, string documentFilename, string outputFilename)
		{
			var dbConnectionString = CommonInit();
			var arg = new GetDocumentPropertiesCmdArgs("GetDocumentPropertiesCmd")
				{
					DocumentFilename = documentFilename,
					OutputFilename = outputFilename,
				};
			// The output file name goes into the command; the response carries only the run
			// location, not the properties.
			var response = ExecuteTempRecipe(arg, runId, runMetaData, runPriority, dbConnectionString);

			return response;
		}
	}
}
