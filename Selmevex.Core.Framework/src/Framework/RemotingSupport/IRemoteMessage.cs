using System;
using Selmevex.Core.Framework.Logging;

namespace Selmevex.Core.Framework.RemotingSupport
{
    /// <summary>
    /// The daemon's message sink that helper processes reach over remoting
    /// (ipc://SelmevexCoreDaemon/ProcessMessage.rem).
    /// </summary>
    public interface IRemoteMessage
    {
        /// <summary>
        /// Passes the status of the process with this id to the daemon.
        /// </summary>
        void RunMessage(Guid guid, ProcessStatusMessage topic, string message);

        /// <summary>
        /// Adds an entry to the log of the run.
        /// </summary>
        void LogMessage(Guid runId, LoggingLevel level, string topic, string message);
    }
}
