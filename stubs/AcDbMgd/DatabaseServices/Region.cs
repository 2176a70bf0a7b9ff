// Stand-in for the CAD system's database API: a bounded planar area. The drawing file keeps it only
// as a marker; its geometry is not read.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Region : Entity
    {
        internal Region()
        {
        }
    }
}
