// Stands in for the web server's administration library: the attributes of one configuration section.
using System.Globalization;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// A section's attributes: booleans and numbers come back typed, an attribute not written as null.
    /// </summary>
    public sealed class ConfigurationSection
    {
        private readonly XElement element;

        internal ConfigurationSection(XElement element)
        {
            this.element = element;
        }

        public object this[string attributeName]
        {
            get
            {
                string text = (string)element.Attribute(attributeName);
                if (text == null)
                {
                    return null;
                }
                if (bool.TryParse(text, out bool flag))
                {
                    return flag;
                }
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                {
                    return number;
                }
                return text;
            }
            set
            {
                string text = value is bool flag ? (flag ? "true" : "false") : System.Convert.ToString(value, CultureInfo.InvariantCulture);
                element.SetAttributeValue(attributeName, text);
            }
        }
    }
}
