using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// An NX PMI that the JT file splits into notes and curves, to be joined again into one
    /// annotation.
    /// </summary>
    [DataContract]
    public class CompositePMI
    {
        /// <summary>The NX ids of the notes (PMI) of the composite.</summary>
        [DataMember]
        public List<uint> noteIds = new List<uint>();

        /// <summary>The NX ids of the curves (supplemental geometry) of the composite.</summary>
        [DataMember]
        public List<uint> curveIds = new List<uint>();
    }
}
