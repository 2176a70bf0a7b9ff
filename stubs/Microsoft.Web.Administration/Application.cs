// Stands in for the web server's administration library: one application of a site.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// An application: its path under the site.
    /// </summary>
    public sealed class Application
    {
        private readonly XElement element;

        internal Application(XElement element)
        {
            this.element = element;
        }

        public string Path
        {
            get { return (string)element.Attribute("path"); }
        }
    }
}
