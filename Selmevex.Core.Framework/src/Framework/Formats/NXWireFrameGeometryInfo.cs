using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A point or curve of an NX component's wireframe, sent by the NX translator.
    /// </summary>
    [DataContract]
    public class NXWireFrameGeometryInfo
    {
        /// <summary>The NX id of the group (e.g. the sketch) the entity belongs to.</summary>
        [DataMember]
        public uint groupId;

        [DataMember]
        public uint cadId;

        /// <summary>Point or Curve.</summary>
        [DataMember]
        public NXEntityType nxEntityType;

        /// <summary>x, y, z of each vertex (one vertex for a point, a polyline for a curve).</summary>
        [DataMember]
        public double[] points;

        /// <summary>Colour, font and width ("color", "font", "width"), as CadFileFormat reads them.</summary>
        [DataMember]
        public Dictionary<string, string> cfw;
    }
}
