using System;
using System.IO;

namespace Selmevex.AcsConfig.Tests
{
    /// <summary>
    /// An install folder made for one test: the daemon's configuration at its root and a web service's
    /// web.config under coreservice/, both with the daemon's connection string to the local PostgreSQL.
    /// </summary>
    public sealed class InstallFolder : IDisposable
    {
        public InstallFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "acsconfig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(System.IO.Path.Combine(Path, "coreservice"));
            string template = File.ReadAllText(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelmevexCoreDaemon.exe.config.template"));
            File.WriteAllText(DaemonConfig, template);
            File.WriteAllText(WebConfig, template.Replace("</configuration>",
                "  <appSettings>\n    <add key=\"Selmevex.Logging.Directory\" value=\"logs\" />\n  </appSettings>\n</configuration>"));
        }

        public string Path { get; }

        public string DaemonConfig => System.IO.Path.Combine(Path, "SelmevexCoreDaemon.exe.config");

        public string WebConfig => System.IO.Path.Combine(Path, "coreservice", "web.config");

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
