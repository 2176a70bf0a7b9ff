// Stand-in for the CAD system's database API: a list of points.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// An ordered list of points.
    /// </summary>
    public class Point3dCollection : List<Point3d>
    {
    }
}
