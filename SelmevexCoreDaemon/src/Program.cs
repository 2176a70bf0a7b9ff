/*
 * Starts the automation daemon. It reads the CoreDBConnection connection string, exiting with 1 if
 * it is missing or empty, and hands it to the connection manager and the logging document. It then
 * opens one IPC server channel and publishes ProcessStarter and RemoteMessage on it as singletons.
 * Finally it creates a CurrentComputerServerUpdater and blocks on an event that Ctrl+C sets, then
 * stops the updater before returning 0.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Logging.Formats;
using Selmevex.Core.Server.Automation;

namespace Selmevex.Core.Server.Daemon
{
    /// <summary>
    /// The automation daemon SelmevexCoreDaemon: serves ipc://SelmevexCoreDaemon/CoreMessage (start,
    /// kill, licence) and ipc://SelmevexCoreDaemon/ProcessMessage.rem (the helpers' status and log),
    /// keeps this machine's row of the servers table, and runs until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public const string PortName = "SelmevexCoreDaemon";

        public static int Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());

            ConnectionStringSettings connection = ConfigurationManager.ConnectionStrings["CoreDBConnection"];
            if (connection == null || string.IsNullOrEmpty(connection.ConnectionString))
            {
                Console.Error.WriteLine("The connection string CoreDBConnection is missing from SelmevexCoreDaemon.exe.config.");
                return 1;
            }
            ConnectionManager.ConnectionString = connection.ConnectionString;
            LoggingDocument.Instance.SetDatabaseConnector(new CoreDatabaseConnector());
            LoggingDocument.Instance.SetLogEntryFormat(new CoreLogEntryFormat());

            ChannelServices.RegisterChannel(new IpcServerChannel(PortName, PortName), false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(ProcessStarter), "CoreMessage", WellKnownObjectMode.Singleton);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteMessage), "ProcessMessage.rem", WellKnownObjectMode.Singleton);

            var updater = new CurrentComputerServerUpdater();
            var stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling the key press stops the process from ending at once, so Main can
                // still run the shutdown steps below WaitOne.
                e.Cancel = true;
                stopped.Set();
            };
            Console.WriteLine("SelmevexCoreDaemon: serving ipc://{0}/CoreMessage and ipc://{0}/ProcessMessage.rem, {1} run slot(s); Ctrl+C stops it.",
                PortName, ProcessController.Instance.NumCoreLicenses);

            stopped.WaitOne();
            updater.Stop();
            // The wait's result is ignored: after ten seconds Main returns 0 whether or not the
            // updater has exited.
            updater.ExitedHandle.WaitOne(TimeSpan.FromSeconds(10));
            return 0;
        }
    }
}
