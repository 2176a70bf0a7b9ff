// Stand-in for the CAD system's database API: a vertex of a polyface mesh.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class PolyFaceMeshVertex : Entity
    {
        public PolyFaceMeshVertex(Point3d position)
        {
            Position = position;
        }

        public Point3d Position { get; }
    }
}
