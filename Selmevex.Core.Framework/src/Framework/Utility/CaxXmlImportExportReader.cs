/*
 * Wraps an existing XmlReader and forwards every overridden member to it one for one, so the
 * nodes, names, values and read state seen through the wrapper are exactly those of the inner
 * reader. What the wrapper adds is its type: it implements IMinimalXmlReader, so code that
 * receives it can test for that interface. Virtual XmlReader members not overridden here use the
 * base class implementations, which work through the forwarded members.
 */
using System;
using System.Xml;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Reads a recipe through another XML reader and tells the recipe that only its imports and
    /// exports are wanted (see <see cref="IMinimalXmlReader"/>). All reading is passed on to the
    /// inner reader unchanged.
    /// </summary>
    public class CaxXmlImportExportReader : XmlReader, IMinimalXmlReader
    {
        private readonly XmlReader inner;

        public CaxXmlImportExportReader(XmlReader inner)
        {
            // A null inner reader is refused here, so every forwarding member can use it without a
            // check.
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public override int AttributeCount => inner.AttributeCount;

        public override string BaseURI => inner.BaseURI;

        public override int Depth => inner.Depth;

        public override bool EOF => inner.EOF;

        public override bool HasValue => inner.HasValue;

        public override bool IsDefault => inner.IsDefault;

        public override bool IsEmptyElement => inner.IsEmptyElement;

        public override string LocalName => inner.LocalName;

        public override string Name => inner.Name;

        public override string NamespaceURI => inner.NamespaceURI;

        public override XmlNameTable NameTable => inner.NameTable;

        public override XmlNodeType NodeType => inner.NodeType;

        public override string Prefix => inner.Prefix;

        public override ReadState ReadState => inner.ReadState;

        public override string Value => inner.Value;

        public override string XmlLang => inner.XmlLang;

        public override XmlSpace XmlSpace => inner.XmlSpace;

        public override string GetAttribute(int i) => inner.GetAttribute(i);

        public override string GetAttribute(string name) => inner.GetAttribute(name);

        public override string GetAttribute(string name, string namespaceURI) => inner.GetAttribute(name, namespaceURI);

        public override string LookupNamespace(string prefix) => inner.LookupNamespace(prefix);

        public override void MoveToAttribute(int i) => inner.MoveToAttribute(i);

        public override bool MoveToAttribute(string name) => inner.MoveToAttribute(name);

        public override bool MoveToAttribute(string name, string ns) => inner.MoveToAttribute(name, ns);

        public override bool MoveToElement() => inner.MoveToElement();

        public override bool MoveToFirstAttribute() => inner.MoveToFirstAttribute();

        public override bool MoveToNextAttribute() => inner.MoveToNextAttribute();

        /// <summary>
        /// The wrapper keeps no position of its own, so reading the inner reader directly also
        /// moves what the wrapper reports.
        /// </summary>
        public override bool Read() => inner.Read();

        public override bool ReadAttributeValue() => inner.ReadAttributeValue();

        public override void ResolveEntity() => inner.ResolveEntity();

        public override void Close() => inner.Close();

        /// <summary>
        /// The wrapper owns the inner reader: disposing the wrapper disposes the inner one, and
        /// Close is forwarded the same way, so the caller must not go on using the inner reader
        /// afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }
            // The base call runs after the inner reader is disposed, whether or not disposing is
            // true.
            base.Dispose(disposing);
        }
    }
}
