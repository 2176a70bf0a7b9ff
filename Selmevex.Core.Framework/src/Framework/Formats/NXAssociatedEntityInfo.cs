using System.Runtime.Serialization;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// One association of an NX PMI with the entity it refers to (a face, edge, body, component,
    /// datum or other PMI), sent by the NX translator.
    /// </summary>
    [DataContract]
    public class NXAssociatedEntityInfo
    {
        /// <summary>The NX id of the PMI.</summary>
        [DataMember]
        public uint pmiId;

        [DataMember]
        public NXEntityType associatedEntityType;

        /// <summary>The NX id of the associated entity.</summary>
        [DataMember]
        public uint associatedEntityId;

        /// <summary>The NX component ids from the owning component up to the top (leaf first).</summary>
        [DataMember]
        public CadDocBreadCrumbPath parentCrumbPath;
    }
}
