using System.Collections.Generic;
using System.Runtime.Serialization;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// An NX section view, sent by the NX translator; its cut bodies come as a Parasolid file
    /// named after the view's id.
    /// </summary>
    [DataContract]
    public class NXCutViewInfo
    {
        [DataMember]
        public string viewName;

        /// <summary>The camera axes (rows X, Y, Z; the view looks down -Z).</summary>
        [DataMember]
        public Matrix4x4 orientation;

        /// <summary>A point on the section plane.</summary>
        [DataMember]
        public Vector3d origin;

        [DataMember]
        public double windowSize;

        /// <summary>The NX ids of the PMI shown in the view.</summary>
        [DataMember]
        public List<uint> pmiIds;
    }
}
