/*
 * REST endpoints for stored recipes: list them, read one's XML or its adjustable settings, deploy
 * or delete one by name, and run one. A run loads the recipe by name and parses it into a script.
 * It then applies any find-and-replace settings and component ids to the exports, saves the edited
 * script, and stores and starts a run. It answers 202 Accepted with the run's location. Every
 * endpoint except RunRecipe gets its connection string, license check and core root path from
 * CommonSetup; RunRecipe repeats those steps inline.
 */
using AppPreferencesSingleton = Selmevex.Core.Framework.Preferences.CoreApplicationSettingsPersistenceSettingSingleton;
using ControllerCommon = CoreServiceAPI.Controllers.ControllerCommon;
using ICadScript = Selmevex.Core.Framework.Documents.Script.ICadScriptDocument;
using CadScript = Selmevex.Core.Framework.Documents.Script.CadScriptDocument;
using IImportExportCmdArgs = Selmevex.Core.Framework.CommandSets.IImportExportCmdArgs;
using ExportCmdArgs = Selmevex.Core.Framework.Documents.Script.CommandArgs.ExportCmdArgs;
using CUtility = Selmevex.Core.Framework.Utility.CoreFileUtility;
using FormatId = Selmevex.Core.Framework.Formats.FormatId;
using Recipe = Selmevex.Core.Component.Automation.Implementation.Documents.Recipe;
using Run = Selmevex.Core.Component.Automation.Implementation.Documents.Run;

using RecipeSetting = Selmevex.Core.Framework.WebService.RecipeSetting;
using RecipeMetadata = Selmevex.Core.Framework.WebService.RecipeMetadata;
using RecipeTransmission = Selmevex.Core.Framework.WebService.RecipeTransmission;
using RunRecipeServiceInputParameters = Selmevex.Core.Framework.WebService.RunRecipeServiceInputParameters;

using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.WebService;

namespace CoreServiceAPI.Controllers
{
	public class RecipesController : ApiController
	{
		#region Public interface

		// POST api/Recipes
		[HttpPost]
		public HttpResponseMessage RunRecipe(RunRecipeServiceInputParameters serviceParameters)
		{
			// Settings persistence is turned off before any core work, as in CommonSetup.
			AppPreferencesSingleton.Instance.IsPersistenceEnabled = false;

			var recipeName = serviceParameters.RecipeName;
			var recipeSettings = serviceParameters.RecipeUpdates;

			var dbConnectionString = ControllerCommon.GetDbConnectionString();

			if (string.IsNullOrEmpty(dbConnectionString))
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("DB Connection string is empty or null", EMessagingFailureCode.InputParameterNotSet));
			}

			ControllerCommon.CheckLicense(dbConnectionString);

			ControllerCommon.InitializeCore();

			// The name is checked only after the license check and setup, so an unlicensed server
			// reports the license error first.
			if (string.IsNullOrEmpty(recipeName))
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Specified recipe name is empty or null", EMessagingFailureCode.InputParameterNotSet));
			}

			//get recipe

			var recipe = PublishingHelpers.GetRecipeByName(recipeName, dbConnectionString);

			//build CadScript from recipe

			ICadScript cadScript;
			try
			{
				// A parse failure becomes a 500 whose body includes the stack trace.
				cadScript = CadScript.BuildFromXmlText(recipe.Contents, false);
			}
			catch (Exception e)
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Error when reading recipe:  " + e.Message + " " + e.StackTrace
													 , EMessagingFailureCode.InputParameterNotSet));
			}

			//modify recipe

			if (recipeSettings != null)
			{
				var visitor = new FindAndReplaceRecipeVisitor();
				foreach (var recipeSetting in recipeSettings)
				{
					// Zero or empty values act as wildcards: ActionId 0 and SequenceNumber 0
					// become -1, and an empty FormatId becomes FormatId.WildcardId. An empty
					// SettingName or SettingValue becomes null, while ReplacementValue is passed
					// as given.
					visitor.AddFindAndReplaceItem(recipeSetting.ActionId == 0 ? -1 : recipeSetting.ActionId
												, RecipeUpdateSetting.GetActionType(recipeSetting.ActionType)
												, String.IsNullOrEmpty(recipeSetting.FormatId) ? FormatId.WildcardId : new FormatId(recipeSetting.FormatId)
												, recipeSetting.SequenceNumber == 0 ? -1 : recipeSetting.SequenceNumber
												, recipeSetting.SettingName == "" ? null : recipeSetting.SettingName
												, recipeSetting.SettingValue == "" ? null : recipeSetting.SettingValue
												, recipeSetting.ReplacementValue);
				}
				try
				{
					cadScript.AcceptVisitor(visitor);
				}
				catch (Exception e)
				{
					throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Unable to make recipe replacements:  " + e.Message + " " + e.StackTrace
						, EMessagingFailureCode.InputParameterNotSet));
				}
				// If settings were given but none matched, the run is refused; an empty list skips
				// this check.
				if (visitor.NumberOfReplacementsMade == 0 && recipeSettings.Count > 0)
				{
					throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Recipe replacements were specified but were not found in the recipe"
						, EMessagingFailureCode.InputFileNotFound));
				}

			}

			// Both ContentId and ComponentId are needed; with only one, the exports are left
			// unchanged.
			if (!string.IsNullOrEmpty(serviceParameters.ContentId) && !string.IsNullOrEmpty(serviceParameters.ComponentId))
			{
				var allExports = cadScript.Exports;
				foreach (IImportExportCmdArgs exportArgs in allExports)
				{
					(exportArgs as ExportCmdArgs).setupComponentIdExport(serviceParameters.ContentId, serviceParameters.ComponentId);
				}
			}


			// Update recipe in DB
			var recipeId = Guid.Empty;
			// The edited script is saved under the recipe's own name, with recipeId starting
			// empty. The id set through ref is the one the run points at.
			PublishingHelpers.UpdateOrOverwriteRecipe(recipe.Name, cadScript, ref recipeId, dbConnectionString, true);


			//execute recipe

			//save run in DB
			//if runId is empty, controller will come up with id's for both the run and recipe
			var createdRun = ControllerCommon.CreateAndSaveRun(serviceParameters.RunId, serviceParameters.RunMetaData, dbConnectionString, recipeId, true, serviceParameters.RunPriority);

			//start the run
			PublishingHelpers.StartAutomationRun(createdRun, dbConnectionString);

			//return rest message with url to get this run
			var requestMessage = Request.CreateResponse(HttpStatusCode.Accepted);
			var uri = Url.Link("DefaultApi", new { id = createdRun.Id, controller = "Runs" });
			// A null link raises InvalidOperationException instead of the 500
			// HttpResponseException used elsewhere.
			requestMessage.Headers.Location = new Uri(uri ?? throw new InvalidOperationException("Null uri"));

			return requestMessage;
		}

		// GET api/Recipes
		[HttpGet]
		public RecipeSetting[] GetRecipeInfo(string recipeName)
		{
			// Shares setup and the name check with GetRecipe through GetRawRecipeTemplate.
			var recipe = GetRawRecipeTemplate(recipeName);

			//build CadScript from recipe

			ICadScript cadScript;
			try
			{
				cadScript = CadScript.BuildFromXmlText(recipe.Contents, false);
			}
			catch (Exception e)
			{
				throw ControllerCommon.CreateException("Error when reading recipe:  " + e.Message + " " + e.StackTrace);
			}

			var recipeInfoVisitor = new GetRecipeSettingsVisitor();
			RecipeSetting[] availableSettings;
			// Visiting and transforming share one try, so a failure in either gives the same error
			// message.
			try
			{
				cadScript.AcceptVisitor(recipeInfoVisitor);
				availableSettings = recipeInfoVisitor.TransformAvailableSettingsToRecipeSettings();
			}
			catch (Exception e)
			{
				throw ControllerCommon.CreateException("Error when visiting recipe:  " + e.Message + " " + e.StackTrace);
			}

			return availableSettings;
		}

		/// <summary>
		/// In GetRecipe, the route id is passed here as the recipe name.
		/// </summary>
		private static Recipe GetRawRecipeTemplate(string recipeName)
		{
			var dbConnectionString = CommonSetup();

			if (string.IsNullOrEmpty(recipeName))
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Specified recipe name is empty or null", EMessagingFailureCode.InputParameterNotSet));
			}

			var recipe = PublishingHelpers.GetRecipeByName(recipeName, dbConnectionString);
			return recipe;
		}

		/// <summary>
		/// Same order as in RunRecipe: persistence off, connection string, license check, core root
		/// path. It returns the connection string.
		/// </summary>
		private static string CommonSetup()
		{
			AppPreferencesSingleton.Instance.IsPersistenceEnabled = false;
			var dbConnectionString = ControllerCommon.GetDbConnectionString();
			if (string.IsNullOrEmpty(dbConnectionString))
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("DB Connection string is empty or null", EMessagingFailureCode.InputParameterNotSet));
			}

			ControllerCommon.CheckLicense(dbConnectionString);

			ControllerCommon.InitializeCore();

			return dbConnectionString;
		}

		// GET api/Recipes
		[HttpGet]
		public RecipeMetadata[] GetRecipeList()
		{
			var dbConnectionString = CommonSetup();

			// Returns the metadata list from PublishingHelpers.GetRecipes without filtering.
			var recipeInfos = PublishingHelpers.GetRecipes(dbConnectionString);
			return recipeInfos;
		}

		[HttpGet]
		public RecipeTransmission GetRecipe(string id)
		{
			// Only the raw XML contents are returned, with no id or metadata.
			var recipe = GetRawRecipeTemplate(id);

			var recipeResponse = new RecipeTransmission()
			{
				Contents = recipe.Contents
			};

			return recipeResponse;
		}

		[HttpPut]
		public HttpResponseMessage DeployRecipe(string id, [FromBody]RecipeTransmission serializedRecipeTransmission)
		{
			var dbConnectionString = CommonSetup();

			ICadScript script;
			// The route id is the recipe name. The lookup runs before parsing, and its result is
			// passed by ref to UpdateOrOverwriteRecipe.
			var recipeId = PublishingHelpers.GetRecipeId(dbConnectionString, id);
			try
			{
				script = CadScript.BuildFromXmlText(serializedRecipeTransmission.Contents, false);
			}
			catch (Exception e)
			{
				throw ControllerCommon.CreateException(ControllerCommon.GetErrorMessage("Error when constructing recipe for deployment:  " + e.Message
					, EMessagingFailureCode.InputParameterNotSet));
			}
			// The last argument is false here, whereas the run endpoints pass true.
			PublishingHelpers.UpdateOrOverwriteRecipe(id, script, ref recipeId, dbConnectionString, false);

			return new HttpResponseMessage(HttpStatusCode.OK);
		}

		[HttpDelete]
		public HttpResponseMessage DeleteRecipe(string id)
		{
			var dbConnectionString = CommonSetup();

			var recipeId = PublishingHelpers.GetRecipeId(dbConnectionString, id);
			// An unknown name gives Guid.Empty from the lookup, which answers 404 rather than an
			// error.
			if (recipeId == Guid.Empty)
			{
				return  new HttpResponseMessage(HttpStatusCode.NotFound);
			}

			PublishingHelpers.DeleteRecipe(dbConnectionString, recipeId);

			return new HttpResponseMessage(HttpStatusCode.OK);
		}
		#endregion
	}
}
