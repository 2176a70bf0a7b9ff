// Stand-in for the CAD system's database API: a boundary-represented solid. The drawing file keeps
// it only as a marker; its geometry is not read.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Solid3d : Entity
    {
        internal Solid3d()
        {
        }
    }
}
