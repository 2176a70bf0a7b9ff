// Stand-in for the CAD system's database API: a vertex of a polygon mesh.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class PolygonMeshVertex : Entity
    {
        internal PolygonMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; }
    }
}
