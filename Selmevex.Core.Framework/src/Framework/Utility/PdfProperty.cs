namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A document property of a PDF: a name and its text value.
    /// </summary>
    public class PdfProperty
    {
        public PdfProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }
}
