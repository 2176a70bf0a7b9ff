/*
 * Base for charms: holds a Name, reads and writes it as the first XML element, and leaves mesh
 * building and placement transform to subclasses, which extend OnReadXml and OnWriteXml after
 * calling the base.
 */
#region

using System;
using System.Xml;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

#endregion

// ReSharper disable once CheckNamespace

namespace Selmevex.Core.Framework.Documents
{
    public abstract class AbstractCharm
    {
        protected AbstractCharm()
        {
        }

        public string Name { get; set; } = "Charm";

        public virtual string CharmName => "None";

        /// <summary>
        /// Skips forward to Name unless already on it, leaving the reader where a subclass reads
        /// its own elements next.
        /// </summary>
        public virtual void OnReadXml(XmlReader reader, Version scriptVersion, IFingerprintCatalog fingerprintCatalog)
        {
            if (!reader.IsStartElement("Name")) reader.ReadToNextSibling("Name");
            Name = reader.ReadElementContentAsString();
        }

        public virtual void OnWriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog)
        {
            writer.WriteElementString("Name", Name);
        }

        public abstract PartMesh CreateMesh();
        public abstract Matrix4x4 GetTransform();
    }
}
