using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A model edge kept with a mesh as a polyline, found by its persistent id.
    /// </summary>
    [Serializable]
    public class EdgeCurve : IEdgeCurve
    {
        public EdgeCurve(int edgePid)
        {
            EdgePid = edgePid;
        }

        public int EdgePid { get; set; }

        public List<Coords3f> Points { get; } = new List<Coords3f>();
    }
}
