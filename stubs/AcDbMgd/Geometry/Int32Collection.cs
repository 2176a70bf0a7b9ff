// Stand-in for the CAD system's database API: a list of integers.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// An ordered list of integers.
    /// </summary>
    public class Int32Collection : List<int>
    {
    }
}
