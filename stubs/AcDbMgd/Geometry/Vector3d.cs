// Stand-in for the CAD system's database API: a direction in drawing coordinates.
namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A vector in three dimensions.
    /// </summary>
    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }

        public double Y { get; }

        public double Z { get; }
    }
}
