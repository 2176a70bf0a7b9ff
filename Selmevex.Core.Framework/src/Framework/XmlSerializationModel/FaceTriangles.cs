namespace Selmevex.Core.Framework.XmlSerializationModel
{
    /// <summary>
    /// One face's tessellation as handed to the annotation renderer for picking: the triangles'
    /// corners (x, y, z per corner, three corners per triangle) and the face's placement.
    /// </summary>
    public class FaceTriangles
    {
        /// <summary>The number of triangles.</summary>
        public int triangleNum;

        /// <summary>Nine values per triangle.</summary>
        public float[] triangles;

        /// <summary>
        /// The placement as 16 values: rotation in 0-2, 4-6, 8-10, translation in 12-14, scale
        /// in 15 (the layout the add-in's mapVertex reads).
        /// </summary>
        public double[] transform;
    }
}
