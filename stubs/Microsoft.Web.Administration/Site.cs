// Stands in for the web server's administration library: one site and its applications.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// A site: its id, its name and its applications.
    /// </summary>
    public sealed class Site
    {
        private readonly XElement element;

        internal Site(XElement element)
        {
            this.element = element;
            Applications = new ApplicationCollection(element);
        }

        public long Id
        {
            get { return (long)element.Attribute("id"); }
        }

        public string Name
        {
            get { return (string)element.Attribute("name"); }
        }

        public ApplicationCollection Applications { get; }
    }
}
