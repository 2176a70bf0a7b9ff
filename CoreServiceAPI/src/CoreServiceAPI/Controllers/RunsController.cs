/*
 * Exposes automation runs over HTTP: a list filtered by metadata and status, the most recent runs,
 * a single run by id, and termination of a run. Each action initializes the core, reads the
 * database connection string and calls the automation service. The service returns data through
 * out parameters and reports success as an EMessagingFailureCode, and any other code is passed to
 * ControllerCommon.ThrowException with the code in the message.
 */
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.WebService;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http;

namespace CoreServiceAPI.Controllers
{
    public class RunsController : ApiController
    {
        [HttpGet]
        public Run[] GetRuns(string runMetaData, string runStatus = null)
        {
            ControllerCommon.InitializeCore();
            var dbConnectionString = ControllerCommon.GetDbConnectionString();

            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException("DB Connection string is empty or null.");
            }

            Run[] runs;
            // runStatus is optional and reaches the service as null when omitted; runMetaData is
            // passed through unchanged.
            var result = ControllerCommon.GetAutomationService(dbConnectionString).GetRuns(runMetaData, runStatus, out runs);

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException("An error occurred while getting the run : " + result);
            }
            return runs;
        }

        [HttpGet]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public Run[] GetLatestRuns(int numberOfRuns)
        {
            // Zero passes this check; only a negative count is rejected, before any core or
            // service work.
            if (numberOfRuns < 0)
            {
                ControllerCommon.ThrowException("The numberOfRuns parameter must be a positive integer value.");
            }

            try
            {
                Run[] runs;

                ControllerCommon.InitializeCore();
                var dbConnectionString = ControllerCommon.GetDbConnectionString();

                if (string.IsNullOrEmpty(dbConnectionString))
                {
                    ControllerCommon.ThrowException("DB Connection string is empty or null.");
                }

                var result = ControllerCommon.GetAutomationService(dbConnectionString).GetLatestRuns(numberOfRuns, out runs);

                if (result != EMessagingFailureCode.SuccessMessage)
                {
                    ControllerCommon.ThrowException("An error occurred while getting the runs: " + result);
                }

                return runs;
            }
            catch (Exception e)
            {
                // Any exception from the try block is reported again with its message and stack
                // trace appended.
                ControllerCommon.ThrowException("An error occurred while getting the runs: " + e.Message + " " + e.StackTrace);
                throw;
            }
        }

        [HttpGet]
        public Run GetRun(Guid id)
        {
            ControllerCommon.InitializeCore();
            var dbConnectionString = ControllerCommon.GetDbConnectionString();

            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException("DB Connection string is empty or null.");
            }

            Run run;

            // Success is judged by the returned code alone, and the run is returned as the service
            // filled it.
            var result = ControllerCommon.GetAutomationService(dbConnectionString).GetRunById(id, out run);

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException("An error occurred while getting the run : " + result);
            }
            return run;
        }

        /// <summary>
        /// Termination is requested with HTTP PUT, and the run is identified by its id.
        /// </summary>
        [HttpPut]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
          Justification = "Reviewed. Suppression is OK here.")]
        public void KillRun(Guid id)
        {
            ControllerCommon.InitializeCore();
            var dbConnectionString = ControllerCommon.GetDbConnectionString();

            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException("DB Connection string is empty or null.");
            }

            EMessagingFailureCode result = EMessagingFailureCode.SuccessMessage;
            try
            {
                // An exception from the service and a non-success result code are reported
                // separately, with different message text.
                result = ControllerCommon.GetAutomationService(dbConnectionString).KillRun(id);
            }
            catch (Exception e)
            {
                ControllerCommon.ThrowException("An error occurred when terminating the automation run: " +
                  e.Message + " ");
            }

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException(
                  "An error occurred when terminating the automation run : " + result);
            }
        }
    }
}
