// Stands in for the web server's administration library: the entry point to the web server's sites and
// configuration, read from and committed to the stand-in's own file (ApplicationHostFile).
using System;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The web server's configuration as one editable object model; changes reach the file on CommitChanges.
    /// </summary>
    public sealed class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XElement root;

        public ServerManager() : this(ApplicationHostFile.DefaultPath)
        {
        }

        public ServerManager(string applicationHostConfigurationPath)
        {
            path = applicationHostConfigurationPath;
            root = ApplicationHostFile.Load(path);
            Sites = new SiteCollection(root);
        }

        public SiteCollection Sites { get; }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(root);
        }

        public void CommitChanges()
        {
            ApplicationHostFile.Save(path, root);
        }

        public void Dispose()
        {
        }
    }
}
