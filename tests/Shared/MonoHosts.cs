using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Selmevex.Core.Framework.RemotingSupport;

namespace Selmevex.Tests
{
    /// <summary>
    /// The daemon and the web server of one test fixture, started under mono as the README does,
    /// with the turn at the daemon's endpoint held until disposed.
    /// </summary>
    public sealed class MonoHosts : IDisposable
    {
        private readonly DaemonTurn turn = new DaemonTurn(TimeSpan.FromMinutes(20));

        private readonly List<Process> processes = new List<Process>();

        /// <summary>
        /// Starts the daemon program (with the given NAME=value environment entries) and waits until
        /// its endpoint answers.
        /// </summary>
        public IRemoteProcessStart StartDaemon(string program, params string[] environment)
        {
            Start(program, "", environment);
            var daemon = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), "ipc://SelmevexCoreDaemon/CoreMessage");
            Retry(() => daemon.IsLicensed());
            return daemon;
        }

        /// <summary>
        /// Starts xsp4 on a free port of 127.0.0.1 serving the applications (/path:folder,...) and
        /// waits until /coreservice answers; gives the server's address.
        /// </summary>
        public Uri StartWebServer(string xsp4, string applications)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start(xsp4, $"--address {IPAddress.Loopback} --port {port} --applications {applications}");
            var address = new UriBuilder("http", IPAddress.Loopback.ToString(), port).Uri;
            using (var client = new HttpClient { BaseAddress = address })
            {
                Retry(() => client.GetAsync("coreservice/api/Servers").Wait());
            }
            return address;
        }

        private void Start(string program, string arguments, params string[] environment)
        {
            var start = new ProcessStartInfo("mono", "\"" + program + "\" " + arguments)
            {
                WorkingDirectory = Path.GetDirectoryName(program),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string entry in environment)
            {
                start.EnvironmentVariables[entry.Split('=')[0]] = entry.Split('=')[1];
            }
            Process process = Process.Start(start);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        private static void Retry(Action action)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(300);
                }
            }
        }

        /// <summary>
        /// Stops the programs, the last started first, and gives the turn back.
        /// </summary>
        public void Dispose()
        {
            foreach (Process process in Enumerable.Reverse(processes).Where(p => !p.HasExited))
            {
                process.Kill();
                process.WaitForExit();
            }
            turn.Dispose();
        }
    }
}
