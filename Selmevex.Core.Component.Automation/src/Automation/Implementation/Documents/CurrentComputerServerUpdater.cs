/*
 * Keeps this machine's row in the servers table fresh from a dedicated thread that the constructor
 * starts. The thread saves a Server built from the machine name through CoreServerFormat, then
 * waits two hours on the shutdown event and repeats until Stop signals it. IsRunningHandle is set
 * after the first successful save and ExitedHandle once the loop ends, so callers wait on
 * ExitedHandle after Stop.
 */
using System;
using System.Threading;
using System.Data.SqlClient;

using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;

namespace Selmevex.Core.Component.Automation.Implementation.Documents
{
    public class CurrentComputerServerUpdater
    {
        private readonly Server mCurrentServer;
        private readonly ManualResetEvent mShutDownHandle = new ManualResetEvent(false);
        private readonly ManualResetEvent mThreadExitedHandle = new ManualResetEvent(false);
        private readonly ManualResetEvent mThreadRunningHandle = new ManualResetEvent(false);

        public CurrentComputerServerUpdater()
        {
            mCurrentServer = new Server() {HostName = Environment.MachineName};
            // This is a foreground thread, so the process cannot end until Stop is called and the
            // current save or wait returns.
            new Thread(Run).Start();
        }

        public void Stop()
        {
            mShutDownHandle.Set();
        }

        private void Run()
        {
            var durationBetweenUpdates = TimeSpan.FromHours(2);
            // Run this at least once before checking for shutdown
            do
            {
                try
                {
                    // Update health
                    var server = new Formats.CoreServerFormat();
                    server.SaveDocument(mCurrentServer, new CoreDatabaseConnector(), null);
                    mThreadRunningHandle.Set();
                }
                catch (Exception ex)
                {
                    LoggingDocument.Instance.Log(LoggingLevel.Info, "error",
                        "Error during updating health of current server " + ex.Message);
                }

            } while (! mShutDownHandle.WaitOne(durationBetweenUpdates));
            mThreadExitedHandle.Set();
        }

        public WaitHandle ExitedHandle
        {
            get { return mThreadExitedHandle; }
        }

        public WaitHandle IsRunningHandle
        {
            get { return mThreadRunningHandle; }
        }
    }
}
