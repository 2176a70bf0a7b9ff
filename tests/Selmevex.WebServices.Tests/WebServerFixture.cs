using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
using Selmevex.Core.Framework.RemotingSupport;
using Selmevex.Tests;
using Xunit;

namespace Selmevex.WebServices.Tests
{
    /// <summary>
    /// Starts the daemon and the web server as the README does: mono SelmevexCoreDaemon.exe, and
    /// mono xsp4.exe --address 127.0.0.1 --port N --applications /coreservice:...,/Automation:...,/CadTransformer:...
    /// </summary>
    public sealed class WebServerFixture : IDisposable
    {
        public static readonly XNamespace Core = "http://vendor.example/webservices/core";

        private readonly DaemonTurn turn = new DaemonTurn(TimeSpan.FromMinutes(20));

        private readonly Process daemon;
        private readonly Process server;

        public WebServerFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "SelmevexCoreDaemon.exe.config") };
            ConnectionManager.ConnectionString = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None)
                .ConnectionStrings.ConnectionStrings["CoreDBConnection"].ConnectionString;

            daemon = Start(folder, "SelmevexCoreDaemon.exe");
            var remote = (IRemoteProcessStart)Activator.GetObject(typeof(IRemoteProcessStart), "ipc://SelmevexCoreDaemon/CoreMessage");
            for (int i = 0; ; i++)
            {
                try
                {
                    remote.IsLicensed();
                    break;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(300);
                }
            }

            string web = File.ReadAllText(Path.Combine(folder, "webroot.txt")).Trim();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = Start(folder, string.Format("xsp4.exe --address 127.0.0.1 --port {0} --applications /coreservice:{1}coreservice,/Automation:{1}Automation,/CadTransformer:{1}CadTransformerWebInterface", port, web));
            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/"), Timeout = TimeSpan.FromMinutes(2) };
            for (int i = 0; ; i++)
            {
                try
                {
                    Client.GetAsync("coreservice/api/Servers").Wait();
                    break;
                }
                catch (Exception) when (i < 100)
                {
                    Thread.Sleep(300);
                }
            }
        }

        public HttpClient Client { get; }

        /// <summary>
        /// Calls a SOAP method of /Automation/AutomationServiceInterface.asmx and returns the body's
        /// first element (the response or the fault).
        /// </summary>
        public XElement Soap(string method, params object[] parameters)
        {
            return SoapTo("Automation/AutomationServiceInterface.asmx", Core, method, parameters);
        }

        public XElement SoapTo(string path, XNamespace ns, string method, params object[] parameters)
        {
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + method, parameters)));
            var content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");
            content.Headers.Add("SOAPAction", "\"" + ns.NamespaceName + "/" + method + "\"");
            string text = Client.PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;
            return (XElement)XDocument.Parse(text).Root.Element(soap + "Body").FirstNode;
        }

        private static Process Start(string folder, string arguments)
        {
            var start = new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(start);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            Client.Dispose();
            foreach (var process in new[] { server, daemon })
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            turn.Dispose();
        }
    }

    [CollectionDefinition(Name)]
    public sealed class WebServerCollection : ICollectionFixture<WebServerFixture>
    {
        public const string Name = "web server";
    }
}
