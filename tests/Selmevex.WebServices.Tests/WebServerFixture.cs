/*
 * Starts the daemon and a web server that hosts the three applications, once for the whole test
 * collection. It gives tests an HttpClient aimed at that server and helpers that post SOAP
 * envelopes and return the first element of the envelope body. The connection string is read from
 * the daemon's own config file before anything starts, so test code that reaches the database
 * directly uses the same database as the daemon and the server.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Selmevex.Core.Component.Automation.Implementation.Documents;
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

        private readonly MonoHosts hosts = new MonoHosts();

        public WebServerFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            var map = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(folder, "SelmevexCoreDaemon.exe.config") };
            ConnectionManager.ConnectionString = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None)
                .ConnectionStrings.ConnectionStrings["CoreDBConnection"].ConnectionString;

            hosts.StartDaemon(Path.Combine(folder, "SelmevexCoreDaemon.exe"));
            string web = File.ReadAllText(Path.Combine(folder, "webroot.txt")).Trim();
            // Each {0} is the root text from webroot.txt joined straight to the folder name, so
            // that text must end with a path separator.
            Uri address = hosts.StartWebServer(Path.Combine(folder, "xsp4.exe"), string.Format("/coreservice:{0}coreservice,/Automation:{0}Automation,/CadTransformer:{0}CadTransformerWebInterface", web));
            // The base address comes from StartWebServer, so the relative paths in the tests
            // resolve against the server just started.
            Client = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromMinutes(2) };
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
            // The quoted SOAPAction is the namespace and the method joined by a slash: namespace N
            // and method SaveRun give "N/SaveRun".
            content.Headers.Add("SOAPAction", "\"" + ns.NamespaceName + "/" + method + "\"");
            string text = Client.PostAsync(path, content).Result.Content.ReadAsStringAsync().Result;
            // The first node of the body is cast to an element, whether it is the response or a
            // Fault.
            return (XElement)XDocument.Parse(text).Root.Element(soap + "Body").FirstNode;
        }

        public void Dispose()
        {
            Client.Dispose();
            hosts.Dispose();
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one WebServerFixture for all classes marked with this
    /// collection and dispose of it after them. Those classes also run one after another.
    /// </summary>
    [CollectionDefinition(Name)]
    public sealed class WebServerCollection : ICollectionFixture<WebServerFixture>
    {
        public const string Name = "web server";
    }
}
