// Stand-in for the CAD system's database API: the vertices and packed faces of a faceted object.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Vertices, and faces packed as a vertex count followed by that many vertex indices.
    /// </summary>
    public class MeshDataCollection
    {
        internal MeshDataCollection(Point3dCollection vertexArray, Int32Collection faceArray)
        {
            VertexArray = vertexArray;
            FaceArray = faceArray;
        }

        public Point3dCollection VertexArray { get; }

        public Int32Collection FaceArray { get; }
    }
}
