// Stand-in for the CAD system's database API: an M by N grid of vertices, plain or surface-fitted.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A grid mesh read from a drawing. Enumerating gives its vertex ids row by row: the MSize by
    /// NSize control vertices, then for a fitted surface the MSurfaceDensity by NSurfaceDensity
    /// fitted ones.
    /// </summary>
    public class PolygonMesh : Entity, IEnumerable
    {
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();

        internal PolygonMesh(PolyMeshType polyMeshType, short mSize, short nSize, short mSurfaceDensity, short nSurfaceDensity)
        {
            PolyMeshType = polyMeshType;
            MSize = mSize;
            NSize = nSize;
            MSurfaceDensity = mSurfaceDensity;
            NSurfaceDensity = nSurfaceDensity;
        }

        public PolyMeshType PolyMeshType { get; }

        public short MSize { get; }

        public short NSize { get; }

        public short MSurfaceDensity { get; }

        public short NSurfaceDensity { get; }

        public IEnumerator GetEnumerator()
        {
            return vertexIds.ToList().GetEnumerator();
        }

        internal void AppendVertex(PolygonMeshVertex vertex)
        {
            vertexIds.Add(Database.AddObject(vertex));
        }
    }
}
