using System;
using System.Collections.Generic;
using System.Xml;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.DynamicObjectModel;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// A body of a part together with the states that tools (such as tessellation) have made of
    /// it, one per tool slot, so that a state can be reused or reverted.
    /// </summary>
    public interface ICadModifiableBody
    {
        ICadPart OwnerPart { get; set; }

        /// <summary>
        /// The body as the latest tool left it.
        /// </summary>
        ICadBody GetBody();

        ICadBody GetSourceBody(int slotIndex);

        string GetProcessKey(int toolIndex);

        void UpdateBody(ICadBody modifiedBody, int toolIndex, string processKey);

        /// <summary>
        /// True when a state for this slot was made with the same process key; otherwise the
        /// slot's state is dropped so that the body gets rebuilt.
        /// </summary>
        bool TryToReuseExistingBody(int slotIndex, string key);

        /// <summary>
        /// Drops the states made by tools after the given one.
        /// </summary>
        void Revert(int toolIndex);

        void ReadXml(XmlReader reader, Version documentVersion, IFingerprintCatalog fingerprintCatalog, AttributeIdAndType[] attributeIds);

        void WriteXml(XmlWriter writer, IFingerprintCatalog fingerprintCatalog, Dictionary<DynamicAttributeId, int> idToIndexMap);
    }
}
