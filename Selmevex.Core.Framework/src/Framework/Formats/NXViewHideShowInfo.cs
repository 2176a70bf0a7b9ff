using System.Runtime.Serialization;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A group of NX entities shown in one view, sent by the NX translator.
    /// </summary>
    [DataContract]
    public class NXViewHideShowInfo
    {
        /// <summary>The NX id of the group (for PMI, the PMI's id).</summary>
        [DataMember]
        public uint visibleGroupId;

        [DataMember]
        public NXEntityType visibleEntityType;

        /// <summary>The NX ids of the shown entities of the group.</summary>
        [DataMember]
        public uint[] visibleEntityIds;

        /// <summary>The NX component ids from the owning component up to the top (leaf first).</summary>
        [DataMember]
        public CadDocBreadCrumbPath parentCrumbPath;
    }
}
