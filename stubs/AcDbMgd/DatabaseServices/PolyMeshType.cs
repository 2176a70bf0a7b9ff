// Stand-in for the CAD system's database API: whether a polygon mesh is a plain grid or a fitted surface.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum PolyMeshType
    {
        SimpleMesh,
        QuadSurfaceMesh,
        CubicSurfaceMesh,
        BezierSurfaceMesh
    }
}
