using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.DynamicObjectModel;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.CustomEventArgs;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Any entity of a CAD document: an id, a name, the action that made it, its attributes
    /// and its XML form. Every entity can be fingerprinted and queried as a dynamic object.
    /// </summary>
    public interface ICadEntity : ICadVariant, IFingerprintable, IDynamicObject
    {
        EntityType TypeOfEntity { get; }

        int Id { get; }

        string Name { get; set; }

        bool MatchesName(string value);

        /// <summary>
        /// The action that created or last contributed to the entity, -1 if none.
        /// </summary>
        int ActionId { get; set; }

        ICadDocument OwnerCadDoc { get; set; }

        RefreshStatus RefreshStatusCode { get; set; }

        string RefreshStatusMsg { get; set; }

        void NotifyObservers(int? ownerId, DocUpdateType docUpdateType);

        /// <summary>
        /// The fingerprint used by the CGX format.
        /// </summary>
        ICoreFingerprint CgxFingerprint { get; }

        void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds);

        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap);

        void SetAttributeValue(DynamicAttributeId attributeId, object value, int setterActionId);

        void RevertAttributeValue(DynamicAttributeId attributeId);

        void DeleteAttribute(DynamicAttributeId attributeId);

        bool UndeleteAllAttributes();

        int ImportedAttributeCount { get; }

        /// <summary>
        /// Adds an attribute read from the source CAD file, under the entity's action.
        /// </summary>
        void AddImportedAttributeValue(string attributeName, object attributeValue);

        bool RemoveImportedAttribute(DynamicAttributeId attributeId);

        IEnumerable<DynamicAttributeId> GetImportedAttributeIdsWithActionId(int searchActionId);

        object GetImportedAttributeValue(DynamicAttributeId attributeId);

        void FinishAttributeImport(int creatingActionId, IList<string> suppressedAttributes, bool force);

        /// <summary>
        /// True once the attribute values kept outside the entity's own XML have been read.
        /// </summary>
        bool OfflineAttributesHaveBeenLoaded { get; }

        void ReadOfflineAttributeValues(XmlReader reader, AttributeIdAndType[] attributeIds);

        void ReadOriginalAttributeValues(XmlReader reader, AttributeIdAndType[] attributeIds);

        void ProcessOfflineAttributeValues(IEnumerable<OfflineAttributeValue> buffer);

        void WriteOfflineAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap);

        void WriteOriginalAttributeValues(XmlWriter writer, Dictionary<DynamicAttributeId, int> idToIndexMap);

        bool IsNew { get; set; }
    }
}
