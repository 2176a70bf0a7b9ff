/*
 * Shared xUnit fixture that reads the CoreDBConnection string from SelmevexCoreDaemon.exe.config
 * beside the test binaries and hands it to ConnectionManager. It then starts the daemon through
 * MonoHosts with two settings, and disposing the fixture disposes the hosts. DaemonCollection
 * binds the "daemon" collection to one fixture instance, so its tests share a single daemon.
 */
using System;
using System.Configuration;
using System.IO;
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
        private readonly MonoHosts hosts = new MonoHosts();

        public DaemonFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "SelmevexCoreDaemon.exe.config") };
            // Throws if the config has no CoreDBConnection entry, because the indexer's result is
            // dereferenced straight away.
            ConnectionString = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None)
                .ConnectionStrings.ConnectionStrings["CoreDBConnection"].ConnectionString;
            // Set before the daemon starts so that test-side database calls use the same
            // connection string the daemon's config holds.
            ConnectionManager.ConnectionString = ConnectionString;
            CoreWrapperPath = Path.Combine(folder, "CoreWrapper.exe");
            Daemon = hosts.StartDaemon(Path.Combine(folder, "SelmevexCoreDaemon.exe"), "AKPERF=1", "SELMEVEX_MAX_PROCESSES=1");
        }

        public string ConnectionString { get; }

        public string CoreWrapperPath { get; }

        public IRemoteProcessStart Daemon { get; }

        public void Dispose()
        {
            hosts.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class DaemonCollection : ICollectionFixture<DaemonFixture>
    {
        public const string Name = "daemon";
    }
}
