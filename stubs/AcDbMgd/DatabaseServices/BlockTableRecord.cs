// Stand-in for the CAD system's database API: a block definition (model space or a named block)
// holding entities.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A block definition: its entities in the order appended, and the length unit they are in.
    /// </summary>
    public class BlockTableRecord : SymbolTableRecord
    {
        public static readonly string ModelSpace = "*Model_Space";

        private readonly List<ObjectId> entityIds = new List<ObjectId>();

        public UnitsValue Units { get; set; }

        /// <summary>
        /// Adds a new entity to this block (which must be in a database and open for write) and to
        /// the database.
        /// </summary>
        public ObjectId AppendEntity(Entity entity)
        {
            CheckResident();
            CheckWriteEnabled();
            ObjectId id = Database.AddObject(entity);
            entityIds.Add(id);
            return id;
        }

        public BlockTableRecordEnumerator GetEnumerator()
        {
            return new BlockTableRecordEnumerator(entityIds.ToArray());
        }

        internal IEnumerable<ObjectId> EntityIds => entityIds;
    }
}
