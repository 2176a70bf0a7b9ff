// Stand-in for the CAD system's database API: a circular arc in a plane parallel to XY,
// optionally thickened along Z.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// An arc running counter-clockwise from StartAngle to EndAngle (radians).
    /// </summary>
    public class Arc : Entity
    {
        internal Arc(Point3d center, double radius, double startAngle, double endAngle, double thickness)
        {
            Center = center;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
            Thickness = thickness;
        }

        public Point3d Center { get; }

        public double Radius { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        /// <summary>
        /// How far the arc is extruded along Z; 0 for a plain curve.
        /// </summary>
        public double Thickness { get; }
    }
}
