// Stand-in for the CAD system's database API: a point in drawing coordinates.
namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A point in three dimensions.
    /// </summary>
    public struct Point3d
    {
        public static readonly Point3d Origin = new Point3d(0.0, 0.0, 0.0);

        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }

        public override string ToString()
        {
            return "(" + X + "," + Y + "," + Z + ")";
        }
    }
}
