// Stand-in for the CAD system's database API: settings for faceting an object into a mesh.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Faceting settings: FaceterMeshType 0 makes quads, any other value triangles;
    /// FaceterDevNormal is the largest angle in degrees between the normals of neighbouring facets
    /// (15 when not above 0).
    /// </summary>
    public class MeshFaceterData
    {
        public int FaceterMeshType { get; set; }

        public double FaceterDevNormal { get; set; }
    }
}
