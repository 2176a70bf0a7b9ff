/*
 * Shared helpers that the controllers here call to prepare a request and queue work. They read the
 * CoreDBConnection string from web.config, check the license once per process, point the core
 * library at the site's bin folder, and create a Run row through the automation service. Failures
 * surface as an HttpResponseException with a 500 status and the message as its body, so callers
 * stop at the throw. Controllers call GetDbConnectionString, then CheckLicense, then
 * InitializeCore, before CreateAndSaveRun.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Configuration;
using System.Web.Http;

using Selmevex.Core.Framework.Factory;

using CUtility = Selmevex.Core.Framework.Utility.CoreFileUtility;

using CAutomationService = Selmevex.Core.Component.WebService.Implementation.Connectors.AutomationService;
using Run = Selmevex.Core.Component.Automation.Implementation.Documents.Run;

namespace CoreServiceAPI.Controllers
{
	public class ControllerCommon
	{
		/// <summary>
		/// Lock used only by InitializeCore, so that two requests never set the root path at the
		/// same time.
		/// </summary>
		private static readonly object Sync = new object();
		/// <summary>
		/// Set once a license check succeeds; after that, CheckLicense returns at once for the life
		/// of the process.
		/// </summary>
		private static bool IsLicensed;

		internal static void InitializeCore()
		{
			// A site at C:\inetpub\app\ gives C:\inetpub\app\bin\, with a trailing backslash, and
			// that string is compared with the current root path.
			var newRootPath = Path.Combine(HttpContext.Current.Server.MapPath("~/"), "bin") + "\\";

			if (CUtility.GetRootPath() != newRootPath)
			{
				lock (Sync)
				{
					// Checked again under the lock so only one request resets the path; the
					// factory instance is cleared only after the new path is set.
					if (CUtility.GetRootPath() != newRootPath)
					{
						CUtility.SetRootPath(newRootPath);

						CoreToolkitFactory.ClearInstance();
					}
				}
			}
		}

		internal static void CheckLicense(string dbConnectionString)
		{
			if (IsLicensed)
			{
				// already checked license
				return;
			}

			try
			{
				var service = GetAutomationService(dbConnectionString);
				// Any exception from creating or calling the service is reported as the daemon not
				// running. A false result falls through to the license error below.
				IsLicensed = service.CheckLicense();
			}
			catch
			{
				ThrowException("License check failed since CoreDaemon windows service is not running");
			}

			if (!IsLicensed)
			{
				ThrowException("Required license to run Web Service could not be obtained");
			}
		}

		internal static CAutomationService GetAutomationService(string dbConnectionString)
		{ 
			return new CAutomationService(dbConnectionString);
		}

		internal static string GetAutomationWebServiceUrl()
		{
			var request = HttpContext.Current.Request;
			var scheme = request.IsSecureConnection ? "https" : "http";
			var authority = request.Url.Authority;

			return $"{scheme}://{authority}/Automation/AutomationServiceInterface.asmx";
		}

		private static string GetRunPriority(string runPriority)
		{
			// Null or empty gives an empty string. Matching ignores case, so "HIGH" gives "high",
			// while any other word such as "urgent" also gives empty.
			if (string.IsNullOrEmpty(runPriority))
			{
				return string.Empty;
			}

			switch (runPriority.ToLower())
			{
				case "high":
					return "high";
				case "normal":
					return "normal";
				case "low":
					return "low";
				default:
					return string.Empty;
			}
		}

		internal static Run CreateAndSaveRun(Guid runId, string runMetaData, string dbConnectionString, Guid recipeId, bool deleteRecipe, string runPriority)
		{
			// An empty Guid means the caller gave no run id, so a new one is made.
			if (runId == default(Guid))
			{
				runId = Guid.NewGuid();   // this is the run's id
			}

			var run = new Run()
			{
				Id = runId,
				RunMetaData = runMetaData ?? string.Empty,
				RunStatus = "accepted",
				ServerName = GetAutomationWebServiceUrl(),
				DeleteAutomationFileAfterRun = deleteRecipe,
				DeleteCadFileAfterRun = false,
				RecipeId = recipeId,
				RecipeName = string.Empty,
				RunPriority = GetRunPriority(runPriority)
			};

			// Queued, start and finish times all start as the same moment.
			var now = DateTime.Now;
			run.RunQueuedTime = now;
			run.RunStart = now;
			run.RunFinish = now;

			var service = GetAutomationService(dbConnectionString);
			// SaveRun takes the run by ref, so the object returned is whatever the service leaves
			// in run.
			var errorCode = service.SaveRun(ref run);
			if (errorCode != EMessagingFailureCode.NoError)
			{
				ThrowException($"An error occurred while saving the run : {errorCode}");
			}

			return run;
		}

		internal static string GetErrorMessage(string errorMessage, EMessagingFailureCode errorCode)
		{
			return $"{errorMessage}. Error Code: <{errorCode}>";
		}

		internal static string GetDbConnectionString()
		{
			// Any failure, such as a missing CoreDBConnection entry, yields null; callers treat
			// null and empty alike as an error.
			try
			{
				var webConfig = WebConfigurationManager.OpenWebConfiguration("~/");
				var connect = webConfig.ConnectionStrings.ConnectionStrings["CoreDBConnection"].ConnectionString;
				return connect;
			}
			catch
			{
				return null;
			}
		}

		internal static void ThrowException(string message)
		{
			throw CreateException(message);
		}

		internal static HttpResponseException CreateException(string message)
		{
			var httpResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError)
			{
				Content = new StringContent(message)
			};
			return new HttpResponseException(httpResponse);
		}

		internal static string GetProcessPath()
		{
			return Path.Combine(HttpContext.Current.Server.MapPath("~/"), "bin", "CoreServiceHelper.exe");
		}
	}
}
