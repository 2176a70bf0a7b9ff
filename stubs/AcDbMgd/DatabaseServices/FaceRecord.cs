// Stand-in for the CAD system's database API: a face of a polyface mesh, given by vertex numbers.
namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// A face of a polyface mesh: four 1-based vertex numbers, the fourth 0 for a triangle; a
    /// negative number hides the edge that starts at that vertex.
    /// </summary>
    public class FaceRecord : Entity
    {
        private readonly short[] vertexNumbers;

        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3)
        {
            vertexNumbers = new[] { vertex0, vertex1, vertex2, vertex3 };
        }

        public short GetVertexAt(short index)
        {
            if (index < 0 || index > 3)
            {
                throw new Runtime.Exception("eInvalidIndex");
            }
            return vertexNumbers[index];
        }
    }
}
