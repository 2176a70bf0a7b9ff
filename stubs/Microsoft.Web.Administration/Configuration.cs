// Stands in for the web server's administration library: the web server's configuration sections.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The configuration of the web server, section by section and location ("Site/Application").
    /// </summary>
    public sealed class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        /// <summary>
        /// The section of that name at that location; a section not yet written starts with no attributes.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement element = root.Elements("section")
                .FirstOrDefault(e => (string)e.Attribute("name") == sectionPath && (string)e.Attribute("location") == locationPath);
            if (element == null)
            {
                element = new XElement("section", new XAttribute("name", sectionPath), new XAttribute("location", locationPath));
                root.Add(element);
            }
            return new ConfigurationSection(element);
        }
    }
}
