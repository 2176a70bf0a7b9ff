using System;
using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// One triangle strip of a mesh face. The entries are mesh vertex numbers (indices into the
    /// mesh's Vertex2PositionMap and Vertex2NormalMap). Triangle i uses entries i, i+1 and i+2,
    /// with every second triangle's winding reversed; triangles that repeat a vertex only stitch
    /// strips together and are not drawn.
    /// </summary>
    [Serializable]
    public class TriStrip
    {
        public List<int> vertexList = new List<int>();
    }
}
