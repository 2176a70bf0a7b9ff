// Stands in for the web server's administration library: the plain file in which the stand-in keeps what
// the web server's own configuration would hold.
using System;
using System.IO;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The stand-in's file: the environment variable APPLICATIONHOST_CONFIG names it, else
    /// inetsrv/applicationHost.xml under the user's local application data. Its form:
    /// <code>
    /// &lt;applicationHost&gt;
    ///   &lt;site id="1" name="Default Web Site" physicalPath="..."&gt;
    ///     &lt;application path="/Automation" physicalPath="..." /&gt;
    ///   &lt;/site&gt;
    ///   &lt;section name="system.webServer/security/access" location="Default Web Site" sslFlags="8" /&gt;
    /// &lt;/applicationHost&gt;
    /// </code>
    /// A missing file reads as a fresh web server: one site "Default Web Site" (id 1) and nothing else.
    /// </summary>
    internal static class ApplicationHostFile
    {
        public const string PathVariable = "APPLICATIONHOST_CONFIG";

        public static string DefaultPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(PathVariable);
                if (!string.IsNullOrEmpty(path))
                {
                    return path;
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "inetsrv", "applicationHost.xml");
            }
        }

        public static XElement Load(string path)
        {
            if (File.Exists(path))
            {
                return XDocument.Load(path).Root;
            }
            return new XElement("applicationHost",
                new XElement("site", new XAttribute("id", 1), new XAttribute("name", "Default Web Site"),
                    new XAttribute("physicalPath", @"%SystemDrive%\inetpub\wwwroot")));
        }

        public static void Save(string path, XElement root)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            new XDocument(root).Save(path);
        }
    }
}
