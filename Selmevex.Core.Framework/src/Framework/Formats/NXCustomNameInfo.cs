using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A name the user gave an NX entity (e.g. a datum), sent by the NX translator.
    /// </summary>
    [DataContract]
    public class NXCustomNameInfo
    {
        [DataMember]
        public string nxCustomName;

        [DataMember]
        public NXEntityType nxEntityType;
    }
}
