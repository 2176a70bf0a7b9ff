// Stands in for the web server's administration library: the applications (virtual directories) of a site.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The applications of a site, each an &lt;application&gt; element under its &lt;site&gt;.
    /// </summary>
    public sealed class ApplicationCollection
    {
        private readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        /// <summary>
        /// The application at that path ("/Automation"; case-insensitive like the web server), or null.
        /// </summary>
        public Application this[string path]
        {
            get
            {
                XElement element = site.Elements("application")
                    .FirstOrDefault(e => string.Equals((string)e.Attribute("path"), path, System.StringComparison.OrdinalIgnoreCase));
                return element == null ? null : new Application();
            }
        }

        public Application Add(string path, string physicalPath)
        {
            site.Add(new XElement("application", new XAttribute("path", path), new XAttribute("physicalPath", physicalPath)));
            return new Application();
        }
    }
}
