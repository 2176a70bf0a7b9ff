/*
 * Returns the servers known to the automation service as an array, after initializing the core and
 * checking that a database connection string is configured. A non-success result code is reported
 * with the code included in the message.
 */
using System.Web.Http;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.WebService;

namespace CoreServiceAPI.Controllers
{
    public class ServersController : ApiController
    {
        [HttpGet]
        public Server[] GetServers()
        {
            ControllerCommon.InitializeCore();
            var dbConnectionString = ControllerCommon.GetDbConnectionString();

            if (string.IsNullOrEmpty(dbConnectionString))
            {
                ControllerCommon.ThrowException("DB Connection string is empty or null.");
            }

            Server[] servers;

            var result = ControllerCommon.GetAutomationService(dbConnectionString).GetServers(out servers);

            if (result != EMessagingFailureCode.SuccessMessage)
            {
                ControllerCommon.ThrowException("An error occurred while getting the server info : " + result);
            }

            return servers;
        }
    }
}
