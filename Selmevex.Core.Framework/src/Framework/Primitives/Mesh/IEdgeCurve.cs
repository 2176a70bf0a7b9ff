using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A model edge kept with a mesh as a polyline, found by its persistent id.
    /// </summary>
    public interface IEdgeCurve
    {
        int EdgePid { get; }

        List<Coords3f> Points { get; }
    }
}
