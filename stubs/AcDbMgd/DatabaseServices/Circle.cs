// Stand-in for the CAD system's database API: a circle in a plane parallel to XY, optionally
// thickened along Z.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Circle : Entity
    {
        internal Circle(Point3d center, double radius, double thickness)
        {
            Center = center;
            Radius = radius;
            Thickness = thickness;
        }

        public Point3d Center { get; }

        public double Radius { get; }

        /// <summary>
        /// How far the circle is extruded along Z; 0 for a plain curve.
        /// </summary>
        public double Thickness { get; }
    }
}
