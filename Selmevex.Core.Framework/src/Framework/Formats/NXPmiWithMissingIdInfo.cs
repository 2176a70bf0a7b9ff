using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// The NX id of a PMI that the JT file names only by its index ("(index)").
    /// </summary>
    [DataContract]
    public class NXPmiWithMissingIdInfo
    {
        [DataMember]
        public uint pmiId;

        [DataMember]
        public int pmiIndex;
    }
}
