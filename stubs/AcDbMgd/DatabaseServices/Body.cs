// Stand-in for the CAD system's database API: a boundary-represented body. The drawing file keeps
// it only as a marker; its geometry is not read.
namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Body : Entity
    {
        internal Body()
        {
        }
    }
}
