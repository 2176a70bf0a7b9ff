/*
 * Receives calls from spawned processes over remoting, as a MarshalByRefObject: status messages go
 * to ProcessController, and log messages are written straight to the log under the given run id.
 */
using System;
using System.Linq;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using System.Globalization;

namespace Selmevex.Core.Server.Automation
{
	/// <summary>
	/// Implements the IRemoteMessage interface to receive
	/// messages from the Client.
	/// </summary>
	public class RemoteMessage : MarshalByRefObject, IRemoteMessage
	{
		public void RunMessage(Guid guid, ProcessStatusMessage topic, string message)
		{
			// Exceptions from the controller are logged here instead of being returned to the
			// remote caller.
			try
			{
				ProcessController.Instance.IncomingMessage(guid, topic, message);
			}
			catch (Exception e)
			{
				LoggingDocument.Instance.Log(LoggingLevel.Error, "process communication", string.Format(CultureInfo.InvariantCulture, "Problem in RemoteStatus.RunMessage: {0}", e));
			}
		}

		/// <summary>
		/// Unlike RunMessage, errors here are not caught.
		/// </summary>
		public void LogMessage(Guid runId, LoggingLevel level, string topic, string message)
		{
			LoggingDocument.Instance.Log(level, runId, topic, message);
		}
	}
}
