using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A triangle mesh: positions and normals paired into vertices, and faces of triangle strips
    /// over those vertices. <see cref="PartMesh"/> is the implementation.
    /// </summary>
    public interface IPartMesh
    {
        List<Coords3f> PositionList { get; }

        List<Coords3f> NormalList { get; }

        List<int> Vertex2PositionMap { get; }

        List<int> Vertex2NormalMap { get; }

        List<TriStripFace> TriStripFaceList { get; }

        /// <summary>
        /// Adds copies of the other mesh's data after this mesh's own.
        /// </summary>
        void Append(IPartMesh other);

        /// <summary>
        /// Adds copies of the other mesh's vertices, and its strips to the faces here of the same
        /// colour.
        /// </summary>
        void AppendStrips(IPartMesh other);

        void AddFace(ITriStripFace face);

        /// <summary>
        /// A copy with positions closer than the tolerance merged.
        /// </summary>
        PartMesh WeldVertices(double tolerance);

        BBox GetBBox();

        int FaceCount { get; }

        /// <summary>
        /// Gives every face without a colour of its own the colour, as its own colour.
        /// </summary>
        void BurnDefaultColorIntoMesh(Color4f color);

        /// <summary>
        /// A copy holding only the faces whose own colour is the colour.
        /// </summary>
        PartMesh CopyByColor(Color4f color);

        /// <summary>
        /// Moves the positions by the matrix and turns the normals with it.
        /// </summary>
        void ApplyTransform(Matrix4x4 transform);

        /// <summary>
        /// The highest face pid, or 0 for a mesh without faces.
        /// </summary>
        int GetLargestFaceId();

        PartMeshType PartMeshType { get; set; }
    }
}
