// Stand-in for the CAD system's database API: a model-space viewport, the view a drawing opens with.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A view: it looks at Target from the side ViewDirection points to, showing Width by Height
    /// drawing units around CenterPoint (given in the view plane, relative to the target). A new
    /// viewport looks down the Z axis at the origin.
    /// </summary>
    public class ViewportTableRecord : SymbolTableRecord
    {
        public Point3d Target { get; set; }

        public Vector3d ViewDirection { get; set; } = new Vector3d(0.0, 0.0, 1.0);

        public Point2d CenterPoint { get; set; }

        public double Height { get; set; } = 1.0;

        public double Width { get; set; } = 1.0;
    }
}
