// Stand-in for the CAD system's database API: a mesh of shared vertices and faces that number them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A polyface mesh. Enumerating gives the ids of its vertices and face records in the order
    /// appended; a face record may number only vertices appended before it.
    /// </summary>
    public class PolyFaceMesh : Entity, IEnumerable
    {
        private readonly List<ObjectId> subentityIds = new List<ObjectId>();
        private int vertexCount;

        /// <summary>
        /// Adds a vertex. The mesh must be in a database; face records number vertices with 16-bit
        /// values, so a mesh holds at most 32767 vertices.
        /// </summary>
        public ObjectId AppendVertex(PolyFaceMeshVertex vertex)
        {
            CheckResident();
            if (vertexCount == short.MaxValue)
            {
                throw new Runtime.Exception("eInvalidMeshVertexIndex");
            }
            ObjectId id = Database.AddObject(vertex);
            subentityIds.Add(id);
            vertexCount++;
            return id;
        }

        /// <summary>
        /// Adds a face whose first three numbers, and its fourth unless 0, name vertices already
        /// appended.
        /// </summary>
        public ObjectId AppendFaceRecord(FaceRecord faceRecord)
        {
            CheckResident();
            for (short i = 0; i < 4; i++)
            {
                int number = System.Math.Abs((int)faceRecord.GetVertexAt(i));
                if ((number == 0 && i < 3) || number > vertexCount)
                {
                    throw new Runtime.Exception("eInvalidMeshVertexIndex");
                }
            }
            ObjectId id = Database.AddObject(faceRecord);
            subentityIds.Add(id);
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            return subentityIds.ToList().GetEnumerator();
        }
    }
}
