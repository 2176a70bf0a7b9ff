using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.Automation.Tests
{
    /// <summary>
    /// Starts the daemon as the README does (mono SelmevexCoreDaemon.exe), with one run slot, and
    /// points the tests at its database.
    /// </summary>
    public sealed class DaemonFixture : IDisposable
    {
        public const string CoreMessageUrl = "ipc://SelmevexCoreDaemon/CoreMessage";

        private readonly DaemonTurn turn = new DaemonTurn(TimeSpan.FromMinutes(20));

        private readonly Process daemon;

        public DaemonFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "SelmevexCoreDaemon.exe.config") };
            ConnectionString = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None)
                .ConnectionStrings.ConnectionStrings["CoreDBConnection"].ConnectionString;
            ConnectionManager.ConnectionString = ConnectionString;
            CoreWrapperPath = Path.Combine(folder, "CoreWrapper.exe");

            var start = new ProcessStartInfo("mono", "SelmevexCoreDaemon.exe")
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["AKPERF"] = "1";
            start.EnvironmentVariables["SELMEVEX_MAX_PROCESSES"] = "1";
            daemon = Process.Start(start);
            daemon.OutputDataReceived += (s, e) => { };
            daemon.ErrorDataReceived += (s, e) => { };
            daemon.BeginOutputReadLine();
            daemon.BeginErrorReadLine();

            Daemon = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), CoreMessageUrl);
            for (int i = 0; ; i++)
            {
                try
                {
                    Daemon.IsLicensed();
                    break;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(300);
                }
            }
        }

        public string ConnectionString { get; }

        public string CoreWrapperPath { get; }

        public IRemoteProcessStart Daemon { get; }

        public void Dispose()
        {
            if (!daemon.HasExited)
            {
                daemon.Kill();
                daemon.WaitForExit();
            }
            turn.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class DaemonCollection : ICollectionFixture<DaemonFixture>
    {
        public const string Name = "daemon";
    }
}
