using System.Collections.Generic;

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
    }
}
