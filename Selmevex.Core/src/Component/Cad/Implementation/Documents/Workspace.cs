/*
 * Represents a workspace entity of a CAD document. It reports the Workspace entity type and
 * dynamic object type and supplies a WorkspaceFingerprint when asked. It stores no data beyond the
 * attribute values its base class handles. In XML it is a Workspace element with the offline
 * attribute values followed by the original ones, and reading expects that same order.
 */
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Component.Cad.Implementation.Utility;
using Selmevex.Core.Component.Cad.Interfaces.Documents;
using Selmevex.Core.Component.Cad.Interfaces.Documents.CustomAttributes;
using Selmevex.Core.Component.Cad.Interfaces.Fingerprints;
using Selmevex.Core.Framework.Implementation.DynamicObjectModel;
using Selmevex.Core.Framework.Implementation.Utility;
using Selmevex.Core.Framework.Interfaces.DynamicObjectModel;
using Selmevex.Core.Framework.Interfaces.Utility;

namespace Selmevex.Core.Component.Cad.Implementation.Documents
{
    public class Workspace : CadDocEntity
    {
        public Workspace(ICadDocument ownerDocument, int id)
            : base(ownerDocument, id)
        {
        }
        public override EntityType TypeOfEntity
        {
            get { return EntityType.Workspace; }
        }

        /// <summary>
        /// Each call returns a new fingerprint object.
        /// </summary>
        protected override ICoreFingerprint CreateFingerprint()
        {
            return new WorkspaceFingerprint();
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.WorkspaceType; }
        }

        public override void ReadXml(XmlReader reader, System.Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // Moves the reader to the first Attributes descendant of the current element. The
            // base-class readers then start from there.
            reader.ReadToDescendant("Attributes");
            ReadOfflineAttributeValues(reader, attributeIds);
            // Offline values are read before original values because WriteXml writes them in that
            // order.
            ReadOriginalAttributeValues(reader, attributeIds);
        }

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Workspace");
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);
            writer.WriteEndElement();
        }
    }
}
