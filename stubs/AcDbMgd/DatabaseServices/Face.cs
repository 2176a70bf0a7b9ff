// Stand-in for the CAD system's database API: a three- or four-cornered 3D face.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A 3D face of four corners; a triangle repeats its third corner as the fourth. Each edge
    /// carries a visibility flag.
    /// </summary>
    public class Face : Entity
    {
        private readonly Point3d[] vertices;
        private readonly bool[] edgeVisibilities;

        public Face(Point3d pt0, Point3d pt1, Point3d pt2, bool edge1visible, bool edge2visible, bool edge3visible, bool edge4visible)
            : this(pt0, pt1, pt2, pt2, edge1visible, edge2visible, edge3visible, edge4visible)
        {
        }

        public Face(Point3d pt0, Point3d pt1, Point3d pt2, Point3d pt3, bool edge1visible, bool edge2visible, bool edge3visible, bool edge4visible)
        {
            vertices = new[] { pt0, pt1, pt2, pt3 };
            edgeVisibilities = new[] { edge1visible, edge2visible, edge3visible, edge4visible };
        }

        public Point3d GetVertexAt(short index)
        {
            if (index < 0 || index > 3)
            {
                throw new Runtime.Exception("eInvalidIndex");
            }
            return vertices[index];
        }

        internal bool IsEdgeVisibleAt(int index)
        {
            return edgeVisibilities[index];
        }
    }
}
