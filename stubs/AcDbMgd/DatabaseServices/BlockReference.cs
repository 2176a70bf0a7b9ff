// Stand-in for the CAD system's database API: a placed instance of a block definition.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// An insert of a block definition, placed by its block transform.
    /// </summary>
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform = Matrix3d.Displacement(position);
        }

        public ObjectId BlockTableRecord { get; }

        public Matrix3d BlockTransform { get; set; }
    }
}
