// Stands in for the web server's administration library: the sites of the web server.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// The sites, each a &lt;site&gt; element of the stand-in's file.
    /// </summary>
    public sealed class SiteCollection : IEnumerable<Site>
    {
        private readonly XElement root;

        internal SiteCollection(XElement root)
        {
            this.root = root;
        }

        /// <summary>
        /// The site of that name, or null.
        /// </summary>
        public Site this[string name]
        {
            get { return this.FirstOrDefault(s => s.Name == name); }
        }

        public IEnumerator<Site> GetEnumerator()
        {
            return root.Elements("site").Select(e => new Site(e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
