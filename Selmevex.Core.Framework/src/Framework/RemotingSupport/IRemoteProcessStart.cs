using System;
using Selmevex.Core.Framework.Toolkits;

namespace Selmevex.Core.Framework.RemotingSupport
{
    /// <summary>
    /// The daemon's entry point that the web services reach over remoting
    /// (ipc://SelmevexCoreDaemon/CoreMessage).
    /// </summary>
    public interface IRemoteProcessStart
    {
        /// <summary>
        /// Starts the helper program the arguments name, or queues it until a run slot is free.
        /// </summary>
        void StartProcess(IToolInputArgs processArgs);

        /// <summary>
        /// Stops the run's process (or drops it from the queue); false when the daemon has none.
        /// </summary>
        bool KillProcess(Guid runId);

        /// <summary>
        /// Whether the automation server is licensed.
        /// </summary>
        bool IsLicensed();
    }
}
