/*
 * Returns the stored log entries for one run id, read through the automation service; a run with
 * no entries yields a 500 response rather than an empty array.
 */
using System;
using System.Web.Http;

using _ControllerCommon = CoreServiceAPI.Controllers.ControllerCommon;
using EProcessToExecute = Selmevex.Core.Framework.Toolkits.EProcessToExecute;

using LogEntry = Selmevex.Core.Framework.Logging.Documents.LogEntry;

namespace CoreServiceAPI.Controllers
{
	public class LogsController : ApiController
	{
		[HttpGet]
		public LogEntry[] GetRunLogs(Guid id)
		{
			// The core root path is set before the connection string is read.
			_ControllerCommon.InitializeCore();

			var dbConnectionString = _ControllerCommon.GetDbConnectionString();

			if (string.IsNullOrEmpty(dbConnectionString))
				_ControllerCommon.ThrowException("DB Connection string is empty or null.");

			var logEntries = _ControllerCommon.GetAutomationService(dbConnectionString).GetLogByRunId(id);
			if (logEntries.Length == 0)
			{
				_ControllerCommon.ThrowException("No logs associated with run exists.");
			}

			return logEntries;
		}
	}
}
