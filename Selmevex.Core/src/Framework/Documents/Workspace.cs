/*
 * Workspace entity of a CAD document. It reports its entity type, its object type and a
 * WorkspaceFingerprint. Its XML content consists of attribute values handled by the CadDocEntity
 * helpers, offline values first and then original ones. Reading and writing must keep that order
 * in step, and WriteXml wraps both sets in a Workspace element.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Fingerprints;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
    public class Workspace : CadDocEntity
    {
        public Workspace(ICadDocument ownerDocument, int id)
            : base(ownerDocument, id)
        {
        }

        #region CadDocEntity Members

        public override EntityType TypeOfEntity => EntityType.Workspace;

        protected override ICoreFingerprint CreateFingerprint()
        {
            return new WorkspaceFingerprint();
        }

        /// <summary>
        /// Imported values keep the action id recorded with them.
        /// </summary>
        public override int GetActionIdForImportedAttribute(OfflineAttributeValue value)
        {
            return value.ActionId;
        }

        public override IDynamicObjectType ObjectType
        {
            get { return StandardDynamicObjectTypes.WorkspaceType; }
        }

        public override void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds)
        {
            // The reader is first moved down to the Attributes element, and both value sets are
            // read from there.
            reader.ReadToDescendant("Attributes");
            ReadOfflineAttributeValues(reader, attributeIds);
            ReadOriginalAttributeValues(reader, attributeIds);
        }

        public override void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap)
        {
            writer.WriteStartElement("Workspace");
            WriteOfflineAttributeValues(writer, idToIndexMap);
            WriteOriginalAttributeValues(writer, idToIndexMap);
            writer.WriteEndElement();
        }

        #endregion
    }
}
